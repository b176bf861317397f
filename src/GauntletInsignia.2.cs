/*
 * Hangs a spinning badge over a character body: a small sigil for ordinary units, or a larger war
 * standard for leaders, built from meshes decoded once from an embedded resource. Ensure adds the
 * component, or replaces it when the commander or leader flag changes. Start loads the shared mesh
 * library, picks parts by name prefix, gives them per-commander tinted materials from static
 * caches, and parents them to a root set just above the body's rendered top. LateUpdate spins that
 * root and OnDestroy removes it. An exception during setup sets a static flag, and after that
 * Ensure adds no more badges.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace BazaarGauntlet;

internal sealed class GauntletInsignia : MonoBehaviour {
    /// <summary>
    /// Shared by every badge; meshes holds one entry per library part, at the same index.
    /// </summary>
    private static FortressArchitectureData library;
    private static Mesh[] meshes;
    /// <summary>
    /// Set when Start throws; after that, Ensure returns at once.
    /// </summary>
    private static bool failed;
    internal int Commander;
    internal bool Leader;
    private Transform visual;
    /// <summary>
    /// Returns without change when the existing badge already matches. Otherwise it destroys the
    /// old component, whose OnDestroy removes its visual, and adds a fresh one that builds itself
    /// in Start.
    /// </summary>
    internal static void Ensure(RoR2.CharacterBody body, int commander, bool leader) {
        if (failed || !body) return;
        var existing = body.GetComponent<GauntletInsignia>();
        if (existing && existing.Commander == commander && existing.Leader == leader) return;
        if (existing) Destroy(existing);
        var badge = body.gameObject.AddComponent<GauntletInsignia>(); badge.Commander = commander; badge.Leader = leader;
    }
    private static void Prepare() {
        // The library check means only the first call reads the stream.
        if (library != null) return;
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BazaarGauntlet.assets.commanders.meshbin") ?? throw new System.IO.FileNotFoundException("Commander insignia asset.");
        library = FortressArchitectureData.Read(stream); meshes = new Mesh[library.Parts.Length];
        for (var i = 0; i < meshes.Length; i++) {
            var part = library.Parts[i];
            // Each vertex takes 8 floats: position xyz, normal xyz, then uv. For example, 24
            // floats give 3 vertices.
            var vertexCount = part.Vertices.Length / 8;
            var v = new Vector3[vertexCount]; var n = new Vector3[vertexCount]; var u = new Vector2[vertexCount];
            for (var j = 0; j < vertexCount; j++) {
                var k = j * 8;
                v[j] = new Vector3(part.Vertices[k], part.Vertices[k + 1], part.Vertices[k + 2]);
                n[j] = new Vector3(part.Vertices[k + 3], part.Vertices[k + 4], part.Vertices[k + 5]);
                u[j] = new Vector2(part.Vertices[k + 6], part.Vertices[k + 7]);
            }
            // 32-bit indices let one part go past 65535 vertices.
            meshes[i] = new Mesh { name = "Insignia " + part.Name, indexFormat = IndexFormat.UInt32, vertices = v, normals = n, uv = u, triangles = part.Indices };
            meshes[i].RecalculateBounds();
        }
    }
    /// <summary>
    /// One material per commander index for each tinted surface: banners for ivory, glows for
    /// energy.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int,Material> banners = new();
    private static readonly System.Collections.Generic.Dictionary<int,Material> glows = new();
    private static Material Tinted(System.Collections.Generic.Dictionary<int,Material> cache, int commander, string surface) {
        if (cache.TryGetValue(commander, out var existing)) return existing;
        var def = GauntletCommandRoster.Commanders[commander];
        var color = new Color(def.R, def.G, def.B);
        // Energy blends 55% toward white and ivory darkens to 82%. For a pure red commander
        // (1,0,0), energy becomes (1,0.55,0.55) and ivory becomes (0.82,0,0).
        var tint = surface == "energy" ? Color.Lerp(color, Color.white, 0.55f) : color * 0.82f; tint.a = 1f;
        // FortressArchitecture.Surface is cached and shared.
        // Recoloring its color/emission would tint unrelated banner and cup parts for the whole run.
        var material = new Material(FortressArchitecture.Surface(surface)) { name = "Company " + surface + " " + def.Name, color = tint };
        // Energy emits its own tint so it glows, while ivory emits black and does not.
        if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", surface == "energy" ? tint : Color.black);
        // A white main texture lets the tint show unmodulated on ivory parts.
        if (surface == "ivory" && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        return cache[commander] = material;
    }
    /// <summary>
    /// Returns the height of the highest enabled, non-particle renderer above the body origin. With
    /// no renderers it falls back to twice the radius, and it is clamped to 0.5–40. A body of
    /// radius 1 with no model gives 2.
    /// </summary>
    private float Top(RoR2.CharacterBody body) {
        var model = body.modelLocator ? body.modelLocator.modelTransform : null;
        Bounds? bounds = null;
        if (model) foreach (var renderer in model.GetComponentsInChildren<Renderer>()) {
            if (!renderer || !renderer.enabled || renderer is ParticleSystemRenderer) continue;
            { if (bounds.HasValue) { var combined = bounds.Value; combined.Encapsulate(renderer.bounds); bounds = combined; } else bounds = renderer.bounds; }
        }
        var found = bounds.HasValue ? bounds.Value.max.y - body.transform.position.y : body.radius * 2f;
        return Mathf.Clamp(float.IsNaN(found) ? body.radius * 2f : found, 0.5f, 40f);
    }
    private void Start() {
        var body = GetComponent<RoR2.CharacterBody>();
        // Any exception here disables this component and stops all later badges.
        try {
            Prepare(); var def = GauntletCommandRoster.Commanders[Commander];
            // A leader of radius 2 gets 1.5; a non-leader of radius 4 gets 2.2, which is clamped
            // to 1.6.
            var scale = Leader ? Mathf.Clamp(body.radius * 0.75f, 0.9f, 3.2f) : Mathf.Clamp(body.radius * 0.55f, 0.55f, 1.6f);
            var root = new GameObject(Leader ? "Company war standard" : "Company sigil"); visual = root.transform;
            visual.SetParent(body.transform, false);
            // Sits 0.35 units of scale above the body's top, so larger badges float higher.
            visual.localPosition = Vector3.up * (Top(body) + .35f * scale); visual.localScale = Vector3.one * scale;
            for (var i = 0; i < library.Parts.Length; i++) {
                var name = library.Parts[i].Name;
                // Leaders take standard-, banner- and their tier's rank parts (tier 2 gives
                // "rank2-"); all others take only sigil- parts.
                if (!(Leader ? name.StartsWith("standard-") || name.StartsWith("banner-") || name.StartsWith("rank" + def.Tier + "-") : name.StartsWith("sigil-"))) continue;
                var surface = library.Surfaces[library.Parts[i].Surface].Name;
                // Only ivory and energy surfaces get per-commander copies; every other surface
                // uses the shared material directly.
                var material = surface == "ivory" ? Tinted(banners, Commander, "ivory") : surface == "energy" ? Tinted(glows, Commander, "energy") : FortressArchitecture.Surface(surface);
                var piece = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)); piece.transform.SetParent(visual, false); piece.layer = RoR2.LayerIndex.defaultLayer.intVal;
                // Shared mesh and material, so every badge reuses the cached assets.
                piece.GetComponent<MeshFilter>().sharedMesh = meshes[i]; var renderer = piece.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        } catch (System.Exception exception) { failed = true; enabled = false; GauntletPlugin.Log.LogWarning("Company insignia unavailable; allied units fight without banners. " + exception); }
    }
    private float spin;
    private void LateUpdate() {
        // Degrees per second: 24 for standards, 60 for sigils. It sets world rotation, so the
        // body's own turning does not carry the badge with it.
        if (!visual) return; spin += Time.deltaTime * (Leader ? 24f : 60f);
        visual.rotation = Quaternion.Euler(0f, spin, 0f);
    }
    /// <summary>
    /// The visual is a separate child object, so it must go when a replaced badge is destroyed.
    /// </summary>
    private void OnDestroy() { if (visual) Destroy(visual.gameObject); }
}
