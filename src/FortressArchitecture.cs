// Castle architecture built from a bundled mesh library, rendered with native
// RoR2 HGStandard materials.
namespace BazaarGauntlet;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

/// <summary>
/// Static castle cache that loads the mesh library and one material per surface on first use. It
/// builds each part mesh lazily and batches parts into a citadel per fortress.
/// </summary>
internal static class FortressArchitecture
{
    /// <summary>
    /// The caches are index-aligned with the library: surfaces[i] belongs to library.Surfaces[i],
    /// and meshes[i] belongs to library.Parts[i].
    /// </summary>
    private static FortressArchitectureData library;
    private static Material[] surfaces;
    private static Mesh[] meshes;
    /// <summary>
    /// Set only at the very end of Prepare. If Prepare throws, it stays false and the next call
    /// starts over.
    /// </summary>
    private static bool prepared;

    /// <summary>
    /// Linear search by name. The returned material is shared, so any change to it shows on every
    /// renderer using it. An unknown name throws ArgumentException.
    /// </summary>
    internal static Material Surface(string name)
    {
        Prepare();
        for (var index = 0; index < library.Surfaces.Length; index++)
            if (library.Surfaces[index].Name == name) return surfaces[index];
        throw new ArgumentException("Unknown castle surface: " + name);
    }

