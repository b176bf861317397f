/*
 * Before travel, revives each connected player who is dead and out of lives, then refills health
 * and shield for every living body.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal static class GauntletRecovery
{
    internal static void RestorePlayers()
    {
        if (!NetworkServer.active) return;
        foreach (RoR2.PlayerCharacterMasterController player in RoR2.PlayerCharacterMasterController.instances)
        {
            if (!player || !player.isConnected || !player.master) continue;
            CharacterBody body = player.master.GetBody();
            if ((!body || !body.healthComponent || !body.healthComponent.alive) &&
                player.master.IsDeadAndOutOfLivesServer())
            {
                GauntletController owner = GauntletController.Current;
                InfiniteTowerSafeWardController ward =
                    owner ? NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run, "safeWardController") : null;
                // A free spawn point is preferred; otherwise the player appears 7 units from the
                // run's safe ward, and as a last resort where they died.
                SpawnPoint spawn = SpawnPoint.ConsumeSpawnPoint();
                Vector3 position = spawn ? spawn.transform.position :
                    ward ? ward.transform.position + Vector3.forward * 7f : player.master.deathFootPosition;
                player.master.Respawn(position, Quaternion.identity);
                body = player.master.GetBody();
                // Three seconds of immunity protect the revived body while it settles.
                if (body) body.AddTimedBuff(RoR2Content.Buffs.Immune, 3f);
            }
            if (body && body.healthComponent && body.healthComponent.alive)
            {
                HealthComponent health = body.healthComponent;
                // Health is set directly to full health and shields are refilled, so even living
                // players travel fully healed.
                health.Networkhealth = health.fullHealth;
                health.RechargeShieldFull();
            }
        }
    }
}
