/*
 * Pure loot rules: a 20% boost rounded to six decimals, or for gold to whole numbers away from
 * zero (3 becomes 4, from 3.6).
 */
using System;
using UnityEngine;
namespace BazaarGauntlet;

internal static class GauntletLootPolicy {
    internal static bool Sweep(bool bazaar) { return !bazaar; }
    internal static bool Restore(bool bazaar) { return !bazaar; }
    internal static bool NeedsRewardMigration(int revision)=>revision > 0 && revision < 4;
    internal static float Boost(float value) => (float)Math.Round(value * 1.2d, 6);
    internal static int BoostGold(int value) => (int)Math.Round(value * 1.2d, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Changes only a value of 0.72 (within 1e-5), to 1.6.
    /// </summary>
    internal static float TenRoundDrops(float value) => Math.Abs(value - .72f) < 1e-5f ? 1.6f : value;
}
