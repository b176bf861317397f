/*
 * Expected turns players, round and multiplier into a fractional drop count. The constructor
 * rounds that count by a roll into a whole target, capped at the enemy count. Roll is then called
 * once per enemy and spends the budget.
 */
using System;

namespace BazaarGauntlet {
// Deterministically spreads exactly the planned drops across a wave's enemies.
internal sealed class GauntletDropBudget {
    internal const int ItemsPerPlayerAtMithrix = 73, ExpectedShopItemsPerPlayer = 39;
    internal const int ClearItemsBeforeMithrix = 9;
    internal const int ExpectedSharedChampionItems = 7;
    internal int RemainingEnemies { get; private set; }
    internal int RemainingDrops { get; private set; }
    internal int Target { get; }
    internal static double Expected(int round, int players, float multiplier, int cycle = 1) {
        if (float.IsNaN(multiplier) || multiplier <= 0) return 0;
        int clamped = Math.Max(1, Math.Min(GauntletPlan.RoundsPerCycle, round));
        double allowance = 25d * Math.Max(1, players) - 7;
        double roundFactor = 1d + 3d * (clamped - 1) / 9d;
        double population = GauntletBalance.HordePopulationRatio(clamped, cycle, players);
        // With 2 players, round 1, multiplier 1.6 and population ratio 1, this gives (50 - 7) · 1
        // / 25 = 1.72 drops. At round 10 the base factor is 4, giving 6.88.
        return Math.Max(0, allowance) * roundFactor / 25 * (multiplier / GauntletBalance.DropMultiplier) * population;
    }
    internal GauntletDropBudget(int enemies, double desired, double roundingRoll) {
        RemainingEnemies = Math.Max(0, enemies);
        if (double.IsNaN(desired) || desired <= 0) desired = 0;
        desired = Math.Min(RemainingEnemies, desired);
        int floor = (int)Math.Floor(desired);
        // With desired 1.72, a roundingRoll below 0.72 gives a target of 2; otherwise the target
        // is 1.
        Target = RemainingDrops = floor + (roundingRoll < desired - floor ? 1 : 0);
    }
    internal bool Roll(bool elite, double roll) {
        if (RemainingEnemies <= 0) return false;
        double weight = (double)RemainingDrops / RemainingEnemies * (elite ? 1.25 : 1);
        // Once the drops left equal the enemies left, every remaining enemy drops. So calling Roll
        // exactly once per enemy pays out the whole target, and never more. Elites get 1.25 times
        // the odds.
        bool drop = RemainingDrops > 0 && (RemainingDrops >= RemainingEnemies || roll < weight);
        RemainingEnemies--; if (drop) RemainingDrops--;
        return drop;
    }
}
}