    /// <summary>
    /// Loads the shader, the mesh library and one embedded PNG per surface. Any missing or
    /// undecodable resource throws before prepared is set.
    /// </summary>
    private static void Prepare()
    {
        if (prepared) return;
        var shader = FortressAssets.Load<Shader>("HGStandard_shader");
        if (!shader) throw new InvalidOperationException("Native castle shader unavailable.");
        var assembly = Assembly.GetExecutingAssembly();
        using (var stream = assembly.GetManifestResourceStream("BazaarGauntlet.assets.castle.meshbin"))
            library = FortressArchitectureData.Read(stream ?? throw new FileNotFoundException("Castle architecture asset."));
        surfaces = new Material[library.Surfaces.Length];
        meshes = new Mesh[library.Parts.Length];
        for (var index = 0; index < surfaces.Length; index++)
        {
            var surface = library.Surfaces[index];
            var color = new Color(surface.R, surface.G, surface.B);
            var material = new Material(shader) { name = "Castle " + surface.Name, color = color, enableInstancing = true };
            using (var textureStream = assembly.GetManifestResourceStream("BazaarGauntlet.assets.castle_" + surface.Name + ".png"))
            {
                if (textureStream == null) throw new FileNotFoundException("Castle surface " + surface.Name);
                // Reads the whole stream; an early end throws instead of decoding a partial image.
                var bytes = new byte[textureStream.Length]; var offset = 0;
                while (offset < bytes.Length) { var read = textureStream.Read(bytes, offset, bytes.Length - offset); if (read == 0) throw new EndOfStreamException(); offset += read; }
                // The 2x2 size is a placeholder that LoadImage replaces. The true flag passed to
                // LoadImage leaves the texture non-readable from script.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Castle " + surface.Name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                if (!ImageConversion.LoadImage(texture, bytes, true)) throw new InvalidDataException("Castle texture " + surface.Name);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            }
            // No normal or splat maps are bundled, so those shader branches stay off.
            foreach (var keyword in new[] { "LIMBREMOVAL", "NORMALMAP", "_NORMALMAP", "FLOWMAP", "SPLATMAP", "FRESNEL_EMISSION", "CUTOUT", "FORCE_SPEC" }) material.DisableKeyword(keyword);
            if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 0f);
            if (material.HasProperty("_LimbRemovalOn")) material.SetFloat("_LimbRemovalOn", 0f);
            // Only properties the loaded shader exposes are set.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", surface.Smoothness);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", surface.Smoothness);
            // Brass gets almost three times the specular strength of the other surfaces.
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", surface.Name == "brass" ? .35f : .12f);
            if (material.HasProperty("_SpecularExponent")) material.SetFloat("_SpecularExponent", 28f);
            // Emission uses the surface colour at the surface's own power.
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", color);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", surface.Emission);
            surfaces[index] = material;
        }
        prepared = true;
    }

    /// <summary>
    /// Builds a part's mesh on first request and caches it. The vertex data is interleaved eight
    /// floats per vertex: position xyz, normal xyz, uv. So 24 floats make 3 vertices, and a
    /// trailing remainder is dropped by the integer division.
    /// </summary>
    private static Mesh Mesh(int index)
    {
        if (meshes[index]) return meshes[index];
        var part = library.Parts[index]; var count = part.Vertices.Length / 8;
        var vertices = new Vector3[count]; var normals = new Vector3[count]; var uv = new Vector2[count];
        for (var vertex = 0; vertex < count; vertex++)
        {
            var p = vertex * 8;
            vertices[vertex] = new Vector3(part.Vertices[p], part.Vertices[p + 1], part.Vertices[p + 2]);
            normals[vertex] = new Vector3(part.Vertices[p + 3], part.Vertices[p + 4], part.Vertices[p + 5]);
            uv[vertex] = new Vector2(part.Vertices[p + 6], part.Vertices[p + 7]);
        }
        // 32-bit indices let a single part exceed 65535 vertices.
        var mesh = new Mesh { name = part.Name, indexFormat = IndexFormat.UInt32, vertices = vertices, normals = normals, uv = uv, triangles = part.Indices };
        mesh.RecalculateBounds(); meshes[index] = mesh; return mesh;
    }

    /// <summary>
    /// Builds the citadel under a new root at the fortress centre and yaw. If any step throws, the
    /// root is destroyed and the exception rethrown; on success the caller owns the root.
    /// </summary>
    internal static GameObject Build(FortressController fortress)
    {
        Prepare();
        var root = new GameObject("Gauntlet tiered citadel");
        root.transform.position = fortress.Center;
        root.transform.rotation = Quaternion.Euler(0, fortress.State.Yaw, 0);
        try
        {
            // Parts are batched per surface and per attachment: static
            // architecture, the reactor, or one aiming tower module.
            var batches = new Dictionary<int, List<CombineInstance>>();
            for (var index = 0; index < library.Parts.Length; index++)
            {
                var part = library.Parts[index];
                if (!part.Visible(fortress.State)) continue;
                // Attachment 0 maps to -1 (static architecture) and attachment 2 maps to -2 (the
                // reactor). Any other value uses the part's module number as its tower.
                var attachment = part.Attachment == 0 ? -1 : part.Attachment == 2 ? -2 : part.Module;
                // Packs attachment and surface into one key. With 5 surfaces, static surface 3
                // gives (1)*5+3 = 8, and module 3 with surface 1 gives 5*5+1 = 26. Decoding by
                // division and remainder needs attachment >= -2.
                var key = (attachment + 2) * surfaces.Length + part.Surface;
                if (!batches.TryGetValue(key, out var list)) batches[key] = list = new List<CombineInstance>();
                var offset = FortressController.Offset(part.Module) + Vector3.up * fortress.State.Modules[part.Module].GroundOffset;
                // Modules 1 to 4 turn by quarter turns: 0, 90, 180 and 270 degrees. Every other
                // module is unrotated.
                var rotation = Quaternion.Euler(0, part.Module >= 1 && part.Module <= 4 ? (part.Module - 1) * 90 : 0, 0);
                // Static parts are placed at their module; attached parts stay
                // local to their moving parent.
                list.Add(new CombineInstance { mesh = Mesh(index), transform = part.Attachment == 0 ? Matrix4x4.TRS(offset, rotation, Vector3.one) : Matrix4x4.identity });
                }
            var attachments = new Dictionary<int, Transform>();
            var lifetime = root.AddComponent<FortressMeshLifetime>();
            foreach (var pair in batches)
            {
                // Inverse of the packing: key 26 with 5 surfaces gives 26/5 - 2 = 3 and 26 % 5 =
                // 1.
                var attachment = pair.Key / surfaces.Length - 2; var surface = pair.Key % surfaces.Length;
                var parent = root.transform;
                // Each moving attachment gets one parent, created on first use and reused for its
                // other surface batches. Static batches hang directly under root.
                if (attachment != -1 && !attachments.TryGetValue(attachment, out parent))
                {
                    parent = new GameObject(attachment == -2 ? "Living reactor" : "Aiming tower " + attachment).transform;
                    parent.SetParent(root.transform, false);
                    var tower = attachment == -2 ? 0 : attachment;
                    // The reactor uses module 0's offset raised 4.5 m, and a tower uses its own
                    // module's offset raised 3.65 m, both on top of that module's ground offset.
                    parent.localPosition = FortressController.Offset(tower) + Vector3.up * (fortress.State.Modules[tower].GroundOffset + (attachment == -2 ? 4.5f : 3.65f));
                    if (attachment == -2) parent.gameObject.AddComponent<FortressReactorMotion>().Fortress = fortress;
                    else parent.gameObject.AddComponent<FortressAimingHead>().Module = attachment;
                    attachments[attachment] = parent;
                }
                var mesh = new Mesh { name = "Castle batched " + attachment + " " + library.Surfaces[surface].Name, indexFormat = IndexFormat.UInt32 };
                // Merges all parts into one submesh and applies each part's transform. The
                // lifetime component keeps the result.
                mesh.CombineMeshes(pair.Value.ToArray(), true, true); mesh.RecalculateBounds(); lifetime.Meshes.Add(mesh);
                var go = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(parent, false);
                // Rendered on the default layer; static, non-energy batches get a
                // separate collider that only blocks character hulls.
                go.layer = LayerIndex.defaultLayer.intVal;
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                go.GetComponent<MeshRenderer>().sharedMaterial = surfaces[surface];
                // Only static, non-energy batches collide. The moving reactor and towers, and all
                // energy surfaces, get no collider.
                if (attachment == -1 && library.Surfaces[surface].Name != "energy") AddHullCollision(go, mesh);
            }
            return root;
        }
        catch { UnityEngine.Object.Destroy(root); throw; }
    }

    /// <summary>
    /// The collider sits on a child so it can use the hull-only layer while the renderer stays on
    /// the default layer. It shares the render mesh.
    /// </summary>
    private static void AddHullCollision(GameObject rendered, Mesh mesh)
    {
        var holder = new GameObject("Castle hull collision", typeof(MeshCollider));
        holder.transform.SetParent(rendered.transform, false);
        holder.layer = LayerIndex.collideWithCharacterHullOnly.intVal;
        holder.GetComponent<MeshCollider>().sharedMesh = mesh;
    }
}

