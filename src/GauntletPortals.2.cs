/*
 * Spawns and tracks at most one server-side portal to the bazaar scene. Ensure acts only while the
 * controller is awaiting exit inside the castle and not leaving, and it tries at most every three
 * seconds of unscaled time. A successful spawn is stored in a static field, which Owns compares
 * exits against and Clear destroys. Announce broadcasts the message to chat as a token.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet {
    // A host-owned blue portal to the bazaar between rounds.
    internal static class GauntletPortals {
        private static GameObject portal;
        private static float nextAttempt;
        internal static bool Owns(SceneExitController exit) {
            return portal && exit && exit.gameObject == portal;
        }

        internal static void Ensure(GauntletController owner) {
            if (!NetworkServer.active || !owner || owner.ShuttingDown ||
                owner.Flow.Phase != GauntletPhase.AwaitingExit ||
                !owner.Fortress.InCastle || owner.Fortress.Leaving || portal || Time.unscaledTime < nextAttempt) return;
            // The next attempt time is set before trying, so a failed spawn also waits 3 s before
            // the next try.
            nextAttempt=Time.unscaledTime+3f;
            GameObject spawned=null;
            try {
                var prefab=FortressAssets.Load<GameObject>("PortalShop_prefab");
                if (!prefab) throw new InvalidOperationException("Native blue portal is unavailable.");
                // The portal is placed 12 units along +z and 0.25 units above the battlefield
                // origin, turned 180 degrees.
                spawned=UnityEngine.Object.Instantiate(prefab,
                    FortressBattlefield.Origin+new Vector3(0,0.25f,12),
                    Quaternion.Euler(0f,180f,0f));
                var exit=spawned.GetComponent<SceneExitController>();
                if (!exit) { UnityEngine.Object.Destroy(spawned); throw new InvalidOperationException("Blue portal has no scene exit."); }
                // Travel straight to the bazaar without advancing the stage number.
                exit.useRunNextStageScene=false;
                exit.isAlternatePath=false;
                exit.destinationScene=SceneCatalog.FindSceneDef("bazaar");
                exit.doNotIncrementStageNumber=true;
                if (!exit.destinationScene) {
                    UnityEngine.Object.Destroy(spawned);
                    throw new InvalidOperationException("Bazaar scene is unavailable.");
                }
                // The field is set only after the spawn succeeds, so any failure leaves it null
                // and Ensure tries again.
                NetworkServer.Spawn(spawned);
                portal=spawned;
            }
            catch (Exception exception) {
                // The catch removes any partly built portal before logging the error.
                if (spawned) NetworkServer.Destroy(spawned);
                GauntletPlugin.Log.LogWarning("Blue portal will retry: "+exception);
            }
        }

        internal static void Clear() {
            if (portal && NetworkServer.active) NetworkServer.Destroy(portal);
            // Resetting nextAttempt lets the next Ensure try straight away.
            portal=null; nextAttempt=0f;
        }

        internal static void Announce(string message) {
            RoR2.Chat.SendBroadcastChat(new RoR2.Chat.SimpleChatMessage { baseToken=message });
        }
    }
}
