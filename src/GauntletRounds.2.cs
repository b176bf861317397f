/*
 * Hooks the Infinite Tower run so a gauntlet run alternates between a fixed arena scene and the
 * bazaar. Install registers all hooks, and where a hook does not apply it defers to the game's own
 * method. Start and next-stage selection are pinned to the arena, scene population prepares either
 * the arena or the bazaar and broadcasts controller state, and wave clears step the controller's
 * Flow from horde to boss to rewards. Scene exits are intercepted so that the first valid exit of
 * a scene decides the destination, restores players and collects portal loot.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Navigation;
using RoR2.UI;
using R2API.Networking;

namespace BazaarGauntlet;

internal static class GauntletRounds
{
    internal static void Install()
    {
        On.RoR2.InfiniteTowerRun.Start += StartRun;
        On.RoR2.InfiniteTowerRun.OnPrePopulateSceneServer += Populate;
        On.RoR2.InfiniteTowerRun.OnWaveAllEnemiesDefeatedServer += WaveCleared;
        On.RoR2.InfiniteTowerRun.ShouldUpdateRunStopwatch += Stopwatch;
        On.RoR2.Run.PickNextStageScene += NextStage;
        On.RoR2.SceneExitController.Begin += Exit;
        On.RoR2.BazaarController.Start += BazaarReady;
        SceneDirector.onPostPopulateSceneServer += AfterPopulate;
    }

    /// <summary>
    /// True only when the current scene's cached name is the bazaar; false while no SceneInfo or
    /// scene def exists.
    /// </summary>
    internal static bool IsBazaar
        => SceneInfo.instance && SceneInfo.instance.sceneDef && SceneInfo.instance.sceneDef.cachedName == "bazaar";

    /// <summary>
    /// Returns golemplains when it exists and the run allows picking it, otherwise throws;
    /// StartRun, NextStage and the bazaar branch of Exit all depend on it.
    /// </summary>
    private static SceneDef CastleScene(Run run)
    {
        var castle = SceneCatalog.FindSceneDef("golemplains");
        if (castle && run.CanPickStage(castle))
            return castle;
        throw new InvalidOperationException("Titanic Plains is unavailable; the custom battlefield requires its base-game scene.");
    }

    static void StartRun(On.RoR2.InfiniteTowerRun.orig_Start original, InfiniteTowerRun run)
    {
        // The controller is only looked up for gauntlet runs, so a null here means base-game
        // behaviour.
        var controller = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
        if (controller && NetworkServer.active)
        {
            controller.InitializeHost();
            var battlefield = CastleScene(run);
            // A single entry with weight 1 leaves the run's starting-scene choice only one option,
            // the arena.
            var castleCollection = ScriptableObject.CreateInstance<SceneCollection>();
            castleCollection.name = "BazaarGauntletFixedCastleMap";
            NativeAccess.Set(castleCollection, "_sceneEntries", new[] { new SceneCollection.SceneEntry { sceneDef = battlefield, weight = 1 } });
            run.startingSceneGroup = castleCollection;
            controller.StartingSceneCollection = castleCollection;
            GauntletPlugin.Log.LogInfo($"Gladiator arena: {battlefield.cachedName}. Combat begins automatically after players arrive.");
        }

        // The arena collection is assigned before the original Start runs, while currency and loot
        // preparation come after it.
        original(run);
        if (controller && NetworkServer.active)
        {
            GauntletCurrency.Ensure(run);
            GauntletLoot.PrepareRun(run);
        }
    }

    static void NextStage(On.RoR2.Run.orig_PickNextStageScene original, Run run, WeightedSelection<SceneDef> choices)
    {
        var controller = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
        if (!controller || !NetworkServer.active)
        {
            original(run, choices);
            return;
        }

        // On the server the weighted choices are ignored entirely and the arena is always next.
        run.nextStageScene = CastleScene(run);
    }

    static void Populate(On.RoR2.InfiniteTowerRun.orig_OnPrePopulateSceneServer original, InfiniteTowerRun run, SceneDirector director)
    {
        if (!GauntletMode.IsActive(run))
        {
            original(run, director);
            return;
        }

        var controller = run.GetComponent<GauntletController>();
		// Clearing CommittedExit re-opens the one-exit-per-scene gate that Exit checks.
		controller.CommittedExit = null;
        // The bazaar branch never calls the original pre-populate method; it runs stage cleanup,
        // clears the previous arena, marks the fortress as leaving and tells Flow the bazaar
        // loaded.
        if (IsBazaar)
        {
            NativeAccess.Call(run, "PerformStageCleanUp");
            GauntletArena.CleanUp(controller);
            controller.Fortress.Leaving = true;
            controller.Flow.BazaarLoaded();
			controller.PortalLoot.Arrived();
            GauntletNetwork.Broadcast(controller);
            return;
        }

        controller.Flow.ArenaLoaded();
        // Arena preparation runs before the original population and returns saved obstacles that
        // Ready receives once population has finished.
        var savedObstacles = GauntletArena.Prepare(controller);

        original(run, director);
        GauntletArena.Ready(controller, savedObstacles);
        controller.Fortress.Arrive(controller.ArenaWard);
        // These are set after the pre-populate call, so the director's population that follows has
        // no monster credit and no teleporter card to place.
        NativeAccess.Set(director, "monsterCredit", 0);
        director.teleporterSpawnCard = null;
        controller.UpdateLevelFloor(-1);
		controller.PortalLoot.Arrived();
        GauntletNetwork.Broadcast(controller);
    }

    static void AfterPopulate(SceneDirector director)
    {
        // Runs for every populated scene but does nothing outside a gauntlet or in the bazaar.
        if (!GauntletController.Current || IsBazaar)
            return;

        var battlefield = FortressBattlefield.Ensure(GauntletController.Current);
        battlefield?.RefreshScenery();
        // Purchasables in the populated scene are removed unless they sit on a character body or
        // under the arena ward; networked ones are destroyed on the server, others are just
        // deactivated.
        foreach (var interaction in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
        {
            if (interaction.gameObject.scene != director.gameObject.scene || interaction.GetComponentInParent<CharacterBody>())
                continue;

            var safeWard = GauntletController.Current.ArenaWard;
            if (safeWard && interaction.transform.IsChildOf(safeWard.transform))
                continue;

            var identity = interaction.GetComponentInParent<NetworkIdentity>();
            if (identity)
                NetworkServer.Destroy(identity.gameObject);
            else
                interaction.gameObject.SetActive(false);
        }
        // The list is copied with ToArray before looping; only directors under a wave controller
        // stay enabled, and every other combat director is turned off.
        foreach (var combatDirector in CombatDirector.instancesList.ToArray())
        {
            if (!combatDirector || combatDirector.GetComponentInParent<InfiniteTowerWaveController>())
                continue;

            combatDirector.enabled = false;
        }
        GauntletController.Current.Shop.Prepare();
    }

    static void BazaarReady(On.RoR2.BazaarController.orig_Start original, BazaarController bazaar)
    {
        original(bazaar);
        if (!NetworkServer.active || !GauntletController.Current)
            return;

        // Seer stations belong to the permanent Bazaar; this run has its own statue shop.
        foreach (var seer in UnityEngine.Object.FindObjectsOfType<SeerStationController>())
        {
            // Stations stay in the scene but can no longer be bought.
            var purchase = seer.GetComponent<PurchaseInteraction>();
            if (purchase)
                purchase.SetAvailable(false);
        }
    }

    static bool Stopwatch(On.RoR2.InfiniteTowerRun.orig_ShouldUpdateRunStopwatch original, InfiniteTowerRun run)
    {
        var controller = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
        // In gauntlet runs the run clock advances only while the fortress reports combat.
        return controller ? controller.Fortress.IsCombat : original(run);
    }

    static void WaveCleared(On.RoR2.InfiniteTowerRun.orig_OnWaveAllEnemiesDefeatedServer original, InfiniteTowerRun run, InfiniteTowerWaveController wave)
    {
        if (!GauntletMode.IsActive(run))
        {
            original(run, wave);
            return;
        }

        var controller = run.GetComponent<GauntletController>();
        // Only the run's current wave counts, and only while the arena is ready and the controller
        // is not shutting down.
        if (!controller || controller.ShuttingDown || !controller.ArenaReady || run.waveController != wave)
            return;

        var budget = wave.GetComponent<GauntletWaveBudget>();
        // Encounter.Clear is evaluated last, so it is called only after the budget is cleared and
        // the encounter and flow phases match.
        if (!budget || !budget.Cleared || controller.Encounter.Phase != controller.Flow.Phase || !controller.Encounter.Clear(wave))
            return;

        if (controller.Flow.Phase == GauntletPhase.Horde)
        {
            // The message is plural when BossCount for the round exceeds 1; for example, a count
            // of 2 announces two champions.
            if (controller.Flow.HordeCleared())
                GauntletPortals.Announce(GauntletPlan.BossCount(controller.Flow.Round) > 1 ? "Horde defeated. Two champions enter the arena." : "Horde defeated. The next champion enters the arena.");
            return;
        }

        if (!controller.Flow.BossCleared())
            return;

        // Boss rewards drop 3 units above the fortress center before the round is ended.
        GauntletLoot.BossRewards(controller, controller.Fortress.Center + Vector3.up * 3f);
        controller.Fortress.RoundEnded();
    }

    static void Exit(On.RoR2.SceneExitController.orig_Begin original, SceneExitController exit)
    {
        var controller = GauntletController.Current;
        if (!controller || controller.Run.isGameOverServer)
        {
            original(exit);
            return;
        }

        // Only the first committed exit of a scene proceeds.
        if (!NetworkServer.active || controller.CommittedExit)
            return;

        // An exit that is already past Idle is not processed again.
        if (NativeAccess.Get<SceneExitController.ExitState>(exit, "exitState") != SceneExitController.ExitState.Idle)
            return;

        // Bazaar exits lead back to the arena; arena exits must be one of the gauntlet's own
        // portals and lead to the bazaar.
        SceneDef destination;
        if (IsBazaar)
        {
            destination = CastleScene(controller.Run);
            // The round is captured before ReturnToArena runs, so the difficulty check uses its
            // earlier value; on true the stage clear count rises by one, for example from 3 to 4.
            var roundBeforeReturn = controller.Flow.Round;
            if (!controller.Flow.ReturnToArena())
                return;
            if (GauntletBalance.AdvancesDifficultyStage(roundBeforeReturn))
                controller.Run.NetworkstageClearCount = controller.Run.stageClearCount + 1;
        }
        else
        {
            if (!GauntletPortals.Owns(exit))
                return;

            destination = SceneCatalog.FindSceneDef("bazaar");
            // If the bazaar scene is missing or Flow refuses, nothing is committed, so a later
            // exit in this scene can still try.
            if (!destination || !controller.Flow.EnterBazaar())
                return;
        }

        // Committed before the recovery and loot callbacks, whose exceptions are only logged so
        // that travel still goes ahead.
        controller.CommittedExit = exit;
        try
        {
            GauntletRecovery.RestorePlayers();
        }
        catch (Exception ex)
        {
            GauntletPlugin.Log.LogWarning($"A player recovery callback failed; portal travel continues. {ex}");
        }
        if (controller.CollectLoot)
        {
            try
            {
                controller.PortalLoot.Collect();
            }
            catch (Exception ex)
            {
                GauntletPlugin.Log.LogWarning($"A free-loot callback failed; portal travel continues. {ex}");
            }
        }
        controller.Fortress.Leaving = true;
        controller.ArenaReady = false;
        // The destination is forced: the run's next-stage scene and the alternate path are
        // ignored, and the stage number is not incremented, since difficulty is bumped separately
        // only on the return from the bazaar.
        exit.useRunNextStageScene = false;
        exit.isAlternatePath = false;
        exit.destinationScene = destination;
        exit.doNotIncrementStageNumber = true;
        GauntletCurrency.Ensure(controller.Run);
        GauntletNetwork.Broadcast(controller);
        // The original Begin runs only on this path, after the destination is set, so blocked
        // exits never start.
        original(exit);
    }
}
