/*
 * Holds the persistent career record and the pure rules around it: buying upgrade ranks and
 * cosmetics, earning glory through receipts and labors, and lookup tables scaling the arena by
 * rank and ascension. Spending is tracked in Paid. When Paid is zero, Spent rebuilds it from the
 * ranks and cosmetics using the legacy prices. Each mutating rule returns false and changes
 * nothing when its checks fail.
 */
using System;
using System.Linq;

namespace BazaarGauntlet
{
    // ----- Core logic: pure and testable, no engine references -----

    [Serializable] internal sealed class GauntletCareer
    {
        /// <summary>
        /// Paid of zero marks a career whose spending is rebuilt by Spent.
        /// </summary>
        public int Version = 1; public long Earned; public long Paid; public int Armory, Barracks, Patronage;
        public int Ascension, HighestClear = -1, Company;
        public string[] Items = new string[5]; public string Equipment = "";
        public string[] Receipts = Array.Empty<string>(); public int[] Received = Array.Empty<int>();
        public string[] Cosmetics = Array.Empty<string>(); public string[] Decor = Array.Empty<string>();
        public string Skin = ""; public string[] Labors = Array.Empty<string>();
        /// <summary>
        /// Can go negative if Earned falls short of what Spent reports.
        /// </summary>
        internal long Balance => Earned - GauntletMetaPolicy.Spent(this);
    }
    internal static partial class GauntletMetaPolicy
    {
        /// <summary>
        /// Branch 0 is Armory, 1 is Barracks, and any other value reads Patronage.
        /// </summary>
        internal static int Rank(GauntletCareer career, int branch) => branch == 0 ? career.Armory : branch == 1 ? career.Barracks : career.Patronage;
        /// <summary>
        /// Legacy example: Paid 0, Armory 2, Barracks 1, no cosmetics gives 10 + 20 + 15 = 45.
        /// </summary>
        internal static long Spent(GauntletCareer c) =>
            c.Paid > 0 ? c.Paid
            : Enumerable.Sum(LegacyCosts[0].Take(c.Armory)) + Enumerable.Sum(LegacyCosts[1].Take(c.Barracks)) + Enumerable.Sum(LegacyCosts[2].Take(c.Patronage)) + (c.Cosmetics?.Length ?? 0) * LegacyCosmeticCost;
        internal static GauntletCareer Normalize(GauntletCareer c)
        {
            if (c == null) return c;
            // Receipts and Received are left as they are here; Receipt repairs them itself.
            c.Cosmetics ??= Array.Empty<string>(); c.Decor ??= Array.Empty<string>();
            c.Skin ??= ""; c.Labors ??= Array.Empty<string>(); return c;
        }
        internal static bool ShortId(string id) => !string.IsNullOrEmpty(id) && id.Length <= 24;
        internal static bool Buy(GauntletCareer c, int branch)
        {
            if (!Valid(c) || branch < 0 || branch >= Costs.Length) return false;
            int rank = Rank(c, branch); if (rank >= Costs[branch].Length || c.Balance < Costs[branch][rank]) return false;
            // Paid becomes Spent plus the price, so a legacy career is converted on its first
            // purchase. For example, Armory 0 with Balance 20 pays 15, leaving Paid 15 and Armory
            // 1.
            c.Paid = Spent(c) + Costs[branch][rank]; if (branch == 0) c.Armory++; else if (branch == 1) c.Barracks++; else c.Patronage++; return true;
        }
        internal static bool BuyCosmetic(GauntletCareer c, string id)
        {
            if (!Valid(c) || !ShortId(id) || c.Cosmetics.Length >= MaxCosmetics || c.Cosmetics.Contains(id) || c.Balance < CosmeticCost) return false;
            c.Paid = Spent(c) + CosmeticCost; c.Cosmetics = c.Cosmetics.Append(id).ToArray(); return true;
        }
        internal static bool CompleteLabor(GauntletCareer c, string id)
        {
            int index = Array.FindIndex(Labors, labor => labor.id == id); if (index < 0 || !Valid(c) || c.Labors.Contains(id)) return false;
            // Earned is capped at one billion here and in Receipt.
            c.Labors = c.Labors.Append(id).ToArray(); c.Earned = Math.Min(1000000000, c.Earned + Labors[index].reward); return true;
        }
        internal static bool ShowDecor(GauntletCareer c, string id, bool shown)
        {
            if (!Valid(c) || !c.Cosmetics.Contains(id)) return false;
            // Showing moves the id to the end without duplicating it; hiding removes it.
            c.Decor = shown ? c.Decor.Where(d => d != id).Append(id).ToArray() : c.Decor.Where(d => d != id).ToArray(); return true;
        }
        internal static readonly int[][] Costs = {
            new[]{15,30,45,70,90,120}, new[]{25,60,90}, new[]{30,75} };
        private static readonly int[][] LegacyCosts = {
            new[]{10,20,30,45,60,80}, new[]{15,40,60}, new[]{20,50} };
        /// <summary>
        /// Three slots below rank 5, four at rank 5, and five from rank 6.
        /// </summary>
        internal static int Slots(int rank) => rank >= 6 ? 5 : rank >= 5 ? 4 : 3;
        internal static int Budget(int rank) => new[] { 0, 6, 9, 11, 14, 17, 21 }[Math.Max(0, Math.Min(6, rank))];
        internal static int Cost(int category) => category switch { 4 => 3, 3 => 4, 2 => 5, 1 => 2, 0 => 1, _ => 4 };
        /// <summary>
        /// Categories 0 and 1 open at rank 1, 4 at rank 2, 3 and 5 at rank 3, and 2 at rank 4;
        /// anything outside 0 to 5, or rank 0, is refused.
        /// </summary>
        internal static bool Allowed(int rank, int category) => rank >= 1 && category >= 0 && category <= 5 && (category <= 1 || category == 2 && rank >= 4 || category == 3 && rank >= 3 || category == 4 && rank >= 2 || category == 5 && rank >= 3);
        internal static int Capacity(int players, int configured, int barracks) => GauntletNetworkPolicy.CompanyCapacity(players, configured) + (barracks >= 2 ? 1 : 0);
        /// <summary>
        /// One point per completed round up to the cycle length, plus 3 at five rounds and 7 at a
        /// full cycle, scaled by (4 + ascension) / 4 with truncation. With a cycle longer than 5,
        /// completed 5 at ascension 2 gives (5 + 3) * 6 / 4 = 12.
        /// </summary>
        internal static int TotalGlory(int completed, int ascension) =>
            (Math.Max(0, Math.Min(GauntletPlan.RoundsPerCycle, completed)) + (completed >= 5 ? 3 : 0) + (completed >= GauntletPlan.RoundsPerCycle ? 7 : 0)) * (4 + ascension) / 4;
        /// <summary>
        /// At ascension 0 with a cycle longer than 5, round 5 yields 8 - 4 = 4.
        /// </summary>
        internal static int RoundGlory(int round, int ascension) => TotalGlory(round, ascension) - TotalGlory(round - 1, ascension);
        internal static int Bosses(int normal, bool ordinary, int ascension) => normal + (ordinary && ascension >= 4 ? 1 : 0);
        /// <summary>
        /// Ascension 0 or below gives no stacks, and values above 6 use the last entry.
        /// </summary>
        internal static int HealthStacks(int ascension, bool boss) => ascension <= 0 ? 0 : (boss ? new[] { 0, 3, 6, 10, 15, 22, 30 } : new[] { 0, 1, 2, 3, 4, 5, 6 })[Math.Min(6, ascension)];
        internal static int DamageStacks(int ascension) => new[] { 0, 1, 2, 3, 4, 5, 7 }[Math.Max(0, Math.Min(6, ascension))];
        internal static bool Receipt(GauntletCareer c, string id, int total, int clear)
        {
            if (!Valid(c) || string.IsNullOrEmpty(id) || id.Length > 96 || total < 0 || total > 100000 || clear < -1 || clear > 6) return false;
            // Mismatched or oversized receipt arrays are reset to empty before use.
            if (c.Receipts == null || c.Received == null || c.Receipts.Length != c.Received.Length || c.Receipts.Length > MaxCosmetics) { c.Receipts = Array.Empty<string>(); c.Received = Array.Empty<int>(); }
            int at = Array.IndexOf(c.Receipts, id), previous = at >= 0 ? c.Received[at] : 0;
            // A receipt holds a running total, and only the increase is credited. A first total of
            // 12 adds 12, a later 15 adds 3, and a later 10 is refused.
            if (total < previous) return false;
            c.Earned = Math.Min(1000000000, c.Earned + total - previous); c.HighestClear = Math.Max(c.HighestClear, clear);
            // New receipts keep only the most recent MaxCosmetics entries.
            if (at >= 0) c.Received[at] = total; else { c.Receipts = c.Receipts.Concat(new[] { id }).TakeLast(MaxCosmetics).ToArray(); c.Received = c.Received.Concat(new[] { total }).TakeLast(MaxCosmetics).ToArray(); }
            return true;
        }

