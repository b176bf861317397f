/*
 * Builds a stone arena at a fixed point of the golemplains scene while a GauntletController is
 * current, and takes it down when that scene's SceneInfo disables or the component is destroyed.
 * Scene hooks call Ensure, which reuses or adds one unreleased FortressBattlefield on the
 * controller and runs Build once. Build snapshots native renderers and colliders, creates the
 * root, hides native scenery, adds geometry and a return boundary, and checks that the floor is
 * clear. On the server it then replaces the ground and air node graphs. Afterwards LateUpdate
 * keeps skins, materials and hidden scenery in step each frame, FixedUpdate pulls managed monsters
 * back once per second, and Release restores everything from the saved original states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BazaarGauntlet
{
    /// <summary>
    /// Stone colosseum arena built in Titanic Plains while a gauntlet owns the game.
    /// Native scenery inside the arena volume is disabled locally, the server swaps in
    /// the arena's ground and air navigation graphs, and managed monsters that stray
    /// from the fighting floor are teleported back.  Everything is restored on release.
    /// </summary>
    internal sealed class FortressBattlefield : MonoBehaviour
    {
        // Arena center in Titanic Plains.
        internal static readonly Vector3 Origin = new(87.54f, -115f, -213.626f);

        /// <summary>
        /// Each hidden native object is stored with the enabled state it had when first hidden, so
        /// Release can put it back exactly; the ID sets below keep each object to a single entry.
        /// </summary>
        private readonly List<(Renderer renderer, bool enabled)> hiddenRenderers = new();
        private readonly List<(Collider collider, bool enabled)> hiddenColliders = new();
        private readonly List<(MapZone zone, bool enabled)> hiddenZones = new();
        private readonly HashSet<int> zoneIDs = new();
        private readonly HashSet<int> rendererIDs = new();
        private readonly HashSet<int> colliderIDs = new();
        /// <summary>
        /// Instance IDs of every native renderer and collider present when Build started; only
        /// these may ever be hidden, so objects spawned later and the arena's own parts are left
        /// alone.
        /// </summary>
        private readonly HashSet<int> nativeRendererIDs = new();
        private readonly HashSet<int> nativeColliderIDs = new();
        /// <summary>
        /// Original node and link arrays of each replaced graph, written back by Release.
        /// </summary>
        private readonly List<(NodeGraph graph, NodeGraph.Node[] nodes, NodeGraph.Link[] links)> graphs = new();
        /// <summary>
        /// Every arena renderer with the surface name whose material it takes; the first baseParts
        /// entries are the base architecture, the rest are cosmetics.
        /// </summary>
        private readonly List<(MeshRenderer renderer, string surface)> surfaces = new();
        private readonly Dictionary<string, Material> arenaMaterials = new();
        private readonly List<Texture2D> ownedTextures = new();
        /// <summary>
        /// Monster body mapped to the fixedTime at which it was first seen off the fighting floor.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> stranded = new();
        private readonly List<GameObject> cosmetics = new();
        private string appliedSkin = "";
        private GameObject root;
        private FortressArchitectureData.Surface[] arenaSurfaces;
        /// <summary>
        /// Handle of the scene the arena was built in; SceneLeaving matches against it.
        /// </summary>
        private int sceneHandle;
        private float nextRescue;
        private FortressArchitectureData.Surface[] baseSurfaces;
        private int baseParts;
        private string[] appliedDecor;
        private bool built, materialsReady, released;
        private float rescanUntil, nextRescan, nextMaterialTry;

        internal static void Install()
        {
            // OnEnable builds the arena for golemplains, and OnDisable tears down any arena
            // belonging to the scene that is going away.
            On.RoR2.SceneInfo.OnEnable += SceneReady;
            On.RoR2.SceneInfo.OnDisable += SceneLeaving;
        }

        private static void SceneLeaving(On.RoR2.SceneInfo.orig_OnDisable original, SceneInfo info)
        {
            var owner = GauntletController.Current;
            if (owner)
                foreach (var field in owner.GetComponents<FortressBattlefield>())
                    if (field.sceneHandle == info.gameObject.scene.handle)
                    {
                        // Release runs before the original OnDisable, so graphs and scenery are
                        // restored while the scene's objects still exist.
                        field.Release();
                        Destroy(field);
                    }
            original(info);
        }

        private static void SceneReady(On.RoR2.SceneInfo.orig_OnEnable original, SceneInfo info)
        {
            // The original runs first so SceneInfo.instance is set before Ensure reads it.
            original(info);
            var owner = GauntletController.Current;
            if (owner && info.sceneDef && info.sceneDef.cachedName == FortressPlacement.SceneName)
                Ensure(owner);
        }

        internal static FortressBattlefield Ensure(GauntletController owner)
        {
            if (!owner || owner.ShuttingDown || !SceneInfo.instance || !SceneInfo.instance.sceneDef
                || SceneInfo.instance.sceneDef.cachedName != FortressPlacement.SceneName) return null;
            // Reuses the first unreleased component, so repeated calls share one arena; a released
            // component is never revived, and a new one is added instead.
            var field = owner.GetComponents<FortressBattlefield>()
                             .FirstOrDefault(candidate => !candidate.released)
                        ?? owner.gameObject.AddComponent<FortressBattlefield>();
            // built is set only after Build returns, so a partly built arena never counts as
            // built.
            if (field.built) return field;
            try
            {
                field.Build();
                field.built = true;
                return field;
            }
            catch (Exception exception)
            {
                // A failed build is rolled back in full, and the exception is rethrown to the
                // caller.
                field.Release();
                Destroy(field);
                GauntletPlugin.Log.LogError("Battlefield construction failed; no incomplete arena is accepted. " + exception);
                throw;
            }
        }

        /// <summary>
        /// A component counts as native scenery only if it sits in the SceneInfo scene, is not
        /// under the arena root, and has no NetworkIdentity or CharacterBody above it. This keeps
        /// players, monsters and networked objects untouched. Requires SceneInfo.instance to be
        /// non-null.
        /// </summary>
        private bool NativeScene(Component component) =>
            component && component.gameObject.scene == SceneInfo.instance.gameObject.scene
            && (!root || !component.transform.IsChildOf(root.transform))
            && !component.GetComponentInParent<NetworkIdentity>()
            && !component.GetComponentInParent<CharacterBody>();

        private void ClearNativeScenery()
        {
            // The box reaches from 4 m below Origin to 200 m above it and 255 m out in x and z
            // (center 98 m up, half height 102 m); only solid colliders touching it are hidden.
            var volume = new Bounds(Origin + Vector3.up * 98f, new Vector3(510f, 204f, 510f));
            // Brings collider bounds up to date with moved transforms before they are tested.
            Physics.SyncTransforms();
            // Every native MapZone is disabled along with its colliders, whatever its position, so
            // the arena's own boundary zone is the only one left active.
            foreach (var zone in FindObjectsOfType<MapZone>(true))
                if (NativeScene(zone))
                {
                    foreach (var collider in zone.GetComponents<Collider>()) Hide(collider);
                    // Only the first state is recorded. On a later rescan the zone is already
                    // disabled, and a second entry holding false would win on restore.
                    if (zoneIDs.Add(zone.GetInstanceID()))
                        hiddenZones.Add((zone, zone.enabled));
                    zone.enabled = false;
                }
            foreach (var collider in FindObjectsOfType<Collider>(true))
                if (NativeScene(collider) && collider.enabled && collider.gameObject.activeInHierarchy
                    && !collider.isTrigger && volume.Intersects(collider.bounds)) Hide(collider);
            // Renderers are not tested against the volume: every native renderer on the world
            // layer or under a root named HOLDER: or FOLIAGE: is hidden.
            foreach (var renderer in FindObjectsOfType<Renderer>(true))
                if (NativeScene(renderer) && nativeRendererIDs.Contains(renderer.GetInstanceID())
                    && renderer.enabled && renderer.gameObject.activeInHierarchy
                    && (renderer.gameObject.layer == LayerIndex.world.intVal
                        || renderer.transform.root.name.StartsWith("HOLDER:", StringComparison.Ordinal)
                        || renderer.transform.root.name.StartsWith("FOLIAGE:", StringComparison.Ordinal)))
                {
                    if (rendererIDs.Add(renderer.GetInstanceID()))
                        hiddenRenderers.Add((renderer, renderer.enabled));
                    renderer.enabled = false;
                }
        }

        private void Hide(Collider collider)
        {
            // Only colliders from the Build snapshot that are still enabled are touched, so
            // already disabled ones get no entry.
            if (!collider || !collider.enabled || !nativeColliderIDs.Contains(collider.GetInstanceID())) return;
            if (colliderIDs.Add(collider.GetInstanceID()))
                hiddenColliders.Add((collider, collider.enabled));
            collider.enabled = false;
        }

        private void Build()
        {
            // The snapshot is taken before the root exists, so no arena part can ever be treated
            // as native.
            foreach (var collider in FindObjectsOfType<Collider>(true))
                if (NativeScene(collider)) nativeColliderIDs.Add(collider.GetInstanceID());
            foreach (var renderer in FindObjectsOfType<Renderer>(true))
                if (NativeScene(renderer)) nativeRendererIDs.Add(renderer.GetInstanceID());

            sceneHandle = SceneInfo.instance.gameObject.scene.handle;
            root = new GameObject("ArenaGauntlet Hellenic arena");
            root.transform.position = Origin;
            // The root is placed in the level's scene so it belongs to, and unloads with, the
            // level being played.
            SceneManager.MoveGameObjectToScene(root, SceneInfo.instance.gameObject.scene);
            ClearNativeScenery();

            BuildGeometry();
            BuildBoundary();
            Physics.SyncTransforms();
            var mask = LayerIndex.world.mask | LayerIndex.CommonMasks.allCharacterCollisions;
            // Tests a box from 1 m to 81 m above Origin and 175 m out in x and z against world and
            // character layers. Any collider found that is not under the root, networked or part
            // of a body means hiding missed something, so the build throws and Ensure rolls it
            // back.
            var blocked = Physics.OverlapBox(Origin + Vector3.up * 41f, new Vector3(175f, 40f, 175f), Quaternion.identity, mask, QueryTriggerInteraction.Ignore)
                .Where(collider => collider && !collider.transform.IsChildOf(root.transform)
                    && !collider.GetComponentInParent<NetworkIdentity>()
                    && !collider.GetComponentInParent<CharacterBody>()).ToArray();
            if (blocked.Length != 0)
                throw new InvalidOperationException("Native scenery still blocks the battlefield: " +
                    string.Join(", ", blocked.Select(collider => collider.name).Distinct()));
            // Navigation graphs are swapped only on the server; clients never touch theirs.
            if (NetworkServer.active)
            {
                ReplaceGraph(SceneInfo.instance.groundNodes, FortressBattlefieldGrid.Ground());
                ReplaceGraph(SceneInfo.instance.airNodes, FortressBattlefieldGrid.Air());
            }
            // For the next 8 s LateUpdate rescans once per second, catching native objects that
            // become enabled after the build.
            rescanUntil = Time.unscaledTime + 8f;
            nextRescan = 0f;
            GauntletPlugin.Log.LogInfo($"Hellenic stone arena: 358m diameter fighting floor on Titanic Plains, origin {Origin}; " +
                "native obstacles cleared locally. Ground and aerial approaches use the same flat surface.");
        }

        private void BuildGeometry()
        {
            // A flat box collider backs the whole floor.  Every architecture part also gets
            // a mesh collider, except the courtyard and merchant shutters, which stay visual-only.
            var lifetime = root.AddComponent<FortressMeshLifetime>();
            // The top face sits level with Origin: the box is centered 6 m down with a 12 m height
            // and spans 250 m each way in x and z.
            var collisionFloor = new GameObject("Continuous arena collision", typeof(BoxCollider))
            {
                layer = LayerIndex.world.intVal
            };
            collisionFloor.transform.SetParent(root.transform, false);
            collisionFloor.transform.localPosition = Vector3.down * 6f;
            collisionFloor.GetComponent<BoxCollider>().size = new Vector3(500f, 12f, 500f);
            // A missing resource throws, which makes Ensure abort the build.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BazaarGauntlet.assets.colosseum.meshbin"))
            {
                var art = FortressArchitectureData.Read(stream ?? throw new InvalidOperationException("Colosseum art is missing."));
                // baseSurfaces keeps the base list so ApplyCosmetics can drop cosmetic surfaces
                // again.
                arenaSurfaces = baseSurfaces = art.Surfaces;
                foreach (var part in art.Parts)
                {
                    // Every part is rendered, but Render keeps it hidden until materials exist;
                    // the skip below only affects collision.
                    var mesh = BuildMesh(part, lifetime);
                    Render(mesh, art.Surfaces[part.Surface].Name);
                    if (part.Name.StartsWith("Courtyard", StringComparison.Ordinal)
                        || part.Name.StartsWith("MerchantShutters", StringComparison.Ordinal))
                        continue;
                    // The collider shares the render mesh, so collision matches the visible shape
                    // exactly.
                    var solid = new GameObject("Colosseum solid architecture", typeof(MeshCollider))
                    {
                        layer = LayerIndex.world.intVal
                    };
                    solid.transform.SetParent(root.transform, false);
                    solid.GetComponent<MeshCollider>().sharedMesh = mesh;
                }
            }
            // Marks where base renderers end in surfaces; ApplyCosmetics trims back to this count.
            baseParts = surfaces.Count;
            GauntletShopVisuals.Build(root);
        }

        private void ApplyCosmetics()
        {
            // Previous cosmetic objects and their meshes are destroyed before the new set is
            // built, so switching skins never stacks two sets.
            foreach (var extra in cosmetics)
                if (extra)
                {
                    Destroy(extra.GetComponent<MeshFilter>().sharedMesh);
                    Destroy(extra);
                }
            cosmetics.Clear();
            // For example, with 40 base renderers and 12 cosmetic ones, entries 40 to 51 are
            // removed.
            surfaces.RemoveRange(baseParts, surfaces.Count - baseParts);
            arenaSurfaces = baseSurfaces;
            var lifetime = root.GetComponent<FortressMeshLifetime>();
            // The floor skin is added only when GauntletCosmetics knows the skin, and all of its
            // parts are shown.
            if (GauntletCosmetics.Skin(appliedSkin) != null)
                AddArt(ReadCosmetic("arena_" + appliedSkin + "_floor"), _ => true);
            // Decor parts are matched by prefix with a trailing dash, so id 3 shows a part named
            // Decor3-A but not Decor31-A.
            if (appliedDecor.Length != 0)
                AddArt(ReadCosmetic("arena_decor"), name => appliedDecor.Any(id => name.StartsWith("Decor" + id + "-", StringComparison.Ordinal)));
            // All renderers are hidden and materials dropped because the surface set changed. A
            // nextMaterialTry of zero lets LateUpdate rebuild materials in the same frame.
            foreach (var entry in surfaces)
                entry.renderer.enabled = false;
            ReleaseMaterials();
            nextMaterialTry = 0f;

            void AddArt(FortressArchitectureData art, Func<string, bool> shown)
            {
                // A missing or unreadable cosmetic adds nothing. Surfaces whose names already
                // exist are skipped because ConfigureMaterials keys materials by name, and
                // Dictionary.Add would throw on a repeat.
                if (art == null) return;
                // Only new surfaces are added; materials are created later for the whole set.
                arenaSurfaces = arenaSurfaces.Concat(art.Surfaces.Where(added =>
                    arenaSurfaces.All(known => known.Name != added.Name))).ToArray();
                // Cosmetic objects are tracked in cosmetics, for destruction on the next switch,
                // and in surfaces through Render, for material assignment.
                foreach (var part in art.Parts.Where(part => shown(part.Name)))
                    cosmetics.Add(Render(BuildMesh(part, lifetime), art.Surfaces[part.Surface].Name));
            }
        }

        private static FortressArchitectureData ReadCosmetic(string name)
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BazaarGauntlet.assets." + name + ".meshbin");
            // A resource that is absent is skipped quietly; a read failure is logged and also
            // yields null, so a broken skin never stops the arena.
            if (stream == null) return null;
            try { return FortressArchitectureData.Read(stream); }
            catch (Exception exception)
            {
                GauntletPlugin.Log.LogError("Arena cosmetic unavailable (" + name + "): " + exception.Message);
                return null;
            }
        }

        private static Mesh BuildMesh(FortressArchitectureData.Part part, FortressMeshLifetime lifetime)
        {
            // Vertices are packed as 8 floats each: position xyz, normal xyz, then uv. For
            // example, 24 floats give 3 vertices, and any remainder below 8 is dropped by the
            // integer division.
            var count = part.Vertices.Length / 8;
            var vertices = new Vector3[count];
            var normals = new Vector3[count];
            var uv = new Vector2[count];
            for (var index = 0; index < count; index++)
            {
                var offset = index * 8;
                vertices[index] = new Vector3(part.Vertices[offset], part.Vertices[offset + 1], part.Vertices[offset + 2]);
                normals[index] = new Vector3(part.Vertices[offset + 3], part.Vertices[offset + 4], part.Vertices[offset + 5]);
                uv[index] = new Vector2(part.Vertices[offset + 6], part.Vertices[offset + 7]);
            }
            // 32-bit indices allow parts with more than 65535 vertices.
            var mesh = new Mesh
            {
                name = part.Name,
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = vertices,
                normals = normals,
                uv = uv,
                triangles = part.Indices
            };
            // Every vertex gets opaque white color. Bounds and tangents are derived from the data
            // just set, and the mesh is registered with the root's FortressMeshLifetime.
            mesh.colors32 = Enumerable.Repeat(new Color32(255, 255, 255, 255), count).ToArray();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            lifetime.Meshes.Add(mesh);
            return mesh;
        }

        private GameObject Render(Mesh mesh, string surface)
        {
            var gameObject = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
            gameObject.transform.SetParent(root.transform, false);
            gameObject.layer = LayerIndex.world.intVal;
            gameObject.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.GetComponent<MeshRenderer>();
            renderer.enabled = false; // Hidden until materials are live.
            surfaces.Add((renderer, surface));
            return gameObject;
        }

        private void BuildBoundary()
        {
            // It sits on the triggerZone layer as a trigger, so it detects bodies without blocking
            // them.
            var zone = new GameObject("Battlefield return boundary", typeof(BoxCollider))
            { layer = LayerIndex.triggerZone.intVal };
            zone.transform.SetParent(root.transform, false);
            var box = zone.GetComponent<BoxCollider>();
            box.isTrigger = true;
            // Covers the whole arena including walls and sky; leaving it sends bodies
            // back to the arena instead of elsewhere in Titanic Plains.
            box.center = new Vector3(0f, 190f, 0f);
            // Spans from 20 m below Origin to 400 m above and 260 m out in x and z, a little wider
            // than the 255 m scenery volume.
            box.size = new Vector3(520f, 420f, 520f);
            // Bodies leaving the box are placed exactly at this point, 6 m out in x and z and 3 m
            // above Origin, with its rotation.
            var exit = new GameObject("Safe castle return").transform;
            exit.SetParent(root.transform, false);
            exit.localPosition = new Vector3(6f, 3f, 6f);
            var mapZone = zone.AddComponent<MapZone>();
            mapZone.zoneType = MapZone.ZoneType.KickOutPlayers;
            mapZone.triggerType = MapZone.TriggerType.TriggerExit;
            mapZone.explicitDestination = exit;
            mapZone.useExactExplicitPositionAndRotation = true;
        }

        private void ReplaceGraph(NodeGraph graph, FortressBattlefieldGrid layout)
        {
            // A missing graph throws, which aborts the whole build through Ensure.
            if (!graph) throw new InvalidOperationException("Native battlefield navigation graph missing.");
            // The original arrays are saved before anything is overwritten, so Release can restore
            // them.
            graphs.Add((graph, NativeAccess.Get<NodeGraph.Node[]>(graph, "nodes"), NativeAccess.Get<NodeGraph.Link[]>(graph, "links")));
            var nodes = new NodeGraph.Node[layout.Count];
            var links = new List<NodeGraph.Link>();
            for (var index = 0; index < nodes.Length; index++)
            {
                var position = layout.Position(index);
                // Each node's outgoing links are appended as one contiguous run starting at
                // firstLink, which linkListIndex then points at.
                var firstLink = links.Count;
                // Line of sight is marked only for the node itself and its direct neighbors.
                var mask = new SerializableBitArray(nodes.Length);
                mask[index] = true;
                foreach (var neighbor in layout.Neighbors(index))
                {
                    var other = layout.Position(neighbor);
                    var dx = other.Item1 - position.Item1;
                    var dy = other.Item2 - position.Item2;
                    var dz = other.Item3 - position.Item3;
                    // Each link runs from this node to the neighbor; the reverse link exists only
                    // if the layout lists this node among the neighbor's neighbors. distanceScore
                    // is straight-line length, so a neighbor 3 m off in x and 4 m in z scores 5.
                    links.Add(new NodeGraph.Link
                    {
                        nodeIndexA = new NodeGraph.NodeIndex(index),
                        nodeIndexB = new NodeGraph.NodeIndex(neighbor),
                        hullMask = (int)(HullMask.Human | HullMask.Golem | HullMask.BeetleQueen),
                        distanceScore = Mathf.Sqrt(dx * dx + dy * dy + dz * dz),
                        maxSlope = 0f
                    });
                    mask[neighbor] = true;
                }
                // Layout positions are relative to Origin, and edge nodes are flagged
                // NoCharacterSpawn.
                nodes[index] = new NodeGraph.Node
                {
                    position = Origin + new Vector3(position.Item1, position.Item2, position.Item3),
                    flags = layout.Edge(index) ? NodeFlags.NoCharacterSpawn : NodeFlags.None,
                    lineOfSightMask = mask,
                    linkListIndex = new NodeGraph.LinkListIndex
                    {
                        index = firstLink,
                        size = (uint)(links.Count - firstLink)
                    }
                };
            }
            // Awake is called again after the arrays are replaced, so the graph re-runs its setup
            // on the new nodes and links.
            NativeAccess.Set(graph, "nodes", nodes);
            NativeAccess.Set(graph, "links", links.ToArray());
            NativeAccess.Call(graph, "Awake");
        }

        private void ConfigureMaterials()
        {
            // Materials are created only when the set is empty. ApplyCosmetics and failures empty
            // it, so the next call rebuilds every surface with the current skin colors.
            if (arenaMaterials.Count == 0)
            {
                var skin = GauntletCosmetics.Skin(appliedSkin);
                try
                {
                    // Either every surface gets its material or none is kept.
                    foreach (var surface in arenaSurfaces)
                        arenaMaterials.Add(surface.Name,
                            ArenaMaterials.Create(surface, ownedTextures, skin));
                }
                catch
                {
                    // On any failure, all materials and textures made so far are destroyed before
                    // rethrowing, which leaves arenaMaterials empty for the retry.
                    ReleaseMaterials();
                    throw;
                }
            }
            // Renderers are enabled only here, after a material has been assigned.
            foreach (var entry in surfaces)
            {
                entry.renderer.sharedMaterial = arenaMaterials[entry.surface];
                entry.renderer.enabled = true;
            }
            materialsReady = true;
        }

        private void ReleaseMaterials()
        {
            // Destroys the materials and the textures collected in ownedTextures. Setting
            // materialsReady to false makes LateUpdate build them again.
            foreach (var material in arenaMaterials.Values)
                if (material) Destroy(material);
            arenaMaterials.Clear();
            foreach (var texture in ownedTextures)
                if (texture) Destroy(texture);
            ownedTextures.Clear();
            materialsReady = false;
        }

        private void LateUpdate()
        {
            // Runs only between a successful build and Release, and only while a SceneInfo exists.
            if (!built || released || !SceneInfo.instance) return;
            var owner = GetComponent<GauntletController>();
            // A change of skin or decor on the controller's Meta rebuilds cosmetics and clears
            // materials, which the block below recreates.
            if (owner && owner.Meta && (owner.Meta.Skin != appliedSkin || owner.Meta.Decor != appliedDecor))
            {
                appliedSkin = owner.Meta.Skin;
                appliedDecor = owner.Meta.Decor;
                ApplyCosmetics();
            }
            // Failed material creation is retried every three seconds.
            if (!materialsReady && Time.unscaledTime >= nextMaterialTry)
            {
                // The next try is scheduled before the attempt, so a throwing ConfigureMaterials
                // waits 3 s instead of retrying every frame.
                nextMaterialTry = Time.unscaledTime + 3f;
                try { ConfigureMaterials(); }
                catch (Exception exception)
                {
                    GauntletPlugin.Log.LogWarning("Battlefield appearance will retry; terrain collision/navigation remain active. " + exception);
                }
            }
            // Rescans during the 8 s window set by Build, at most once per second.
            if (Time.unscaledTime < rescanUntil && Time.unscaledTime >= nextRescan)
            {
                nextRescan = Time.unscaledTime + 1f;
                ClearNativeScenery();
            }
            // Hidden scenery is forced off every frame in case other code turns it back on.
            foreach (var entry in hiddenRenderers)
                if (entry.renderer && entry.renderer.enabled) entry.renderer.enabled = false;
            foreach (var entry in hiddenColliders)
                if (entry.collider && entry.collider.enabled) entry.collider.enabled = false;
        }

        private void FixedUpdate()
        {
            // Runs on the server only, at most once per second of fixed time.
            if (!NetworkServer.active || !built || released || Time.fixedTime < nextRescue) return;
            nextRescue = Time.fixedTime + 1f;
            var owner = GetComponent<GauntletController>();
            // Outside combat, or once the controller is gone or shutting down, timers are cleared
            // so no one is teleported on stale times.
            if (!owner || owner.ShuttingDown || !owner.Fortress.IsCombat) { stranded.Clear(); return; }
            var offFloor = new HashSet<CharacterBody>();
            foreach (var team in TeamComponent.GetTeamMembers(TeamIndex.Monster))
            {
                var body = team ? team.body : null;
                // Only live, managed attackers are rescued; worms and hidden-invincible
                // bodies are skipped.
                if (!body || !body.master || !body.master.GetComponent<GauntletAggression>()
                    || !body.healthComponent || !body.healthComponent.alive
                    || body.name.IndexOf("Worm", StringComparison.OrdinalIgnoreCase) >= 0 || body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) continue;
                // A body counts as on the floor while it is within 174 m of Origin horizontally
                // and no more than 24 m below it; height above is not limited here.
                var offset = body.corePosition - Origin;
                if (new Vector2(offset.x, offset.z).sqrMagnitude <= 174 * 174 && offset.y >= -24f) continue;
                offFloor.Add(body);
                // The first tick outside only starts the timer. The body is moved once it has been
                // out for 3 s, which with 1 s ticks takes about 3 to 4 s.
                if (!stranded.TryGetValue(body, out var since)) { stranded[body] = Time.fixedTime; continue; }
                if (Time.fixedTime - since < 3f) continue;

                // Return the body to the nearest node between 66 m and 150 m from the center.
                offset.y = 0f;
                // Height is dropped and the horizontal distance clamped: a body 10 m out is pushed
                // to 66 m, one straight below Origin goes 66 m along +z, and one 200 m out is
                // brought to 150 m.
                if (offset.sqrMagnitude < 55f * 55f)
                    offset = offset.sqrMagnitude > 0.1f ? offset.normalized * 66f : Vector3.forward * 66f;
                if (offset.magnitude > 150f) offset = offset.normalized * 150f;
                // Flying bodies use the air graph and others the ground graph, searching with the
                // body's hull and no distance limit.
                var graph = SceneInfo.instance.GetNodeGraph(body.isFlying ? MapNodeGroup.GraphType.Air : MapNodeGroup.GraphType.Ground);
                var node = graph.FindClosestNode(Origin + offset, body.hullClassification, float.PositiveInfinity);
                // If no node is found nothing moves, but the entry is still removed, so the 3 s
                // wait starts over.
                if (graph.GetNodePosition(node, out var nodePosition))
                    TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs
                    {
                        body = body,
                        targetPosition = nodePosition + Vector3.up
                    });
                stranded.Remove(body);
            }
            // Drops entries for destroyed bodies and for bodies that are back on the floor or no
            // longer eligible.
            foreach (var body in stranded.Keys.Where(body => !body || !offFloor.Contains(body)).ToArray())
                stranded.Remove(body);
        }

        /// <summary>
        /// Lets other code re-hide native scenery after the build; it does nothing before Build
        /// succeeds or after Release.
        /// </summary>
        internal void RefreshScenery()
        {
            if (built && !released) ClearNativeScenery();
        }

        internal void Release()
        {
            // released is set first, so repeat calls from SceneLeaving, Ensure and OnDestroy
            // return at once.
            if (released) return;
            released = true;
            // The original node arrays go back and Awake reruns, undoing ReplaceGraph.
            foreach (var entry in graphs)
                if (entry.graph)
                {
                    NativeAccess.Set(entry.graph, "nodes", entry.nodes);
                    NativeAccess.Set(entry.graph, "links", entry.links);
                    NativeAccess.Call(entry.graph, "Awake");
                }
            graphs.Clear();
            // Each hidden object gets back the state saved when it was first hidden; destroyed
            // objects are skipped.
            foreach (var entry in hiddenRenderers)
                if (entry.renderer) entry.renderer.enabled = entry.enabled;
            foreach (var entry in hiddenColliders)
                if (entry.collider) entry.collider.enabled = entry.enabled;
            foreach (var entry in hiddenZones)
                if (entry.zone) entry.zone.enabled = entry.enabled;
            hiddenRenderers.Clear();
            hiddenColliders.Clear();
            hiddenZones.Clear();
            surfaces.Clear();
            cosmetics.Clear();
            stranded.Clear();
            // Destroying the root removes the arena geometry, the boundary zone and the cosmetic
            // objects beneath it.
            if (root) Destroy(root);
            ReleaseMaterials();
        }

        /// <summary>
        /// Destroying the component by any route restores the level.
        /// </summary>
        private void OnDestroy() => Release();
    }
}
