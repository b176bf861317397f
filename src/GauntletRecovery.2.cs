/*
 * Server-side player restoration: each connected player whose body is missing or dead and who has
 * no lives left is respawned, and every player with a living body afterwards gets full health and
 * a full shield.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using LogLevel = BepInEx.Logging.LogLevel;

namespace BazaarGauntlet;

internal static class GauntletRecovery
{
    internal static void RestorePlayers()
    {
        // Revive players who are out of lives, then refill health and shield for everyone alive.
        if (!NetworkServer.active)
            return;

        foreach (var controller in PlayerCharacterMasterController.instances)
        {
            if (!controller || !controller.isConnected || !controller.master)
                continue;

            var body = controller.master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                // A dead player who still has lives left is skipped here: not respawned and not
                // healed.
                if (!controller.master.IsDeadAndOutOfLivesServer())
                    continue;

                var run = GauntletController.Current;
                var ward = run ? NativeAccess.Get<InfiniteTowerSafeWardController>(run.Run, "safeWardController") : null;
                var spawn = SpawnPoint.ConsumeSpawnPoint();
                // Position preference: a consumed spawn point, else 7 units forward of the run's
                // safe ward, else where the player died.
                var position = spawn ? spawn.transform.position : ward ? ward.transform.position + Vector3.forward * 7f : controller.master.deathFootPosition;
                controller.master.Respawn(position, Quaternion.identity, preventExpiration: false);
                // Respawn replaces the body, so it is fetched again before the 3-second Immune
                // buff is applied.
                body = controller.master.GetBody();
                if (body)
                    body.AddTimedBuff(RoR2Content.Buffs.Immune, 3f);
            }

            if (!body || !body.healthComponent || !body.healthComponent.alive)
                continue;

            var health = body.healthComponent;
            health.Networkhealth = health.fullHealth;
            health.RechargeShieldFull();
        }
    }
}
