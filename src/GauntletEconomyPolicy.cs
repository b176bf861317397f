/*
 * Pure rules for gauntlet pricing and encounter order: price helpers, a per-round ledger that
 * prices a basket once and pays each listed player once, a gate that admits waves by cycle, round
 * and phase, and a name filter. A payout needs Complete, then Price, then Claim.
 */
using System;

namespace BazaarGauntlet
{
    internal static class GauntletEconomyPolicy
    {
        internal static bool BlockEnemyGold(bool mode, bool server, bool enemy)
        {
            return mode && server && enemy;
        }

        internal static uint WeightedBasket(int basePrice, float[] weights, float[] multipliers, int items)
        {
            double total = 0, count = 0;
            for (int i = 0; i < Math.Min(weights.Length, multipliers.Length); i++) {
                if (float.IsNaN(weights[i]) || float.IsInfinity(weights[i]) || weights[i] <= 0f ||
                    float.IsNaN(multipliers[i]) || float.IsInfinity(multipliers[i]) || multipliers[i] < 0f) continue;
                // Only index pairs present in both arrays count, and entries with a bad weight or
                // multiplier are skipped. Each unit price is floored and capped at int.MaxValue,
                // and a negative base counts as 0. Example: base 25, weights {1, 3}, multipliers
                // {1, 2} give 25 and 50, a total of 175 over weight 4; with items 2 that is 87.5,
                // rounded to 88.
                double each = Math.Min(2147483647.0, Math.Floor(Math.Max(0, basePrice) * multipliers[i]));
                total += weights[i] * each;
                count += weights[i];
            }
            if (count == 0 || items <= 0) return 0;
            return (uint)Math.Min(4294967295.0, Math.Round(items * total / count, MidpointRounding.AwayFromZero));
        }

        internal static uint Basket(System.Collections.Generic.IEnumerable<int> costs, int items)
        {
            long total = 0, count = 0;
            // Non-positive costs are ignored. Example: costs {10, 0, 25} with items 3 give 35 × 3
            // / 2 = 52.5, rounded away from zero to 53.
            foreach (int price in costs) if (price > 0) { total += price; count++; }
            if (count == 0 || items <= 0) return 0;
            return (uint)Math.Min(4294967295.0, Math.Round((double)total * items / count, MidpointRounding.AwayFromZero));
        }
    }

    internal sealed class GauntletRoundIncome
    {
        private long latest;
        private bool priced;
        private uint amount;
        private readonly System.Collections.Generic.HashSet<ulong> recipients = new System.Collections.Generic.HashSet<ulong>();

        internal bool Complete(long round, System.Collections.Generic.IEnumerable<ulong> players)
        {
            // Rounds must strictly increase from 0, so a stale or repeated round leaves the ledger
            // untouched; duplicate player ids collapse in the set.
            if (round <= latest) return false;
            latest = round; priced = false; recipients.Clear();
            foreach (ulong player in players) recipients.Add(player);
            return true;
        }

        internal void Price(System.Collections.Generic.IEnumerable<int> costs, int items)
        {
            Price(GauntletEconomyPolicy.Basket(costs, items));
        }

        internal void Price(uint value)
        {
            // Only the first price after Complete sticks, and only if some player can claim it.
            if (priced || recipients.Count == 0) return;
            amount = value; priced = true;
        }

        internal uint Claim(ulong player)
        {
            // Removing the player pays each recipient once; an unpriced round, an unlisted player
            // or a repeat claim gets 0.
            if (!priced || !recipients.Remove(player)) return 0;
            return amount;
        }
    }

    internal sealed class GauntletEncounterGate<T> where T : class
    {
        internal int Cycle { get; private set; }
        internal int Round { get; private set; }
        internal GauntletPhase Phase { get; private set; }
        internal T Current { get; private set; }
        internal bool Pending { get; private set; }
        internal bool Committed { get; private set; }
        internal bool Cleared { get; private set; }
        internal bool CanRetry { get; private set; }
        /// <summary>
        /// 1-based slot: 20 per cycle, 2 per round, plus 1 for Horde or 2 for Boss. Example: cycle
        /// 2, round 3, Boss gives 20 + 4 + 2 = 26.
        /// </summary>
        internal int NativeIndex => (int)Math.Min(int.MaxValue - 1L, (Cycle - 1L) * 10 * 2 + (Round - 1) * 2 + (Phase == GauntletPhase.Boss ? 2 : 1));

        internal bool TryBegin(int cycle, int round, GauntletPhase phase)
        {
            if (cycle < 1 || round < 1 || round > 10 || (phase != GauntletPhase.Horde && phase != GauntletPhase.Boss) ||
                Pending || (Current != null && !Cleared)) return false;
            // The first begin after construction or Reset must be a Horde, at any cycle and round.
            // Later begins must keep the same cycle and round, and must either retry the failed
            // phase or go from a cleared Horde to its Boss, so a cleared Boss admits nothing until
            // Reset.
            if (Cycle == 0 && phase != GauntletPhase.Horde) return false;
            if (Cycle != 0 && (cycle != Cycle || round != Round || ((!CanRetry || phase != Phase) && (!Cleared || Phase != GauntletPhase.Horde || phase != GauntletPhase.Boss))))
                return false;
            Cycle = cycle; Round = round; Phase = phase;
            Current = null; Pending = true; Committed = Cleared = CanRetry = false;
            return true;
        }
        internal bool Attach(T wave) { if (!Pending || Current != null || wave == null) return false; Current = wave; return true; }
        /// <summary>
        /// Reference comparison: only the exact attached wave can commit, clear or fail the
        /// encounter.
        /// </summary>
        internal bool Owns(T wave) { return wave != null && Current == wave; }
        internal bool Commit(T wave) { if (!Pending || !Owns(wave)) return false; Pending = false; Committed = true; return true; }
        internal bool Clear(T wave) { if (!Committed || Cleared || !Owns(wave)) return false; Cleared = true; return true; }
        internal bool Fail(T wave)
        {
            // Before any wave is attached, only a pending begin can fail, and only when null is
            // passed; once cleared, failing is refused.
            if (Cleared || (Current != null && !Owns(wave)) || (Current == null && (!Pending || wave != null))) return false;
            Current = null; Pending = Committed = false; CanRetry = true;
            return true;
        }
        internal void Reset() { Cycle = Round = 0; Current = null; Pending = Committed = Cleared = CanRetry = false; Phase = GauntletPhase.Idle; }
    }

    internal static class GauntletCatalogueRules
    {
        internal static bool ExternalSource(string name)
        {
            return !string.IsNullOrEmpty(name) && !name.StartsWith("BazaarGauntlet", StringComparison.Ordinal);
        }
    }
}
