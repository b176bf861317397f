/*
 * Moves the endless wave mode's safe ward and player spawns into a chosen arena and removes its
 * damaging fog. Install hooks the run's ward spawn, its scene spawn generation and its teardown.
 * Prepare has to run before the ward spawns, because it stores the anchor that the ward hook
 * reads; Ready then stops the fog and records whichever ward exists. Spawn generation is
 * redirected to ground nodes around that ward. Each new spawn point is tagged with its owner, so
 * CleanUp and teardown remove only that controller's points.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Navigation;

namespace BazaarGauntlet
{
    internal static class GauntletArena
    {
        internal static void Install()
        {
            FortressBattlefield.Install();
            SceneDirector.onPreGeneratePlayerSpawnPointsServer += ChooseSpawnGenerator;
            On.RoR2.InfiniteTowerRun.OnDestroy += DestroyRun;
            On.RoR2.InfiniteTowerRun.SpawnSafeWard += PlaceWard;
        }

        /// <summary>
        /// The placement is overridden only when the gauntlet is active on this run and Prepare
        /// stored an anchor. Otherwise the native rule passes through unchanged, so other runs keep
        /// their normal ward spot.
        /// </summary>
        private static void PlaceWard(On.RoR2.InfiniteTowerRun.orig_SpawnSafeWard original,
                                      InfiniteTowerRun run, InteractableSpawnCard card,
                                      DirectorPlacementRule placement)
        {
            GauntletController owner = GauntletMode.IsActive(run)
                ? run.GetComponent<GauntletController>() : null;
            if (owner && owner.Fortress.PlannedAnchor.HasValue)
            {
                placement = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Direct,
                    position = owner.Fortress.PlannedAnchor.Value
                };
            }
            original(run, card, placement);
        }

        internal static Vector3? Prepare(GauntletController owner)
        {
            // Any ward, budget, fog or tagged spawns left from an earlier arena are cleared before
            // a new anchor is chosen.
            CleanUp(owner);
            FortressBattlefield.Ensure(owner);
            // The first live scene spawn point seeds the candidate anchor. The predicate uses
            // Unity's bool conversion, which skips destroyed entries still held in the list.
            SpawnPoint firstPoint = SpawnPoint.readOnlyInstancesList.FirstOrDefault(
                point => point);
            Vector3? safeAnchor = firstPoint ? firstPoint.transform.position : (Vector3?)null;
            // FortressPlacement.Choose may keep or replace the candidate. A null result leaves
            // PlaceWard with nothing to override.
            safeAnchor = FortressPlacement.Choose(owner, safeAnchor);
            owner.Fortress.PlannedAnchor = safeAnchor;
            // The scene's own spawn points are removed only after the candidate has been read from
            // them.
            ClearSceneSpawnPoints();
            return safeAnchor;
        }

        // Restore the native fallback only when no safe placement was accepted.
        internal static void Ready(GauntletController owner, Vector3? fallback)
        {
            StopFog(owner.Run);
            InfiniteTowerSafeWardController ward =
                NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run, "safeWardController");
            // A ward is spawned here only when none exists and a fallback position was given,
            // using the run's initial ward card at that exact spot.
            if (!ward && fallback.HasValue)
            {
                InteractableSpawnCard card =
                    NativeAccess.Get<InteractableSpawnCard>(owner.Run, "initialSafeWardCard");
                if (card)
                {
                    NativeAccess.Call(owner.Run, "SpawnSafeWard", card,
                        new DirectorPlacementRule
                        {
                            placementMode = DirectorPlacementRule.PlacementMode.Direct,
                            position = fallback.Value
                        });
                }
                ward = NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run, "safeWardController");
            }
            owner.ArenaWard = ward;
            // Unity's bool conversion makes ArenaReady false when no ward exists. The null
            // ArenaWard also stops ChooseSpawnGenerator from taking over spawn generation.
            owner.ArenaReady = ward;
            if (!ward)
                GauntletPlugin.Log.LogError("No combat ward could be placed. Damaging fog remains disabled; restart to choose another arena.");
        }

        private static void ChooseSpawnGenerator(SceneDirector scene, ref Action generationMethod)
        {
            GauntletController owner = GauntletController.Current;
            // The native generator stays in place on clients, in the bazaar, and whenever no arena
            // ward is set.
            if (!owner || !NetworkServer.active || GauntletRounds.IsBazaar || !owner.ArenaWard)
                return;
            generationMethod = () => PlacePlayerSpawns(owner);
        }

        private static void ClearSceneSpawnPoints()
        {
            // ToArray takes a snapshot because removing points changes the live list. Each point
            // is disabled first so it is out of use at once, since Destroy only takes effect at
            // the end of the frame.
            foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList.ToArray())
                if (point)
                {
                    point.enabled = false;
                    UnityEngine.Object.Destroy(point);
                }
        }

        private static void PlacePlayerSpawns(GauntletController owner)
        {
            if (!owner || owner.ShuttingDown || !owner.ArenaWard) return;
            ClearSceneSpawnPoints();
            Vector3 center = owner.ArenaWard.transform.position;
            List<Vector3> usable = new List<Vector3>();
            NodeGraph graph = SceneInfo.instance
                ? SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground) : null;
            const float minimumDistance = 6f;
            // The search ring runs from 6 m out to the smaller of 12 m and 40% of the arena
            // radius. For a 20 m radius that is 6 to 8 m; at a 15 m radius or less the outer bound
            // is 6 m or lower, so no node qualifies and the fallback below is used.
            float range = Mathf.Min(12f, owner.ArenaRadius * 0.4f);
            if (graph != null)
                foreach (var index in graph.FindNodesInRangeWithFlagConditions(
                    center, minimumDistance, range, HullMask.Human,
                    NodeFlags.None, NodeFlags.NoCharacterSpawn, false))
                    if (graph.GetNodePosition(index, out Vector3 position))
                    {
                        // The capsule spans 0.7 m to 2 m above the node with a 0.6 m radius. A
                        // node is kept only if that standing space is free of world geometry and
                        // bodies.
                        Vector3 capsuleBottom = position + Vector3.up * 0.7f;
                        Vector3 capsuleTop = position + Vector3.up * 2f;
                        if (!Physics.CheckCapsule(capsuleBottom, capsuleTop, 0.6f,
                                LayerIndex.world.mask | LayerIndex.CommonMasks.characterBodiesOrDefault))
                            usable.Add(position);
                    }
            if (usable.Count == 0)
            {
                // The fallback is a point 7 m along world forward from the ward, dropped onto the
                // ground by a 40 m downward ray cast from 20 m up. If the ray hits nothing, the
                // unsnapped point is used.
                Vector3 fallback = center + Vector3.forward * 7f;
                if (Physics.Raycast(fallback + Vector3.up * 20f, Vector3.down,
                        out RaycastHit hit, 40f, LayerIndex.world.mask))
                    fallback = hit.point;
                usable.Add(fallback);
            }
            // The nearest nodes come first, and at most 32 spawn points are created. Each one
            // faces away from the ward.
            foreach (Vector3 position in usable.OrderBy(position => (position - center).sqrMagnitude).Take(32))
            {
                SpawnPoint.AddSpawnPoint(position, Util.QuaternionSafeLookRotation(position - center));
                // This reads the newly added point on the assumption that AddSpawnPoint appends it
                // to the end of the instance list.
                SpawnPoint spawn = SpawnPoint.readOnlyInstancesList.LastOrDefault();
                if (spawn)
                    spawn.gameObject.AddComponent<GauntletSpawnOwner>().Owner = owner;
            }
            // usable.Count counts every free node found, so it can be larger than the 32 points
            // actually placed.
            GauntletPlugin.Log.LogInfo($"Arena ready: {usable.Count} nearby ground nodes; {SpawnPoint.readOnlyInstancesList.Count} player spawns within {range:0}m of ward. Void fog disabled.");
        }

        private static void StopFog(InfiniteTowerRun run)
        {
            FogDamageController fog = NativeAccess.Get<FogDamageController>(run, "fogDamageController");
            if (!fog) return;
            fog.SetActive(false);
            // On the server the fog object is destroyed through networking so clients lose it too;
            // elsewhere it is only destroyed locally.
            if (NetworkServer.active) NetworkServer.Destroy(fog.gameObject);
            else UnityEngine.Object.Destroy(fog.gameObject);
            // The run's field is cleared so that later calls find no fog and return early.
            NativeAccess.Set(run, "fogDamageController", null);
        }

        /// <summary>
        /// Returns the owner to its state before an arena was set up. Every step checks that its
        /// object exists, so a second call only resets the fields again.
        /// </summary>
        internal static void CleanUp(GauntletController owner)
        {
            owner.ArenaReady = false;
            owner.Encounter.Reset();
            owner.RetryWaveAt = -1f;
            if (owner.ActiveBudget) owner.ActiveBudget.Retire();
            owner.ActiveBudget = null;
            if (owner.Run) StopFog(owner.Run);
            if (owner.ArenaWard)
            {
                if (NetworkServer.active) NetworkServer.Destroy(owner.ArenaWard.gameObject);
                else UnityEngine.Object.Destroy(owner.ArenaWard.gameObject);
                owner.ArenaWard = null;
            }
            // Only spawn points tagged for this owner are removed, and the whole object goes with
            // each one, so other points are left alone.
            foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList.ToArray())
            {
                GauntletSpawnOwner marker = point ? point.GetComponent<GauntletSpawnOwner>() : null;
                if (marker && marker.Owner == owner)
                {
                    point.enabled = false;
                    UnityEngine.Object.Destroy(point.gameObject);
                }
            }
        }

        private static void DestroyRun(On.RoR2.InfiniteTowerRun.orig_OnDestroy original,
                                       InfiniteTowerRun run)
        {
            GauntletController owner = GauntletMode.IsActive(run)
                ? run.GetComponent<GauntletController>() : null;
            if (owner)
            {
                // ShuttingDown is set first so that PlacePlayerSpawns and the hazard code stop
                // acting on the run while it is being dismantled.
                owner.ShuttingDown = true;
                owner.Fortress.Detach();
                foreach (FortressBattlefield battlefield in owner.GetComponents<FortressBattlefield>())
                    battlefield.Release();
                CleanUp(owner);
                GauntletPlugin.Log.LogInfo("Gauntlet run teardown: retired arena spawns, ward and fog before restart.");
            }
            // The native teardown runs only after the gauntlet's own objects have been released.
            original(run);
        }
    }

    /// <summary>
    /// Marks a spawn point as created for one controller, so that CleanUp can tell it apart from
    /// other spawn points.
    /// </summary>
    internal sealed class GauntletSpawnOwner : MonoBehaviour
    {
        internal GauntletController Owner;
    }

    /// <summary>
    /// Returns true exactly once, after ready has held on consecutive ticks for 3 units of now. Any
    /// tick where ready is false restarts the wait. For example, with ready from 10.0, ticks at 11
    /// and 12.9 return false, 13.0 returns true, and every later tick returns false until Reset.
    /// </summary>
    internal sealed class GauntletArrivalGate
    {
        private double readySince = double.NaN;
        private bool started;
        internal void Reset() { readySince = double.NaN; started = false; }
        internal bool Tick(double now, bool ready)
        {
            if (started) return false;
            if (!ready) { readySince = double.NaN; return false; }
            if (double.IsNaN(readySince)) readySince = now;
            if (now - readySince < 3d) return false;
            started = true;
            return true;
        }
    }
}
