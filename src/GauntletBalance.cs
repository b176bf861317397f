/*
 * Holds the numeric formulas that set horde size, spawn credits, concurrency caps, monster weights
 * and boss cost windows for each round, cycle and player count. Every round-based formula reads
 * the round through Bounded. Most of them multiply by the player factor 0.5 + 0.5 × players, which
 * is 1 for one player and 2.5 for four, and counts below one player are treated as one. HordeSize
 * and HordeRewardSlots together give HordePopulationRatio, which scales InitialCredits and
 * CreditRate, so credit income keeps pace with the horde.
 */
using System;

namespace BazaarGauntlet
{
    internal static class GauntletBalance
    {
        internal const float TyphoonScaling = 3.5f;
        internal const float CreditPressure = 1.4f;
        internal const float RewardMultiplier = 0.8f;
        internal const float DropMultiplier = 1.6f;
        internal const float GoldMultiplier = 3.6f;
        internal const int StartingGold = 180; internal const int RoundGold = 48;
        internal const float BossItemChance = 0.24f;
        internal const double HordeScale = 1.25;

        private static double Bounded(int round) { return GauntletPlan.OriginalRound(round); }
        internal static double EarlyBoost(int round)
        { return 1 + 0.5 * Math.Max(0, 14 - Bounded(round)) / 13.0; }
        internal static int HordeSize(int round, int cycle, int players)
        {
            // Rounds one through four own the small-run schedule.  From round five the
            // horde builds towards the established 80-card swarm and repeats with
            // fifteen additional cards per cycle.
            if (round <= 4)
                return HordeRewardSlots(round, cycle, players);
            // From round five the size is interpolated from the small schedule's value at round
            // four toward 80 at round ten. Progress is not clamped, so later rounds go past 80,
            // and the result is capped at 500.
            double small = (18 + 4 * (Bounded(4) - 1)) * HordeScale, swarm = 80d;
            double progress = (Bounded(round) - Bounded(4)) /
                              (Bounded(GauntletPlan.RoundsPerCycle) - Bounded(4));
            double cycleBase = small + (swarm - small) * progress +
                               15 * Math.Max(0, cycle - 1);
            return (int)Math.Min(500, Math.Ceiling(cycleBase * (0.5 + 0.5 *
                Math.Max(1, players))));
        }
        internal static int HordeRewardSlots(int round, int cycle, int players)
        {
            double bounded = Bounded(round);
            // At bounded round 3, cycle 1 and two players, the schedule is 26, and 26 × 1.5 × 1.25
            // = 48.75 rounds up to 49. Each later cycle adds 12 to the schedule.
            double schedule = 18 + 4 * (bounded - 1) + 12 * Math.Max(0, cycle - 1);
            return (int)Math.Min(500, Math.Ceiling(schedule *
                (0.5 + 0.5 * Math.Max(1, players)) * HordeScale));
        }
        internal static double HordePopulationRatio(int round, int cycle, int players)
        { return (double)HordeSize(round, cycle, players) /
                 HordeRewardSlots(round, cycle, players); }
        internal static int ConcurrentLimit(int round, int cycle, int players, int ceiling)
        {
            // At bounded round 1, cycle 1 and one player, the target is ceil(8 × 1.25) = 10, and
            // the early boost raises it to 15. The result is then held between 4 and the ceiling,
            // which is itself never below 4.
            long target = (long)Math.Ceiling((8 + 4 * (Bounded(round) - 1) +
                8L * Math.Max(0, cycle - 1) + 2L * (Math.Max(1, players) - 1)) * HordeScale);
            target = (long)Math.Round(target * EarlyBoost(round));
            return (int)Math.Max(4, Math.Min(Math.Max(4, ceiling), target));
        }
        internal static int HordeCostCeiling(int round, int cycle)
        {
            // In the first cycle the ceiling grows 27% per bounded round, so round 1 gives 40 and
            // round 5 gives 301. Later cycles have no ceiling.
            return cycle <= 1 ? (int)Math.Round(40 * Math.Pow(1.27, Bounded(round) - 1)) : int.MaxValue;
        }
        internal static int SpeciesWeight(
            int cost, int round, int cycle, bool themed)
        {
            // The conditional covers the whole subtraction. Later cycles use 0.35, while the first
            // cycle goes from 0.8 at bounded round 1 down to 0.35 at bounded round 20.
            double exponent = cycle > 1 ? 0.35 : 0.8 -
                0.45 * (Bounded(round) - 1) / 19d;
            // Cheaper monsters weigh more, and this favour flattens as the exponent shrinks. At
            // cost 10 and bounded round 1 the weight is 4^0.8 × 100, which is about 303. Costs
            // below 5 count as 5, a themed species weighs three times as much, and the result is
            // clamped to between 1 and 100000.
            double value = Math.Pow(40.0 / Math.Max(5, cost), exponent) * (themed ? 3.0 : 1.0);
            return (int)Math.Max(1, Math.Min(100000, Math.Round(value * 100)));
        }
        internal static int BossCostCeiling(int round, int cycle)
        {
            if (cycle > 1 || Bounded(round) >= 16) return int.MaxValue;
            return Bounded(round) >= 11 ? 2000 : Bounded(round) >= 6 ? 1150 :
                   Bounded(round) >= 3 ? 800 : 600;
        }
        internal static int BossCostFloor(int round, int cycle)
        {
            if (cycle > 1 || Bounded(round) >= 11) return 800;
            return Bounded(round) >= 8 ? 700 : 0;
        }
        internal static int BossCost(int cardCost, float baseHealth)
        {
            // A card with a positive cost uses that cost. Otherwise 30% of base health is rounded
            // to a multiple of 50 with a floor of 600, so 2500 health gives 750 and 1000 health
            // gives 600.
            return cardCost > 0 ? cardCost :
                (int)Math.Max(600, Math.Round(Math.Max(0f, baseHealth) * 0.30 / 50) * 50);
        }
        internal static bool OpeningBoss(float baseHealth, float baseDamage)
        { return baseHealth <= 2800f && baseDamage <= 40f; }
        internal static int GreatTier(string identity)
        {
            string value = identity ?? "";
            // The ScavLunar match is checked first and gives tier 1. Otherwise a Brother match
            // gives tier 3, and anything else, including null, gives tier 2.
            if (value.IndexOf("ScavLunar", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            return value.IndexOf("Brother", StringComparison.OrdinalIgnoreCase) >= 0 ? 3 : 2;
        }
        internal static void GreatTierRange(int round, int cycle, out int minimum, out int maximum)
        {
            if (round >= GauntletPlan.RoundsPerCycle) minimum = maximum = 3;
            else if (cycle > 1) { minimum = 2; maximum = 3; }
            else minimum = maximum = 1;
        }
        internal static float InitialCredits(int round, int players, int cycle = 1)
        {
            // At bounded round 1, one player and a round of four or less, where the population
            // ratio is 1, this gives 20 × 1.25 × 1.5 = 37.5 credits.
            return (float)((20 + 2 * (Bounded(round) - 1)) * (0.5 + 0.5 * Math.Max(1, players)) *
                           HordeScale * EarlyBoost(round) * HordePopulationRatio(round, cycle, players));
        }
        internal static bool AdvancesDifficultyStage(int completedRound)
        { return completedRound > 0 && completedRound <= GauntletPlan.RoundsPerCycle &&
                 completedRound % 2 == 0; }
        /// <summary>
        /// This raises a slow selected scaling to the minimum. A selected 2 against a minimum of
        /// 3.5 gives 1.75, the result never goes below 1, and a selection of zero or less gives 1.
        /// </summary>
        internal static float ClockMultiplier(float selectedScaling, float minimumScaling)
        { return selectedScaling > 0f ? Math.Max(1f, minimumScaling / selectedScaling) : 1f; }
        internal static float CreditRate(int round, int players, float difficulty, int cycle = 1)
        { return (float)((2.5 + 0.5 * Bounded(round)) * (0.5 + 0.5 * Math.Max(1, players)) *
                         (1f + 0.4f * Math.Max(1f, difficulty)) * CreditPressure *
                         HordeScale * EarlyBoost(round) * HordePopulationRatio(round, cycle, players)); }
    }
}
