/*
 * Puts a spinning insignia above a character: a war standard for leaders, a smaller sigil for
 * others. The insignia is built from meshes read once from an embedded resource and tinted with
 * the commander's colour. Ensure is the entry point: it swaps in a fresh component whenever the
 * commander or leader flag changes, and that component's Start builds the visual under the body.
 * Meshes and per-commander materials sit in static caches shared by every instance. A single
 * failure sets a static flag that stops all later attempts. LateUpdate turns the visual each
 * frame, and OnDestroy removes it along with the component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace BazaarGauntlet
{
    internal sealed class GauntletInsignia : MonoBehaviour
    {
        /// <summary>
        /// Parsed asset library, loaded once by Prepare; a non-null value also means meshes is
        /// already built.
        /// </summary>
        private static FortressArchitectureData library;
        /// <summary>
        /// One mesh per library part at the same index as library.Parts, so Start picks meshes by
        /// part index.
        /// </summary>
        private static Mesh[] meshes;
        /// <summary>
        /// Materials keyed by commander index, built once per commander by Tinted and shared by
        /// every unit of that commander.
        /// </summary>
        private static readonly Dictionary<int, Material> banners = new();
        private static readonly Dictionary<int, Material> glows = new();
        /// <summary>
        /// Static, so after one exception in Start, Ensure adds nothing to any body for the rest of
        /// the session.
        /// </summary>
        private static bool failed;
        internal int Commander;
        internal bool Leader;
        private Transform visual;
        private float spin;

        /// <summary>
        /// Keeps a component whose commander and leader flag already match. Otherwise it destroys
        /// the old one, whose OnDestroy removes its visual, and adds a new one; that component's
        /// Start reads the fields set here.
        /// </summary>
        internal static void Ensure(CharacterBody body, int commander, bool leader)
        {
            if (failed || !body) return;
            var existing = body.GetComponent<GauntletInsignia>();
            if (existing && existing.Commander == commander && existing.Leader == leader) return;
            if (existing) Destroy(existing);
            var added = body.gameObject.AddComponent<GauntletInsignia>();
            added.Commander = commander;
            added.Leader = leader;
        }

        private static void Prepare()
        {
            if (library != null) return;
            // The throw turns a missing resource into an exception that Start's catch reports.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BazaarGauntlet.assets.commanders.meshbin") ?? throw new FileNotFoundException("Commander insignia asset."))
                library = FortressArchitectureData.Read(stream);
            meshes = new Mesh[library.Parts.Length];
            for (var p = 0; p < meshes.Length; p++)
            {
                var part = library.Parts[p];
                // Each vertex is eight floats: position xyz, normal xyz, then uv. For example, 24
                // floats give three vertices.
                var count = part.Vertices.Length / 8;
                var vertices = new Vector3[count];
                var normals = new Vector3[count];
                var uvs = new Vector2[count];
                for (var v = 0; v < count; v++)
                {
                    var i = v * 8;
                    vertices[v] = new(part.Vertices[i], part.Vertices[i + 1], part.Vertices[i + 2]);
                    normals[v] = new(part.Vertices[i + 3], part.Vertices[i + 4], part.Vertices[i + 5]);
                    uvs[v] = new(part.Vertices[i + 6], part.Vertices[i + 7]);
                }
                // UInt32 indices let a part go past 65535 vertices.
                meshes[p] = new Mesh { name = "Insignia " + part.Name, indexFormat = IndexFormat.UInt32, vertices = vertices, normals = normals, uv = uvs, triangles = part.Indices };
                meshes[p].RecalculateBounds();
            }
        }

        /// <summary>
        /// Energy surfaces move the commander colour 55% toward white, so (1,0,0) becomes
        /// (1,.55,.55), and emit it. Other surfaces darken to 82% with black emission. Each cache
        /// holds one material per commander, so a given cache must always be used with the same
        /// surface.
        /// </summary>
        private static Material Tinted(Dictionary<int, Material> cache, int commander, string surface)
        {
            if (cache.TryGetValue(commander, out var material)) return material;
            var def = GauntletCommandRoster.Commanders[commander];
            var basis = new Color(def.R, def.G, def.B);
            var color = surface == "energy" ? Color.Lerp(basis, Color.white, .55f) : basis * .82f;
            color.a = 1;
            material = new(FortressArchitecture.Surface(surface)) { name = "Company " + surface + " " + def.Name, color = color };
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", surface == "energy" ? color : Color.black);
            // A plain white texture makes the ivory tint show without a base texture under it.
            if (surface == "ivory" && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            return cache[commander] = material;
        }

        /// <summary>
        /// Height of the model's visible top above the body origin, taken from the union of
        /// enabled, non-particle renderer bounds. With no renderers, or a NaN height, it falls back
        /// to twice the radius, then clamps to 0.5–40.
        /// </summary>
        private float Top(CharacterBody body)
        {
            var root = body.modelLocator ? body.modelLocator.modelTransform : null;
            Bounds? bounds = null;
            if (root) foreach (var renderer in root.GetComponentsInChildren<Renderer>())
                    if (renderer && renderer.enabled && renderer is not ParticleSystemRenderer)
                        if (bounds.HasValue) { var combined = bounds.Value; combined.Encapsulate(renderer.bounds); bounds = combined; } else bounds = renderer.bounds;
            var height = bounds.HasValue ? bounds.Value.max.y - body.transform.position.y : body.radius * 2;
            return Mathf.Clamp(float.IsNaN(height) ? body.radius * 2 : height, .5f, 40);
        }

        private void Start()
        {
            var body = GetComponent<CharacterBody>();
            try
            {
                Prepare();
                var def = GauntletCommandRoster.Commanders[Commander];
                // A leader of radius 4 gets 3.0, and radius 5 clamps to 3.2. A non-leader of
                // radius 1 gets 0.55.
                var scale = Leader ? Mathf.Clamp(body.radius * .75f, .9f, 3.2f) : Mathf.Clamp(body.radius * .55f, .55f, 1.6f);
                visual = new GameObject(Leader ? "Company war standard" : "Company sigil").transform;
                visual.SetParent(body.transform, false);
                visual.localPosition = Vector3.up * (Top(body) + .35f * scale);
                visual.localScale = Vector3.one * scale;
                for (var i = 0; i < library.Parts.Length; i++)
                {
                    var name = library.Parts[i].Name;
                    // Leaders take standard and banner parts plus the rank parts for their
                    // commander's tier. Others take only sigil parts.
                    if (!(Leader ? name.StartsWith("standard-") || name.StartsWith("banner-") || name.StartsWith("rank" + def.Tier + "-") : name.StartsWith("sigil-"))) continue;
                    var surface = library.Surfaces[library.Parts[i].Surface].Name;
                    // Only ivory and energy surfaces get a commander tint; the rest use the shared
                    // surface material.
                    var material = surface == "ivory" ? Tinted(banners, Commander, "ivory") : surface == "energy" ? Tinted(glows, Commander, "energy") : FortressArchitecture.Surface(surface);
                    var child = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                    child.transform.SetParent(visual, false);
                    child.layer = LayerIndex.defaultLayer.intVal;
                    child.GetComponent<MeshFilter>().sharedMesh = meshes[i];
                    var renderer = child.GetComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
            catch (Exception error)
            {
                // Disabling the component stops LateUpdate; any partly built visual is still
                // removed by OnDestroy.
                failed = true;
                enabled = false;
                GauntletPlugin.Log.LogWarning("Company insignia unavailable; allied units fight without banners. " + error);
            }
        }

        private void LateUpdate()
        {
            if (!visual) return;
            // Degrees per second: 24 for a standard, 60 for a sigil.
            spin += Time.deltaTime * (Leader ? 24 : 60);
            // Setting world rotation each frame overrides the parent, so the spin ignores how the
            // body turns.
            visual.rotation = Quaternion.Euler(0, spin, 0);
        }

        /// <summary>
        /// The visual hangs off the body's transform, not this component, so replacing the
        /// component must destroy it explicitly.
        /// </summary>
        private void OnDestroy() { if (visual) Destroy(visual.gameObject); }
    }
}
