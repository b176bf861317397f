/*
 * Raises player experience from gauntlet kills on the server. The death hook records which
 * controller a kill belongs to for the length of the original call, and the award hook scales any
 * experience paid to a player-team body within that window.
 */
using RoR2;
using UnityEngine;

namespace BazaarGauntlet
{
    internal static class GauntletExperience
    {
        internal static void Install()
        {
            On.RoR2.DeathRewards.OnKilledServer += EnemyKilled;
            On.RoR2.ExperienceManager.AwardExperience += Award;
        }

        private static GauntletController killController;

        private static void EnemyKilled(On.RoR2.DeathRewards.orig_OnKilledServer original, DeathRewards rewards, DamageReport report)
        {
            GauntletController controller = GauntletController.Current;
            if (!UnityEngine.Networking.NetworkServer.active || !controller || report == null || report.victimTeamIndex == TeamIndex.Player) {
                original(rewards, report); return;
            }
            GauntletController previous = killController; killController = controller;
            // The previous value is restored in finally, so nested or throwing kills leave it
            // intact.
            try { original(rewards, report); } finally { killController = previous; }
        }

        private static void Award(On.RoR2.ExperienceManager.orig_AwardExperience original, ExperienceManager manager, Vector3 position, CharacterBody body, ulong amount)
        {
            if (UnityEngine.Networking.NetworkServer.active && killController && killController == GauntletController.Current &&
                body && body.master && body.master.teamIndex == TeamIndex.Player) {
                amount = killController.Experience.Scale(amount);
            }
            original(manager, position, body, amount);
        }
    }

    internal sealed class GauntletExperiencePolicy
    {
        private bool halfPending;
        internal ulong Scale(ulong amount)
        {
            ulong bonus = amount / 2;
            // Adds half the amount, rounding odd halves alternately down and up so that two odd
            // awards average exactly 1.5×: 5 becomes 7, then the next 5 becomes 8. The result
            // saturates at ulong.MaxValue.
            if ((amount & 1) != 0) { if (halfPending) bonus++; halfPending = !halfPending; }
            return amount <= ulong.MaxValue - bonus ? amount + bonus : ulong.MaxValue;
        }
    }
}
