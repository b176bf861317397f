/*
 * Chooses which horde unit to spawn next so that spawn counts follow the configured weights. Pick
 * returns an index, and Record must follow when that unit actually spawns. A pick without a Record
 * puts the unit on a short cooldown, and the last spawned unit is avoided when another can go.
 */
using System;

namespace BazaarGauntlet
{
    internal sealed class GauntletHordeMix
    {
        private readonly int[] counts;
        private readonly int[] weights;
        private readonly int[] retryAfter;
        private int serial;
        private int lastPick = -1;
        private bool spawnedSincePick;
        private int lastSpawn = -1;

        internal GauntletHordeMix(int[] selectionWeights)
        {
            weights = (int[])selectionWeights.Clone();
            counts = new int[weights.Length];
            retryAfter = new int[weights.Length];
            // Weights below 1 are raised to 1, so a score never divides by zero.
            for (int i = 0; i < weights.Length; i++) weights[i] = Math.Max(1, weights[i]);
        }

        /// Count only successful inserts into the active wave.
        internal void Record(int index)
        {
            if (index < 0 || index >= counts.Length) return;
            counts[index]++; lastSpawn = index; spawnedSincePick = true;
        }

        internal int Pick(bool[] available, int[] costs, float credits, int entropy)
        {
            serial++;
            // A failed insert must not consume the unit's weighted turn.
            if (lastPick >= 0 && !spawnedSincePick) retryAfter[lastPick] = serial + 3;

            int cheapest = int.MaxValue;
            bool affordable = false;

            bool Eligible(int candidate)
            {
                return available[candidate] && (affordable ? costs[candidate] <= credits : costs[candidate] == cheapest);
            }

            // Units within credits are eligible; if none is affordable, the cheapest available
            // ones are, so a pick still happens. With nothing available, Pick returns -1.
            for (int i = 0; i < counts.Length; i++) if (available[i]) { cheapest = Math.Min(cheapest, costs[i]); if (costs[i] <= credits) affordable = true; }
            bool readyExists = false, nonrepeat = false;
            // If every eligible unit is cooling down, the cooldown is ignored rather than
            // returning nothing.
            for (int i = 0; i < counts.Length; i++) if (Eligible(i) && retryAfter[i] <= serial) readyExists = true;
            for (int i = 0; i < counts.Length; i++)
                if (Eligible(i) && (!readyExists || retryAfter[i] <= serial) &&
                    i != lastSpawn) nonrepeat = true;
            double best = double.PositiveInfinity; int pick = -1, ties = 0; uint tie = (uint)entropy;
            for (int i = 0; i < counts.Length; i++)
            {
                if (!Eligible(i)) continue;
                if (readyExists && retryAfter[i] > serial) continue;
                if (nonrepeat && i == lastSpawn) continue;
                // The lowest spawns-per-weight wins: weights {2, 1} with counts {2, 1} both score
                // 1 and tie.
                double score = counts[i] / (double)weights[i];
                if (score < best - 1e-9) { best = score; pick = i; ties = 1; }
                else if (Math.Abs(score - best) < 1e-9)
                {
                    // Ties are broken by a linear congruential step seeded from entropy; the newly
                    // tied unit replaces the pick when the draw is divisible by the tie count.
                    ties++; tie = tie * 1664525u + 1013904223u;
                    if (tie % (uint)ties == 0) pick = i;
                }
            }
            lastPick = pick; spawnedSincePick = false;
            return pick;
        }
    }
}
