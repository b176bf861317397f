/*
 * Checks that a career holds only values the menu, the costs and the loadout can index. Receipts
 * are not checked here: Receipt repairs unmatched ones after this passes.
 */
using System;
using System.Linq;

namespace BazaarGauntlet
{
    internal static partial class GauntletMetaPolicy
    {
        internal static bool Valid(GauntletCareer c) =>
            c != null && c.Version == 1 && c.Earned >= 0 && c.Earned <= 1000000000 && c.Paid >= 0 && c.Balance >= 0
            && c.Armory >= 0 && c.Armory <= Costs[0].Length && c.Barracks >= 0 && c.Barracks <= Costs[1].Length
            && c.Patronage >= 0 && c.Patronage <= Costs[2].Length && c.Ascension >= 0 && c.Ascension <= 6
            && c.HighestClear >= -1 && c.HighestClear <= 6 && c.Company is 0 or 1
            && c.Items != null && c.Items.Length >= Slots(Costs[0].Length) && c.Equipment != null
            && c.Cosmetics != null && c.Cosmetics.Length <= MaxCosmetics && c.Cosmetics.All(ShortId) && c.Cosmetics.Distinct().Count() == c.Cosmetics.Length
            && c.Decor != null && c.Decor.All(c.Cosmetics.Contains) && c.Skin != null && (c.Skin == "" || c.Cosmetics.Contains(c.Skin))
            && c.Labors != null && c.Labors.All(id => Array.Exists(Labors, labor => labor.id == id)) && c.Labors.Distinct().Count() == c.Labors.Length;
    }
}