/// <summary>
/// Bobs and spins the reactor parent every frame and tints its energy glow from module 0's health.
/// A property block is used, so the shared energy material is left unchanged.
/// </summary>
internal sealed class FortressReactorMotion : MonoBehaviour
{
    internal FortressController Fortress;
    private Vector3 rest;
    private static readonly Color Healthy = new(.18f, .76f, 1f);
    private static readonly Color Depleted = new(1f, .35f, .12f);
    private Renderer glow;
    private MaterialPropertyBlock block;

    private void Start()
    {
        // Captured in Start, after Build has already set this parent's local position.
        rest = transform.localPosition;
        block = new MaterialPropertyBlock();
        foreach (var renderer in GetComponentsInChildren<Renderer>())
            if (renderer.sharedMaterial && renderer.sharedMaterial.name == "Castle energy") { glow = renderer; break; }
    }

    private void Update()
    {
        var second = Time.time;
        // Bobs ±0.09 m at 1.4 rad/s and spins 10 degrees per second.
        transform.localPosition = rest + Vector3.up * (Mathf.Sin(second * 1.4f) * .09f);
        transform.localRotation = Quaternion.Euler(0, second * 10f, 0);
        if (!glow || !Fortress) return;
        var health = Fortress.State.Modules[0];
        // A maximum of zero counts as full health.
        var ratio = health.Maximum > 0 ? health.Health / health.Maximum : 1f;
        // Below 40% health the glow shifts toward orange and pulses faster.
        var danger = Mathf.Clamp01((.4f - ratio) / .4f);
        block.SetColor("_EmColor", Color.Lerp(Healthy, Depleted, danger));
        // Power swings around 1.55 with amplitude 0.16 at danger 0 and up to 0.51 at danger 1,
        // while frequency rises from 1.8 to 5.8 rad/s. At danger 0.5 the amplitude is 0.335 at 3.8
        // rad/s.
        block.SetFloat("_EmPower", 1.55f + (.16f + danger * .35f) * Mathf.Sin(second * (1.8f + danger * 4f)));
        glow.SetPropertyBlock(block);
    }
}
