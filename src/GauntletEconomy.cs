/*
 * Zeroes kill gold from non-player victims while the gauntlet runs on the server. Instead, it pays
 * a per-player reward for each cleared round. CompleteRound builds an increasing round key and
 * records the connected players. It prices the reward once from the shop, and each recorded player
 * can claim it once. A repeated or older key pays nothing.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet {
internal sealed class GauntletEconomy : MonoBehaviour {
    private GauntletController owner; private int items; private readonly GauntletRoundIncome income = new();
    internal bool Enabled { get; private set; }
    internal static void Install() => On.RoR2.DeathRewards.OnKilledServer += EnemyKilled;

    private static void EnemyKilled(On.RoR2.DeathRewards.orig_OnKilledServer original, DeathRewards rewards, DamageReport report) {
        if (GauntletEconomyPolicy.BlockEnemyGold(GauntletController.Current != null, NetworkServer.active, report != null && report.victimTeamIndex != TeamIndex.Player))
            rewards.goldReward = 0;
        original(rewards, report);
    }

    internal void Initialize(GauntletController controller) {
        // A zero or negative configured item count disables clear rewards for this controller.
        owner = controller; items = GauntletConfig.BazaarItemsPerRound.Value; Enabled = items > 0;
    }

    internal void CompleteRound() {
        if (!Enabled || !NetworkServer.active || !owner || owner.ShuttingDown) return;
        // For cycle 2, round 3 the key is 13. Keys keep rising across cycles, which is how
        // GauntletRoundIncome rejects replays.
        long roundKey = (owner.Flow.Cycle - 1L) * GauntletPlan.RoundsPerCycle + owner.Flow.Round;
        var players = PlayerCharacterMasterController.instances.Where(p => p && p.isConnected && p.master).Select(p => (ulong)p.master.netId.Value);
        if (!income.Complete(roundKey, players)) return;
        uint amount = owner.Shop.ClearReward(items);
        income.Price(amount);
        foreach (var player in PlayerCharacterMasterController.instances)
        if (player && player.isConnected && player.master) {
            // Capped so the player's money cannot wrap past uint.MaxValue.
            uint cash = System.Math.Min(income.Claim(player.master.netId.Value), uint.MaxValue - player.master.money);
            if (cash != 0) {
                player.master.GiveMoney(cash, false);
                GauntletPlugin.Log.LogInfo($"Arena clear reward: {player.master.netId.Value} received {cash} gold in the shared run wallet.");
            }
        }
        // Announced once from the priced amount, not from what each player actually received.
        if (amount > 0) GauntletPortals.Announce($"<color=#e8c06b>Round clear reward: {amount:N0} gold per player.</color>");
    }
}

// Adds half of each amount again; odd halves alternate between rounding down and up.
internal sealed class GauntletExperiencePolicy {
    /// <summary>
    /// Kept between calls, so odd amounts take turns rounding their half down and up.
    /// </summary>
    private bool halfPending;
    internal ulong Scale(ulong amount) {
        ulong half = amount / 2;
        if ((amount & 1) != 0) {
            if (halfPending) half++;
            halfPending = !halfPending;
        }
        // Amounts 5 then 5 give 7, then 8. The sum saturates rather than overflowing.
        return amount <= ulong.MaxValue - half ? amount + half : ulong.MaxValue;
    }
}

internal static class GauntletEconomyPolicy {
    internal static bool BlockEnemyGold(bool mode, bool server, bool enemy) => mode && server && enemy;
    internal static uint WeightedBasket(int basePrice, float[] weights, float[] multipliers, int items) {
        double total = 0, used = 0;
        for (int i = 0; i < System.Math.Min(weights.Length, multipliers.Length); i++)
            if (!float.IsNaN(weights[i]) && !float.IsInfinity(weights[i]) && weights[i] > 0 &&
                !float.IsNaN(multipliers[i]) && !float.IsInfinity(multipliers[i]) && multipliers[i] >= 0) {
                // Example: base 25, weights [3, 1], multipliers [1, 2] give exact prices 25 and
                // 50. For 2 items that is 2 · 125 / 4 = 62.5, which rounds to 63. Non-finite
                // values, non-positive weights and negative multipliers are skipped.
                double exact = System.Math.Min(int.MaxValue, System.Math.Floor(System.Math.Max(0, basePrice) * multipliers[i]));
                total += weights[i] * exact; used += weights[i];
            }
        return used == 0 || items <= 0 ? 0u :
            (uint)System.Math.Min(uint.MaxValue, System.Math.Round(items * total / used, System.MidpointRounding.AwayFromZero));
    }
    internal static uint Basket(System.Collections.Generic.IEnumerable<int> costs, int items) {
        long total = 0, used = 0;
        // Takes the mean of the positive costs only. Costs [25, 50, 0] with 3 items give 75 · 3 /
        // 2 = 112.5, which rounds to 113.
        foreach (var c in costs) if (c > 0) { total += c; used++; }
        return used == 0 || items <= 0 ? 0u :
            (uint)System.Math.Min(uint.MaxValue, System.Math.Round((double)total * items / used, System.MidpointRounding.AwayFromZero));
    }
}

// One priced result per completed round; each player listed at completion claims it once.
internal sealed class GauntletRoundIncome {
    private readonly System.Collections.Generic.HashSet<ulong> recipients = new();
    private long latest; private bool priced; private uint amount;
    internal bool Complete(long round, System.Collections.Generic.IEnumerable<ulong> players) {
        // The key must strictly increase from zero, so the first accepted round is 1 or higher.
        if (round <= latest) return false;
        latest = round; priced = false; recipients.Clear();
        foreach (var player in players) recipients.Add(player);
        return true;
    }
    internal void Price(System.Collections.Generic.IEnumerable<int> costs, int items) => Price(GauntletEconomyPolicy.Basket(costs, items));
    internal void Price(uint value) {
        // Only the first price of a round counts, and a round with no recorded players is never
        // priced.
        if (priced || recipients.Count == 0) return;
        amount = value; priced = true;
    }
    /// <summary>
    /// Removing the player makes each claim one-time. Unrecorded players get 0.
    /// </summary>
    internal uint Claim(ulong player) => priced && recipients.Remove(player) ? amount : 0;
}
}
