/*
 * EnemyKilled records the current controller in killController while the native kill runs. It
 * restores the previous value in finally so nested kills unwind correctly. Award scales experience
 * only while that recorded controller is still current and the recipient's master is on the player
 * team.
 */
using RoR2;
using UnityEngine.Networking;

namespace BazaarGauntlet {
// Only experience awarded to players while an enemy kill is processed during the gauntlet
// is scaled; other experience sources remain native.
internal static class GauntletExperience {
    private static GauntletController killController;
    internal static void Install() {
        On.RoR2.DeathRewards.OnKilledServer += EnemyKilled;
        On.RoR2.ExperienceManager.AwardExperience += Award;
    }
    private static void EnemyKilled(On.RoR2.DeathRewards.orig_OnKilledServer original, DeathRewards rewards, DamageReport report) {
        var current = GauntletController.Current;
        if (!NetworkServer.active || !current || report == null || report.victimTeamIndex == TeamIndex.Player) { original(rewards, report); return; }
        var previous = killController; killController = current;
        try { original(rewards, report); } finally { killController = previous; }
    }
    private static void Award(On.RoR2.ExperienceManager.orig_AwardExperience original, ExperienceManager manager, UnityEngine.Vector3 position, CharacterBody body, ulong amount) {
        // Scale keeps state, so each scaled award advances its odd-half alternation.
        if (NetworkServer.active && killController && killController == GauntletController.Current && body && body.master && body.master.teamIndex == TeamIndex.Player)
            amount = killController.Experience.Scale(amount);
        original(manager, position, body, amount);
    }
}
}
