/*
 * Installs every gauntlet subsystem and adds run-level hooks for gauntlet runs. Fortress pieces
 * ignore some damage, the safe ward neither activates nor moves, and wave rewards are suppressed.
 * The difficulty clock is scaled, the level floor is kept across difficulty recalculation, and
 * non-winning game endings are reported to the round flow. Other runs get the base methods
 * unchanged.
 */
using BepInEx.Logging;
using RoR2;
using RoR2.Artifacts;
using RoR2.Items;
using RoR2.Navigation;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal static class GauntletRuntime
{
    internal static void Install()
    {
        GauntletCurrency.Install();
        GauntletEconomy.Install();
        GauntletExperience.Install();
        GauntletRounds.Install();
        GauntletArena.Install();
        GauntletWaves.Install();
        GauntletLoot.Install();
        GauntletShop.Install();
        GauntletNetwork.Install();
        On.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal += Recalculate;
        On.RoR2.InfiniteTowerRun.MoveSafeWard += MoveWard;
        On.RoR2.InfiniteTowerWaveController.DropRewards += DropWaveRewards;
        On.RoR2.Run.GetEffectiveRunStopwatch += DifficultyClock;
        On.RoR2.Run.BeginGameOver += GameOver;
        On.RoR2.InfiniteTowerSafeWardController.Activate += Activate;
        On.RoR2.HealthComponent.TakeDamageProcess += StructureDamage;
    }

    static void StructureDamage(On.RoR2.HealthComponent.orig_TakeDamageProcess original, HealthComponent health, DamageInfo damage)
    {
        var controller = GauntletController.Current;
        // The original is skipped only for fortress bodies; during combat, damage from non-player
        // attackers or with no attacker still applies.
        if (controller
            && health.GetComponent<FortressBodyMarker>()
            && (!controller.Fortress.IsCombat
                ||
                (damage.attacker && TeamComponent.GetObjectTeam(damage.attacker) == TeamIndex.Player)))
            return; // Fortress pieces take no damage outside combat or from players.

        original(health, damage);
    }

    static void Activate(On.RoR2.InfiniteTowerSafeWardController.orig_Activate original, InfiniteTowerSafeWardController controller)
    {
        // While a gauntlet controller is current, the ward's activation is dropped entirely.
        if (!GauntletController.Current)
            original(controller);
    }

    static void GameOver(On.RoR2.Run.orig_BeginGameOver original, Run run, GameEndingDef ending)
    {
        var controller = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
        // Only non-winning endings mark Flow as lost; the original game-over runs either way.
        if (controller && !ending.isWin)
            controller.Flow.Lose();

        original(run, ending);
    }

    static float DifficultyClock(On.RoR2.Run.orig_GetEffectiveRunStopwatch original, Run run)
    {
        var effective = original(run);
        var controller = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
        if (!controller)
            return effective;

        // The base stopwatch is multiplied by a factor built from the chosen difficulty's scaling
        // value and the controller's MinimumScaling.
        var selectedScaling = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty).scalingValue;
        return effective * GauntletBalance.ClockMultiplier(selectedScaling, controller.MinimumScaling);
    }

    static void Recalculate(On.RoR2.InfiniteTowerRun.orig_RecalculateDifficultyCoefficentInternal original, InfiniteTowerRun run)
    {
        if (!GauntletMode.IsActive(run))
        {
            original(run);
            return;
        }

        // Use the base run's difficulty calculation, then reapply the gauntlet's level floor.
        var ambientLevelFloor = run.ambientLevelFloor;
        // The floor is read before BaseDifficulty runs and handed back to UpdateLevelFloor
        // afterwards.
        NativeAccess.BaseDifficulty(run);
        run.GetComponent<GauntletController>()?.UpdateLevelFloor(ambientLevelFloor);
    }

    static void MoveWard(On.RoR2.InfiniteTowerRun.orig_MoveSafeWard original, InfiniteTowerRun run)
    {
        // Gauntlet runs keep the ward where it is.
        if (!GauntletMode.IsActive(run))
            original(run);
    }

    static void DropWaveRewards(On.RoR2.InfiniteTowerWaveController.orig_DropRewards original, InfiniteTowerWaveController wave)
    {
        // Gauntlet waves drop no wave rewards.
        if (!GauntletMode.IsActive(Run.instance))
            original(wave);
    }
}
