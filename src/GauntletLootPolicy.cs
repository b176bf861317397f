/*
 * Small reward rules: which features run outside the bazaar, which saved revisions need migrating,
 * and a 20% boost.
 */
using System;

namespace BazaarGauntlet;

internal static class GauntletLootPolicy
{
    internal static bool Sweep(bool bazaar) => !bazaar;
    internal static bool Restore(bool bazaar) => !bazaar;

    /// <summary>
    /// True only for revisions 1 to 3.
    /// </summary>
    internal static bool NeedsRewardMigration(int revision) => revision is > 0 and < 4;
    internal static float Boost(float value) => (float)Math.Round(value * 1.2, 6);
    /// <summary>
    /// Rounds to whole gold: 3 becomes 3.6, then 4.
    /// </summary>
    internal static int BoostGold(int value) =>
        (int)Math.Round(value * 1.2, MidpointRounding.AwayFromZero);

    /// <summary>Maps the legacy ordinary 0.72 chance to the separate 1.6 default.</summary>
    internal static float TenRoundDrops(float value) =>
        Math.Abs(value - 0.72f) < 0.00001f
            ? GauntletBalance.DropMultiplier
            : value;
}
