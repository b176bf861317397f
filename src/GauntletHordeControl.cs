/*
 * Holds two horde helpers. A picker keeps each card's spawn count proportional to its weight. A
 * scaler converts per-enemy rewards by the ratio of old to new enemy counts without losing
 * fractions. Record must follow each successful spawn; if the next Pick arrives without one, the
 * previous pick is put on cooldown.
 */
using System.Collections.Generic;

namespace BazaarGauntlet {
// Picks horde spawns by weighted share among affordable cards, backing off a card that failed to spawn.
internal sealed class GauntletHordeMix {
    private readonly int[] counts, weights, retryAfter; private int lastPick = -1; private int lastSpawn = -1; private int serial;
    private bool spawnedSincePick;
    internal GauntletHordeMix(int[] selectionWeights) {
        weights = (int[])selectionWeights.Clone(); counts = new int[weights.Length]; retryAfter = new int[weights.Length];
        for (int i = 0; i < weights.Length; i++) weights[i] = System.Math.Max(1, weights[i]);
    }
    internal void Record(int index) { if (index < 0 || index >= counts.Length) return; counts[index]++; lastSpawn = index; spawnedSincePick = true; }
    internal int Pick(bool[] available, int[] costs, float credits, int entropy) {
        serial++;
        // A pick at serial 5 with no Record sets retryAfter to 9 at serial 6. The card then sits
        // out serials 6 to 8, unless no eligible card is off cooldown.
        if (lastPick >= 0 && !spawnedSincePick) retryAfter[lastPick] = serial + 3;
        int cheapest = int.MaxValue; bool affordable = false;
        for (int i = 0; i < counts.Length; i++) if (available[i]) {
            cheapest = System.Math.Min(cheapest, costs[i]);
            if (costs[i] <= credits) affordable = true;
        }
        // When nothing is affordable, only the cheapest available cards remain, so a pick still
        // happens. With no card available, Pick returns -1.
        bool Eligible(int i) => available[i] && (affordable ? costs[i] <= credits : costs[i] == cheapest);
        bool cooled = false, varied = false;
        for (int i = 0; i < counts.Length; i++) if (Eligible(i) && retryAfter[i] <= serial) cooled = true;
        for (int i = 0; i < counts.Length; i++)
            if (Eligible(i) && (!cooled || retryAfter[i] <= serial)) varied |= i != lastSpawn;
        double best = double.PositiveInfinity; int pick = -1, ties = 0;
        uint rng = (uint)entropy;
        for (int i = 0; i < counts.Length; i++) if (Eligible(i) && (!cooled || retryAfter[i] <= serial) && (!varied || i != lastSpawn)) {
            // The lowest count-to-weight ratio wins. Ties advance a linear congruential value
            // seeded by entropy, and each new tie takes the pick when that value mod the tie count
            // is zero.
            double ratio = (double)counts[i] / weights[i];
            if (ratio < best - 1e-9) { best = ratio; pick = i; ties = 1; }
            else if (System.Math.Abs(ratio - best) < 1e-9) { ties++; rng = rng * 1664525 + 1013904223; if (rng % (uint)ties == 0) pick = i; }
        }
        lastPick = pick; spawnedSincePick = false; return pick;
    }
}

// Scales experience and per-player renown by the previous/current enemy ratio, carrying remainders.
internal sealed class GauntletHordeRewards {
    private readonly ulong numerator, denominator; private ulong experienceRemainder;
    private readonly Dictionary<ulong, ulong> renownRemainders = new();
    internal GauntletHordeRewards(int previousEnemies, int enemies) { numerator = (ulong)System.Math.Max(1, previousEnemies); denominator = (ulong)System.Math.Max(1, enemies); }
    private ulong Scale(ulong amount, ref ulong remainder) {
        ulong whole = amount / denominator;
        // On overflow the remainder is dropped and the result saturates.
        if (whole > ulong.MaxValue / numerator) { remainder = 0; return ulong.MaxValue; }
        // At ratio 3/2, two awards of 1 yield 1, then 2, because the carried remainder makes the
        // total exactly 3.
        ulong partial = amount % denominator * numerator + remainder; remainder = partial % denominator; ulong extra = partial / denominator;
        ulong scaled = whole * numerator;
        return scaled <= ulong.MaxValue - extra ? scaled + extra : ulong.MaxValue;
    }
    internal uint Experience(uint amount) => (uint)System.Math.Min(uint.MaxValue, Scale(amount, ref experienceRemainder));
    internal long Renown(ulong player, long amount) {
        if (amount <= 0) return 0;
        // Each player carries a separate remainder. Non-positive amounts return 0 and leave it
        // untouched.
        renownRemainders.TryGetValue(player, out ulong remainder);
        ulong value = System.Math.Min((ulong)long.MaxValue, Scale((ulong)amount, ref remainder));
        renownRemainders[player] = remainder; return (long)value;
    }
}
}
