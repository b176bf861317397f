// Native RoR2 HGStandard materials for arena surfaces.
namespace BazaarGauntlet;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Builds one HGStandard material per arena surface. The caller's list collects every texture
/// created here, including one whose decode later fails.
/// </summary>
internal static class ArenaMaterials
{
    /// <summary>
    /// Throws if the shader or either texture is unavailable. Once the material exists, any failure
    /// destroys it before rethrowing, so the caller never receives a half-configured material.
    /// </summary>
    internal static Material Create(FortressArchitectureData.Surface surface, List<Texture2D> ownedTextures)
    {
        var shader = FortressAssets.Load<Shader>("HGStandard_shader");
        if (!shader) throw new InvalidOperationException("Native arena shader unavailable.");
        var material = new Material(shader) { name = "ArenaGauntlet " + surface.Name, color = new Color(surface.R, surface.G, surface.B), enableInstancing = true };
        try
        {
            // The "grass" surface takes the game's terrain textures and gets weaker normal and
            // specular values. Any other name reads two embedded PNGs; for example "stone" reads
            // arena_stone.png and arena_stone_normal.png.
            var level = surface.Name == "grass";
            var albedo = level ? FortressAssets.Load<Texture2D>("texGPGrassTerrain_png") : Read(surface.Name, false, ownedTextures);
            var normal = level ? FortressAssets.Load<Texture2D>("texGPGrassTerrainNormal_png") : Read(surface.Name, true, ownedTextures);
            if (!albedo || !normal) throw new InvalidDataException("Arena surface is incomplete: " + surface.Name);
            material.SetTexture("_MainTex", albedo);
            material.SetTexture("_NormalTex", normal);
            // These branches are switched off before the two keywords the material needs are
            // enabled, so whatever state the new material starts in, only normal mapping and
            // vertex colours are on among them.
            foreach (var keyword in new[] { "LIMBREMOVAL", "FLOWMAP", "SPLATMAP", "FRESNEL_EMISSION", "CUTOUT", "FORCE_SPEC" }) material.DisableKeyword(keyword);
            material.EnableKeyword("NORMALMAP");
            material.EnableKeyword("USE_VERTEX_COLORS");
            material.SetFloat("_ColorsOn", 1f);
            material.SetFloat("_NormalStrength", level ? 0.2f : 0.45f);
            material.SetFloat("_Smoothness", surface.Smoothness);
            material.SetFloat("_SpecularStrength", level ? 0.02f : 0.1f);
            material.SetFloat("_SpecularExponent", 24f);
            material.SetFloat("_EmPower", 0f);
            material.SetFloat("_LimbRemovalOn", 0f);
            return material;
        }
        catch { UnityEngine.Object.Destroy(material); throw; }
    }

    /// <summary>
    /// Reads the whole embedded resource before decoding. A stream that ends early throws instead
    /// of decoding a truncated image.
    /// </summary>
    private static Texture2D Read(string surface, bool normal, List<Texture2D> ownedTextures)
    {
        var resource = "BazaarGauntlet.assets.arena_" + surface + (normal ? "_normal" : "") + ".png";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource) ?? throw new FileNotFoundException("Arena surface " + resource);
        var bytes = new byte[stream.Length]; var offset = 0;
        while (offset < bytes.Length) { var n = stream.Read(bytes, offset, bytes.Length - offset); if (n == 0) throw new EndOfStreamException(); offset += n; }
        // The 2x2 size is a placeholder that LoadImage replaces with the decoded size. The final
        // constructor flag makes normal maps linear rather than sRGB.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, normal) { name = resource, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8 };
        // Registered before decoding, so a texture whose decode fails is still in the caller's
        // list.
        ownedTextures.Add(texture);
        if (!ImageConversion.LoadImage(texture, bytes, true)) throw new InvalidDataException("Arena texture " + resource);
        return texture;
    }
}
