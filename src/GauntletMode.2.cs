/*
 * Registers the gauntlet as a game mode by cloning the Simulacrum run prefab. The clone gets new
 * name tokens and its private fields are adjusted. Wave setup and a GauntletController are added
 * before the mode is published.
 */
using System;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2BepInExPack.GameAssetPathsBetter;
namespace BazaarGauntlet;

internal static class GauntletMode {
    internal const string PrefabName = "BazaarGauntletRun";
    internal static GameObject Prefab;
    /// <summary>
    /// An ordinal prefix match, so copies whose names gain a suffix still count as active.
    /// </summary>
    internal static bool IsActive(Run run) => run && run.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal);
    internal static void Register() {
        LanguageAPI.Add("BAZAAR_GAUNTLET_NAME", "ArenaGauntlet");
        LanguageAPI.Add("BAZAAR_GAUNTLET_DESCRIPTION", "Battle through ten rounds in a Greek stone arena. Defeat mixed hordes and champions, hire allied companies, then shop at the south-gate merchant alcoves. Ready up at the brazier to begin the next round without leaving the arena. Requires Survivors of the Void to host.");
        var source = new AssetReferenceT<GameObject>(RoR2_DLC1_GameModes_InfiniteTowerRun.InfiniteTowerRun_prefab).LoadAssetAsync().WaitForCompletion();
        // Throws when the Simulacrum prefab or its run component cannot be loaded.
        if (!source || !source.GetComponent<InfiniteTowerRun>()) throw new InvalidOperationException("Native Simulacrum run prefab could not be loaded.");
        Prefab = PrefabAPI.InstantiateClone(source, PrefabName);
        var run = Prefab.GetComponent<InfiniteTowerRun>(); run.nameToken = "BAZAAR_GAUNTLET_NAME"; run.userPickable = true; run.uiPrefab = null;
        // With zero interactable credits, the run itself places no interactables.
        NativeAccess.Set(run, "stageTransitionPeriod", 2); NativeAccess.Set(run, "interactableCredits", 0);
        NativeAccess.Set(run, "fogDamagePrefab", null); NativeAccess.Set(run, "spawnMaxRadius", 12f);
        // The largest possible period keeps periodic enemy item grants from coming due.
        NativeAccess.Set(run, "enemyItemPeriod", int.MaxValue);
        // Empty blacklists leave every item and tag available.
        NativeAccess.Set(run, "blacklistedItems", Array.Empty<ItemDef>());
        NativeAccess.Set(run, "blacklistedTags", Array.Empty<ItemTag>());
        GauntletWaves.ConfigurePrefab(run);
        Prefab.AddComponent<GauntletController>();
        ContentAddition.AddGameMode(Prefab, "Fight through 10 arena rounds, with major champions on rounds 5 and 10. Shop at the merchant alcoves between fights, then ready up at the brazier. The endless setting controls continuation after round 10. Requires Survivors of the Void to host.");
    }
}
