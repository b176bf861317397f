/*
 * Holds the serializable fortress record: placement, upgrade ranks, per-module health and the shop
 * and intermission counters. Callers pass in the wallet and the prices. Upgrade and repair methods
 * check their rules, then return the new balance through an out parameter without touching any
 * stored funds. Upgrade raises a rank and then recomputes every module's Built flag from the
 * ranks. The repair paths rely on NeedsRepair to decide which modules qualify.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    [Serializable]
    internal sealed class FortressState
    {
        /// <summary>
        /// Incremented by each successful mutating method, so a changed value signals that the
        /// state must be saved or resent.
        /// </summary>
        public int Revision;
        public bool Placed;
        public bool Preparing = true;
        public string Map;
        public float X, Y, Z, Yaw;
        public int Restock, Rerolls, Endowments;
        public int[] Ranks = new int[(int)FortressUpgrade.Count];
        public FortressModuleState[] Modules = new FortressModuleState[FortressTree.ModuleCount];
        public uint[] ShopPlayers = Array.Empty<uint>();
        public int[] ShopBought = Array.Empty<int>();
        /// <summary>
        /// A new fortress starts with the Ballista at rank 1 and foundation modules 0 to 5 already
        /// built.
        /// </summary>
        public FortressState()
        {
            for (var module = 0; module < Modules.Length; module++) Modules[module] = new FortressModuleState();
            Ranks[(int)FortressUpgrade.Ballista] = 1;
            for (var foundation = 0;
                foundation <= 5; foundation++)
                Modules[foundation].Built = true;
        }
        /// <summary>
        /// Out-of-range ids, including the Count value, read as rank 0 instead of throwing.
        /// </summary>
        internal int Rank(FortressUpgrade id) => (int)id >= 0 && (int)id < Ranks.Length ? Ranks[(int)id] : 0;
        /// <summary>
        /// Modules 0 to 5 always count as built. Module 6 needs Ballista rank 2. Any other module
        /// is built once any tree node on it has a rank above 0.
        /// </summary>
        internal bool Built(int module)
        {
            if (module <= 5) return true;
            if (module == 6) return Rank(FortressUpgrade.Ballista) >= 2;
            foreach (var node in FortressTree.Nodes)
                if (node.Module == module && Rank(node.Id) > 0) return true;
            return false;
        }
        /// <summary>
        /// Returns null when the upgrade may proceed, otherwise the first failing reason in a fixed
        /// order.
        /// </summary>
        internal string UpgradeBlock(FortressUpgrade id, int round, bool allowed)
        {
            var node = FortressTree.Node(id);
            if (node == null) return "Unknown upgrade.";
            if (!allowed) return "Build between rounds.";
            if (Rank(id) >= node.MaxRank) return "Fully upgraded.";
            // Each owned rank pushes the unlock two rounds later, so a node with Round 3 at rank 2
            // needs round 7.
            var roundRequirement = node.Round + 2 * Rank(id);
            if (round < roundRequirement) return "Unlocks on round " + roundRequirement + ".";
            // FortressUpgrade.Count marks a node with no parent requirement.
            if (node.Parent != FortressUpgrade.Count
                && Rank(node.Parent) < node.ParentRank)
                return "Requires " + FortressTree.Node(node.Parent).Name
                    + " rank " + node.ParentRank + ".";
            if (Modules[node.Module].Destroyed) return "Rebuild this feature first.";
            return null;
        }
        internal bool Upgrade(FortressUpgrade id, int round,
            bool allowed, uint wallet, int price, out uint remaining)
        {
            remaining = wallet;
            // A negative price is rejected before the uint cast, so it cannot wrap into a huge
            // value.
            if (price < 0 || wallet < (uint)price
                || UpgradeBlock(id, round, allowed) != null) return false;
            remaining -= (uint)price;
            Ranks[(int)id]++;
            Revision++;
            // A new rank can unlock further modules, so every Built flag is refreshed.
            for (var module = 0; module < Modules.Length; module++)
                Modules[module].Built = Built(module);
            return true;
        }
        internal bool Repair(int module, bool allowed, uint wallet,
            int price, out uint remaining)
        {
            remaining = wallet;
            if (!allowed || module < 0 || module >= Modules.Length
                || price < 1 || wallet < (uint)price || !NeedsRepair(module)) return false;
            var state = Modules[module];
            // A destroyed module 0 is never restored here, so losing the core is final.
            if (!state.Built || state.Maximum <= 0f || (!state.Destroyed
                && state.Health >= state.Maximum - .01f)
                || (module == 0 && state.Destroyed)) return false;
            state.Destroyed = false;
            state.Health = state.Maximum;
            remaining -= (uint)price;
            Revision++;
            return true;
        }
        internal void Destroy(int module)
        {
            // Unbuilt or already destroyed modules are ignored, so Revision only moves on a real
            // change.
            if (module < 0 || module >= Modules.Length
                || Modules[module].Destroyed || !Modules[module].Built) return;
            Modules[module].Health = 0f;
            Modules[module].Destroyed = true;
            Revision++;
        }
        internal bool RepairAll(bool allowed, uint wallet, int[] prices,
            out uint remaining, out int repaired)
        {
            remaining = wallet;
            repaired = 0;
            // All or nothing: prices must cover every module, and any qualifying module priced
            // below 1 aborts with nothing changed.
            if (!allowed || prices == null || prices.Length != Modules.Length) return false;
            // Accumulated as ulong so that many large prices cannot overflow before the wallet
            // comparison.
            ulong cost = 0;
            for (var module = 0; module < Modules.Length; module++)
                if (NeedsRepair(module))
                {
                    if (prices[module] < 1) return false;
                    cost += (uint)prices[module];
                    repaired++;
                }
            // repaired is cleared so a refusal reports zero modules.
            if (repaired == 0 || cost > wallet) { repaired = 0; return false; }
            for (var module = 0; module < Modules.Length; module++)
                if (NeedsRepair(module))
                {
                    Modules[module].Destroyed = false;
                    Modules[module].Health = Modules[module].Maximum;
                }
            remaining = wallet - (uint)cost;
            Revision++;
            return true;
        }
        internal void NewIntermission()
        {
            Restock++;
            // Reroll and endowment counts start over each intermission, while Restock keeps
            // counting up.
            Rerolls = 0;
            Endowments = 0;
            Revision++;
        }
        internal static float MaxHealth(int module, int round, int players,
            FortressState state)
        {
            // Example: module 2 in round 3 with 2 players, Masonry 0 and Ramparts 1 gives 1000 ×
            // 1.28 × 1.5 × 1 × 1.35 = 2592.
            float basis = module == 0 ? 4000
                : module <= 4 ? 1000
                : module <= 8 ? 700 : 600;
            var rampart = module >= 1
                && module <= 4
                ? 1f + .35f * state.Rank(FortressUpgrade.Ramparts) : 1f;
            return basis * (1f + .14f * (Math.Max(1, round) - 1))
                * (.5f + .5f * Math.Max(1, players))
                * (1f + .25f * state.Rank(FortressUpgrade.Masonry)) * rampart;
        }
        internal int UpgradeBaseCost(FortressUpgrade id) =>
            FortressTree.Node(id).Cost * (1 + Rank(id));
        internal bool NeedsRepair(int module)
        {
            if (module < 0 || module >= Modules.Length) return false;
            var state = Modules[module];
            // The .01 margin lets float drift count as full health.
            return state.Built && state.Maximum > 0f
                && (module != 0 || !state.Destroyed)
                && (state.Destroyed || state.Health < state.Maximum - .01f);
        }
        internal static int FullRepairBaseCost(int module) =>
            module == 0 ? 120
                : module > 4 ? 70 : 35;
        internal static int RebuildBaseCost(int module) =>
            (int)Math.Ceiling(FullRepairBaseCost(module) * 1.25d);
        internal int RepairCost(int module, int fullRepairPrice,
            int rebuildPrice)
        {
            if (!NeedsRepair(module)) return 0;
            var state = Modules[module];
            if (state.Destroyed) return Math.Max(1, rebuildPrice);
            // The missing fraction is clamped to 0..1. For example, 350 of 700 health with a full
            // price of 70 costs 35, and any needed repair costs at least 1.
            var damage = Math.Max(0d, Math.Min(1d,
                1d - state.Health / state.Maximum));
            return Math.Max(1,
                (int)Math.Ceiling(Math.Max(1, fullRepairPrice) * damage));
        }
    }
}
