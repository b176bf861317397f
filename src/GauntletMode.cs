/*
 * Registers the game mode by cloning the native Simulacrum run prefab under a new name, adjusting
 * its run settings, attaching GauntletController and adding it as a pickable game mode. Register
 * must run once during loading and throws if either native prefab fails to load.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;
namespace BazaarGauntlet {
internal static class GauntletMode {
 internal const string PrefabName="BazaarGauntletRun";
 internal static GameObject Prefab;
 /// <summary>
 /// Unity appends a suffix to the names of instantiated objects, so the check matches the prefix
 /// instead of the whole name.
 /// </summary>
 internal static bool IsActive(Run run)=>run&&run.gameObject.name.StartsWith(PrefabName,StringComparison.Ordinal);
 internal static void Register(){
  LanguageAPI.Add("BAZAAR_GAUNTLET_NAME","ArenaGauntlet");
  LanguageAPI.Add("BAZAAR_GAUNTLET_DESCRIPTION","Battle through ten rounds in a Greek stone arena. Defeat mixed hordes and champions, hire allied companies, then shop at the south-gate merchant alcoves. Spend Glory through Arena Career on the selection screen to improve your starting gear, companies and free merchant purchases. Unlock optional Ascensions for greater challenges. Requires Survivors of the Void to host.");
  var source=new RoR2.AddressableAssets.AssetReferenceT<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_GameModes_InfiniteTowerRun.InfiniteTowerRun_prefab).LoadAssetAsync().WaitForCompletion();
  if(!source||!source.GetComponent<InfiniteTowerRun>())throw new InvalidOperationException("Native Simulacrum run prefab could not be loaded.");
  Prefab=PrefabAPI.InstantiateClone(source,PrefabName);
  var run=Prefab.GetComponent<InfiniteTowerRun>();
  run.nameToken="BAZAAR_GAUNTLET_NAME"; run.userPickable=true;
  run.uiPrefab=FortressAssets.Load<GameObject>("ClassicRunInfoHudPanel_prefab"); if(!run.uiPrefab)throw new InvalidOperationException("Native run HUD prefab could not be loaded.");
  // These native run fields are written by name through NativeAccess, so the clone keeps the rest
  // of the Simulacrum prefab unchanged.
  NativeAccess.Set(run,"stageTransitionPeriod",2); NativeAccess.Set(run,"interactableCredits",0); NativeAccess.Set(run,"fogDamagePrefab",null); NativeAccess.Set(run,"spawnMaxRadius",12f); NativeAccess.Set(run,"enemyItemPeriod",int.MaxValue);
  // Empty blacklists mean the run itself excludes no items or item tags.
  NativeAccess.Set(run,"blacklistedItems",Array.Empty<ItemDef>());NativeAccess.Set(run,"blacklistedTags",Array.Empty<ItemTag>());
  GauntletWaves.ConfigurePrefab(run); Prefab.AddComponent<GauntletController>();
  ContentAddition.AddGameMode(Prefab,"Fight through 10 arena rounds, with major champions on rounds 5 and 10. Shop between fights, then ready up at the brazier. Open Arena Career on the survivor-selection screen for permanent upgrades and optional Ascensions. The endless setting controls continuation after round 10. Requires Survivors of the Void to host.");
 }
}
}