        /// <summary>
        /// MaxCosmetics also bounds the receipt history.
        /// </summary>
        internal const int CosmeticCost = 50, MaxCosmetics = 32;
        private const int LegacyCosmeticCost = 30;
        internal const int MyriadKills = 400, IronWillRounds = 8, AgoraPurchases = 25, SpoilsItems = 60, UnbrokenRound = 5, FavoredAscension = 3;
        /// <summary>
        /// CompleteLabor matches on id and adds the reward to Earned once per career.
        /// </summary>
        internal static readonly (string id, string name, string what, int reward)[] Labors = {
            ("initiate","First Blood","Clear your first arena round.",5),("halfway","Halfway to Glory","Clear round 5 by defeating its great champion.",10),
            ("victor","Victor of the Arena","Win a run by clearing round 10.",20),("favored","Favored of Olympus","Win a run on Ascension III or higher.",25),
            ("unbroken","Unbroken",$"Clear round {UnbrokenRound} or later without falling.",10),("ironwill","Iron Will",$"Clear {IronWillRounds} rounds in one run without falling in them.",15),
            ("giantslayer","Giant-Slayer","Land the killing blow on an arena champion yourself.",10),("myriad","Myriad",$"Defeat {MyriadKills} enemies in one run. Your companies' kills count.",10),
            ("strategos","Strategos","Lead a mercenary company into battle.",5),("warhost","Warhost","Command two companies at the same time.",10),
            ("agora","Patron of the Agora",$"Make {AgoraPurchases} Bazaar purchases in one run.",10),("spoils","Spoils of War",$"Hold {SpoilsItems} items when a round ends.",10)
        };
    }
}
