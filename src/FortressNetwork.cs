/*
 * Replaces the client's fortress state with a JSON snapshot only when the whole snapshot passes
 * validation. Every check runs before the single assignment, so any rejection leaves the previous
 * state untouched.
 */
using System.Linq;
using System;
using BepInEx.Logging;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    /// <summary>Generationally checked view state synchronization.</summary>
    internal static class FortressNetwork
    {
        internal static void Apply(FortressController fortress, string json)
        {
            // Empty input and anything over 24000 characters are dropped before parsing.
            if (string.IsNullOrEmpty(json) || json.Length > 24000) return;
            try
            {
                FortressState next = JsonUtility.FromJson<FortressState>(json);
                // An equal revision is accepted but an older one is not; array lengths must match
                // the upgrade and module counts, the shop arrays must pair up with at most 64
                // entries, and the position must be finite.
                if (next == null || next.Revision < fortress.State.Revision || next.Ranks == null || next.Ranks.Length != (int)FortressUpgrade.Count || next.Modules == null || next.Modules.Length != FortressTree.ModuleCount ||
                    next.ShopPlayers == null || next.ShopBought == null ||
                    next.ShopPlayers.Length > 64 || next.ShopPlayers.Length != next.ShopBought.Length ||
                    next.ShopBought.Any(mask => !GauntletShopPlan.ValidMask(mask)) ||
                    float.IsNaN(next.X) || float.IsInfinity(next.X) || float.IsNaN(next.Y) || float.IsInfinity(next.Y) || float.IsNaN(next.Z) || float.IsInfinity(next.Z)) return;
                // Rank i must lie between 0 and node i's MaxRank.
                for (int i = 0; i < next.Ranks.Length; i++) if (next.Ranks[i] < 0 || next.Ranks[i] > FortressTree.Nodes[i].MaxRank) return;
                // An infinite ground offset also fails the 500 bound.
                for (int i = 0; i < next.Modules.Length; i++)
                    if (next.Modules[i] == null || float.IsNaN(next.Modules[i].Health) || float.IsNaN(next.Modules[i].Maximum) ||
                        float.IsInfinity(next.Modules[i].Health) || float.IsInfinity(next.Modules[i].Maximum) || float.IsNaN(next.Modules[i].GroundOffset) ||
                        Mathf.Abs(next.Modules[i].GroundOffset) > 500f || next.Modules[i].Health < 0f || next.Modules[i].Maximum < 0f) return;
                fortress.State = next;
            }
            catch (ArgumentException) { GauntletPlugin.Log.LogWarning("Ignored malformed fortress snapshot."); }
        }
    }
}
