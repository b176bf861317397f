/*
 * Loads the embedded cosmetics catalog once and looks up skins by id. Load always returns a
 * catalog. When the resource is missing or fails validation, it logs the reason and returns an
 * empty one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BazaarGauntlet {
internal static class GauntletCosmetics {
    private static GauntletCosmeticCatalog catalog;
    /// <summary>
    /// The first result is cached, and that includes the empty fallback, so a failed load is never
    /// retried.
    /// </summary>
    internal static GauntletCosmeticCatalog Catalog => catalog ??= Load();
    internal static GauntletCosmetic Skin(string id) =>
        string.IsNullOrEmpty(id) ? null : Catalog.Skins.FirstOrDefault(s => s.Id == id);

    private static GauntletCosmeticCatalog Load() {
        var fallback = new GauntletCosmeticCatalog();
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BazaarGauntlet.assets.arena_cosmetics.json");
        if (stream == null) return fallback;
        try {
            var parsed = JsonUtility.FromJson<GauntletCosmeticCatalog>(new StreamReader(stream).ReadToEnd());
            var all = (parsed?.Skins ?? Array.Empty<GauntletCosmetic>())
                .Concat(parsed?.Decor ?? Array.Empty<GauntletCosmetic>()).ToArray();
            // One bad entry rejects the whole catalog: a null item, a failed id check, a missing
            // name, a null surface list, or an id repeated anywhere across skins and decor.
            if (parsed == null || all.Any(c => c == null || !GauntletMetaPolicy.ShortId(c.Id) || string.IsNullOrEmpty(c.Name) || c.Surfaces == null) || all.Select(c => c.Id).Distinct().Count() != all.Length)
                throw new InvalidDataException("Invalid Treasury catalog.");
            return parsed;
        } catch (Exception e) { GauntletPlugin.Log.LogError("Treasury cosmetics disabled: " + e.Message); return fallback; }
    }
}
}
