/*
 * Orders fortress upgrade nodes for the menu. It provides a fixed branch order with captions, a
 * depth-first listing of each branch's tree, an indentation depth, and a repair priority for
 * damaged modules.
 */
using System.Linq;
using System.Collections.Generic;

namespace BazaarGauntlet
{
    /// <summary>Pure menu ordering and damage-priority rules for the fortress modal.</summary>
    internal static class FortressMenuPlan
    {
        internal static readonly string[] Branches = { "Defense", "Weapons", "Market", "Workshop", "Sanctum", "Drones" };
        internal static string Summary(string branch)
        {
            switch (branch)
            {
                case "Defense": return "Keep, armor & ramparts";
                case "Weapons": return "Repeaters, artillery & frost";
                case "Market": return "Item supplies & choices";
                case "Workshop": return "Scrapping, printers & forge";
                case "Sanctum": return "Lunar services & garrison";
                case "Drones": return "Hangar & drone services";
                default: return "Castle upgrades";
            }
        }

        /// <summary>
        /// Roots are nodes whose parent is outside this branch, and each node is listed before its
        /// children in array order: A, B(parent A), C(parent A), D(parent B) lists as A, B, D, C.
        /// The second pass adds nodes that no root reaches, and the Contains check stops duplicates
        /// and endless recursion on parent cycles.
        /// </summary>
        internal static FortressNode[] Ordered(string branch)
        {
            FortressNode[] nodes = FortressTree.Nodes.Where(node => node.Branch == branch).ToArray();
            List<FortressNode> result = new List<FortressNode>();
            System.Action<FortressNode> visit = null;
            visit = node =>
            {
                if (result.Contains(node)) return;
                result.Add(node);
                foreach (FortressNode child in nodes.Where(value => value.Parent == node.Id)) visit(child);
            };
            foreach (FortressNode root in nodes.Where(value => !nodes.Any(parent => parent.Id == value.Parent))) visit(root);
            foreach (FortressNode value in nodes) visit(value);
            return result.ToArray();
        }

        internal static int Depth(FortressNode node)
        {
            int depth = 0;
            FortressNode parent = FortressTree.Node(node.Parent);
            // Counts only same-branch ancestors, and the cap at the node count ends the walk if
            // the parents loop.
            while (parent != null && parent.Branch == node.Branch && depth < FortressTree.Nodes.Length)
            { depth++; parent = FortressTree.Node(parent.Parent); }
            return depth;
        }

        internal static int[] Damaged(FortressState state)
        {
            // Module 0 comes first, then destroyed modules, then the rest; ties go to the lowest
            // health fraction, so 20/100 comes before 60/100, and a zero maximum counts as 0.
            return Enumerable.Range(0, FortressTree.ModuleCount).Where(state.NeedsRepair)
                .OrderBy(index => index == 0 ? 0 : state.Modules[index].Destroyed ? 1 : 2)
                .ThenBy(index => state.Modules[index].Maximum > 0f ? state.Modules[index].Health / state.Modules[index].Maximum : 0f)
                .ToArray();
        }
    }
}
