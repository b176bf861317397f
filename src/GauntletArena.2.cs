/*
 * Runs the combat arena for a gauntlet round inside an Infinite Tower run. Prepare clears the
 * previous arena and records a planned fortress anchor, and the hooked SpawnSafeWard then moves
 * the ward onto that anchor. Ready stops the fog, makes sure a ward exists and sets ArenaReady
 * from it. While a ward exists, the hooked spawn-point generator rings it with player spawns
 * tagged by GauntletSpawnOwner, so that CleanUp removes only this owner's points.
 * GauntletArrivalGate debounces the ready signal before a round starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    internal static class GauntletArena
    {
        /// <summary>
        /// Each call subscribes the handlers again, so this belongs in a one-time setup path.
        /// </summary>
        internal static void Install()
        {
            FortressBattlefield.Install();
            SceneDirector.onPreGeneratePlayerSpawnPointsServer += ChooseSpawnGenerator;
            On.RoR2.InfiniteTowerRun.OnDestroy += DestroyRun;
            On.RoR2.InfiniteTowerRun.SpawnSafeWard += PlaceWard;
        }

        /// <summary>
        /// Passes every call through to the original; only the placement is replaced, with a Direct
        /// rule at the planned anchor, when the run is in gauntlet mode and an anchor exists.
        /// </summary>
        private static void PlaceWard(On.RoR2.InfiniteTowerRun.orig_SpawnSafeWard original,
            InfiniteTowerRun run, InteractableSpawnCard card, DirectorPlacementRule placement)
        {
            var owner = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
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

        /// <summary>
        /// CleanUp runs first so the old ward and tagged spawns are gone before a new anchor is
        /// chosen. The fallback is read before ClearSceneSpawnPoints, which would otherwise leave
        /// no scene point to take it from.
        /// </summary>
        internal static Vector3? Prepare(GauntletController owner)
        {
            CleanUp(owner);
            FortressBattlefield.Ensure(owner);
            var fallbackPoint = SpawnPoint.readOnlyInstancesList.FirstOrDefault(point => (bool)point);
            Vector3? fallback = fallbackPoint ? fallbackPoint.transform.position : (Vector3?)null;
            var anchor = FortressPlacement.Choose(owner, fallback);
            owner.Fortress.PlannedAnchor = anchor;
            ClearSceneSpawnPoints();
            return anchor;
        }

        /// <summary>
        /// A ward is spawned here only when none exists yet and a fallback position was given.
        /// Otherwise the ward field is taken as it stands, which may still be empty.
        /// </summary>
        internal static void Ready(GauntletController owner, Vector3? fallback)
        {
            StopFog(owner.Run);
            var ward = NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run, "safeWardController");
            if (!ward && fallback.HasValue)
            {
                var card = NativeAccess.Get<InteractableSpawnCard>(owner.Run, "initialSafeWardCard");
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
            // Uses Unity's object-to-bool conversion, so a missing or destroyed ward leaves the
            // arena not ready.
            owner.ArenaReady = ward;
            if (!ward)
                GauntletPlugin.Log.LogError(
                    "No combat ward could be placed. Damaging fog remains disabled; restart to choose another arena.");
        }

        private static void ChooseSpawnGenerator(SceneDirector scene, ref Action generationMethod)
        {
            var owner = GauntletController.Current;
            // Off the server, during the bazaar, or without a ward, the scene's own spawn
            // generation is left in place.
            if (!owner || !NetworkServer.active || GauntletRounds.IsBazaar || !owner.ArenaWard) return;
            generationMethod = () => PlacePlayerSpawns(owner);
        }

        private static void ClearSceneSpawnPoints()
        {
            // Iterates over a copy because the live list may change as points are disabled and
            // destroyed. Only the SpawnPoint component is destroyed here, not its GameObject.
            foreach (var old in SpawnPoint.readOnlyInstancesList.ToArray())
                if (old)
                {
                    old.enabled = false;
                    UnityEngine.Object.Destroy(old);
                }
        }

        /// <summary>
        /// Bails out once teardown has started, so a late generator call cannot add spawns to a
        /// dying run.
        /// </summary>
        private static void PlacePlayerSpawns(GauntletController owner)
        {
            if (!owner || owner.ShuttingDown || !owner.ArenaWard) return;
            ClearSceneSpawnPoints();
            var center = owner.ArenaWard.transform.position;
            var ground = new List<Vector3>();
            var graph = SceneInfo.instance
                ? SceneInfo.instance.GetNodeGraph(RoR2.Navigation.MapNodeGroup.GraphType.Ground)
                : null;
            // For example, ArenaRadius 20 gives 8 m and ArenaRadius 40 is capped at 12 m. Below an
            // ArenaRadius of 15 the radius drops under the 6 m inner bound, so the node search
            // probably finds nothing.
            var spawnRadius = Mathf.Min(12f, owner.ArenaRadius * 0.4f);
            // Nodes are kept when they lie 6 m to spawnRadius from the ward, fit a human hull and
            // lack NoCharacterSpawn. A capsule of radius 0.6 from 0.7 m to 2 m above the node must
            // also be clear of world geometry and character bodies.
            if (graph != null)
                foreach (var node in graph.FindNodesInRangeWithFlagConditions(center, 6f, spawnRadius,
                             HullMask.Human, RoR2.Navigation.NodeFlags.None, RoR2.Navigation.NodeFlags.NoCharacterSpawn, false))
                    if (graph.GetNodePosition(node, out var position)
                        && !Physics.CheckCapsule(position + Vector3.up * .7f, position + Vector3.up * 2f,
                            .6f, (int)LayerIndex.world.mask | (int)LayerIndex.CommonMasks.characterBodiesOrDefault))
                        ground.Add(position);
            if (ground.Count == 0)
            {
                // The fallback sits 7 m forward of the ward, dropped onto the floor by a 40 m
                // downward ray from 20 m above. If the ray misses, the unsnapped point is used.
                var fallback = center + Vector3.forward * 7f;
                if (Physics.Raycast(fallback + Vector3.up * 20f, Vector3.down,
                        out var floor, 40f, (int)LayerIndex.world.mask))
                    fallback = floor.point;
                ground.Add(fallback);
            }

            // Keeps the 32 positions nearest the ward by squared distance. Each new point is taken
            // to be the last entry in the list and is tagged with its owner.
            foreach (var position in ground.OrderBy(position => (position - center).sqrMagnitude).Take(32))
            {
                SpawnPoint.AddSpawnPoint(position, Util.QuaternionSafeLookRotation(position - center));
                var added = SpawnPoint.readOnlyInstancesList.LastOrDefault();
                if (added) added.gameObject.AddComponent<GauntletSpawnOwner>().Owner = owner;
            }

            GauntletPlugin.Log.LogInfo(
                $"Arena ready: {ground.Count} nearby ground nodes; {SpawnPoint.readOnlyInstancesList.Count} player spawns within {spawnRadius:0}m of ward. Void fog disabled.");
        }

        /// <summary>
        /// Clearing the run's field after destroying the controller means later reads find no fog
        /// controller. On the server the object is destroyed through NetworkServer so clients drop
        /// it too.
        /// </summary>
        private static void StopFog(InfiniteTowerRun run)
        {
            var fog = NativeAccess.Get<FogDamageController>(run, "fogDamageController");
            if (!fog) return;
            fog.SetActive(false);
            if (NetworkServer.active) NetworkServer.Destroy(fog.gameObject);
            else UnityEngine.Object.Destroy(fog.gameObject);
            NativeAccess.Set(run, "fogDamageController", null);
        }

        /// <summary>
        /// Resets round state and destroys the ward and only those spawn points tagged with this
        /// owner, removing each point's whole GameObject. The scene's own points are left
        /// untouched.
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

            foreach (var point in SpawnPoint.readOnlyInstancesList.ToArray())
            {
                var marker = point ? point.GetComponent<GauntletSpawnOwner>() : null;
                if (marker && marker.Owner == owner)
                {
                    point.enabled = false;
                    UnityEngine.Object.Destroy(point.gameObject);
                }
            }
        }

        private static void DestroyRun(On.RoR2.InfiniteTowerRun.orig_OnDestroy original, InfiniteTowerRun run)
        {
            var owner = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
            if (owner)
            {
                // ShuttingDown is set before cleanup so PlacePlayerSpawns stops early. The
                // original OnDestroy always runs afterwards.
                owner.ShuttingDown = true;
                owner.Fortress.Detach();
                foreach (var battlefield in owner.GetComponents<FortressBattlefield>()) battlefield.Release();
                CleanUp(owner);
                GauntletPlugin.Log.LogInfo(
                    "Gauntlet run teardown: retired arena spawns, ward and fog before restart.");
            }

            original(run);
        }
    }

    internal sealed class GauntletSpawnOwner : MonoBehaviour
    {
        internal GauntletController Owner;
    }

    /// <summary>
    /// Tick returns true once, after ready has held without a break for at least 3 units of now.
    /// For example, ready from 10.0 fires at 13.0. A single not-ready tick restarts the wait, and
    /// after firing it returns false until Reset.
    /// </summary>
    internal sealed class GauntletArrivalGate
    {
        private bool started;
        private double readySince = double.NaN;

        internal void Reset()
        {
            readySince = double.NaN;
            started = false;
        }

        internal bool Tick(double now, bool ready)
        {
            if (started) return false;
            if (!ready)
            {
                readySince = double.NaN;
                return false;
            }

            if (double.IsNaN(readySince)) readySince = now;
            if (now - readySince < 3) return false;
            started = true;
            return true;
        }
    }
}
