/*
 * Picks the fortress anchor: the existing center once placed, the fallback outside the castle
 * scene, and otherwise the battlefield origin after making sure the battlefield exists.
 */
using RoR2;
using UnityEngine.Networking;
using UnityEngine;

namespace BazaarGauntlet
{
    /// <summary>Authored location selection on the castle stage.</summary>
    internal static class FortressPlacement
    {
        internal const string SceneName = "golemplains";
        internal static Vector3? Choose(GauntletController owner, Vector3? fallback)
        {
            if (owner.Fortress.State.Placed) return owner.Fortress.Center;
            if (!SceneInfo.instance || !SceneInfo.instance.sceneDef || SceneInfo.instance.sceneDef.cachedName != SceneName) return fallback;
            FortressBattlefield.Ensure(owner);
            return FortressBattlefield.Origin;
        }
    }
}
