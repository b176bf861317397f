/*
 * Keeps at most one blue portal in the arena, facing the bazaar and set not to advance the stage
 * number. It is tracked in static state so exit hooks can tell it apart from other exits. Ensure
 * is called repeatedly, attempts at most once every 3 s of unscaled time and retries after any
 * failure, while Clear removes the portal and resets the throttle.
 */
using System;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal static class GauntletPortals
{
    /// <summary>
    /// Holds a value only after a successful network spawn, so a non-null value means the live
    /// portal.
    /// </summary>
    private static GameObject portal;
    private static float nextAttempt;

    internal static bool Owns(SceneExitController exit) => portal && exit && exit.gameObject == portal;

    internal static void Ensure(GauntletController owner)
    {
        if (!NetworkServer.active || !owner || owner.ShuttingDown || owner.Flow.Phase != GauntletPhase.AwaitingExit ||
            !owner.Fortress.InCastle || owner.Fortress.Leaving || portal || Time.unscaledTime < nextAttempt) return;
        // The throttle is set before the attempt so a failure waits 3 s before the next try.
        nextAttempt = Time.unscaledTime + 3f;
        GameObject instance = null;
        try
        {
            GameObject prefab = FortressAssets.Load<GameObject>("PortalShop_prefab");
            if (!prefab) throw new InvalidOperationException("Native blue portal is unavailable.");
            // Placed 12 units in front of the battlefield origin and turned 180° about the
            // vertical axis.
            instance = UnityEngine.Object.Instantiate(prefab, FortressBattlefield.Origin + new Vector3(0f, .25f, 12f),
                Quaternion.Euler(0f, 180f, 0f));
            SceneExitController exit = instance.GetComponent<SceneExitController>();
            if (!exit)
            {
                UnityEngine.Object.Destroy(instance);
                throw new InvalidOperationException("Blue portal has no scene exit.");
            }

            // The exit goes to a fixed scene instead of the run's next stage, so the stage count
            // does not change.
            exit.useRunNextStageScene = false;
            exit.isAlternatePath = false;
            exit.destinationScene = SceneCatalog.FindSceneDef("bazaar");
            exit.doNotIncrementStageNumber = true;
            if (!exit.destinationScene)
            {
                UnityEngine.Object.Destroy(instance);
                throw new InvalidOperationException("Bazaar scene is unavailable.");
            }

            NetworkServer.Spawn(instance);
            portal = instance;
        }
        catch (Exception e)
        {
            if (instance) NetworkServer.Destroy(instance);
            GauntletPlugin.Log.LogWarning("Blue portal will retry: " + e);
        }
    }

    internal static void Clear()
    {
        if (portal && NetworkServer.active) NetworkServer.Destroy(portal);
        portal = null;
        // Resetting the throttle lets the next Ensure try at once.
        nextAttempt = 0f;
    }

    internal static void Announce(string message)
    {
        // The message is sent as a token, so raw text is shown as given unless it matches a
        // language token.
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = message });
    }
}
