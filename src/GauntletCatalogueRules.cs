/*
 * Null or empty names are never external, and the prefix check is case-sensitive.
 */
namespace BazaarGauntlet {
// Any named source outside this mod counts as external.
internal static class GauntletCatalogueRules {
    internal static bool ExternalSource(string name) => !string.IsNullOrEmpty(name) && !name.StartsWith("BazaarGauntlet", System.StringComparison.Ordinal);
}
}
