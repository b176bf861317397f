/*
 * Acts as the BepInEx entry point. Its attributes require every player to run the same mod version
 * and declare hard dependencies on R2API modules and the BepInEx pack, plus a soft dependency on
 * Risk Of Options. Awake stores the logger and then sets up the config, mode, shop, runtime,
 * companies and options in that order. Update re-attaches the HUD at most once per second.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;

namespace BazaarGauntlet {
    [BepInPlugin(Guid, Name, Version)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.networking")]
    [BepInDependency("___riskofthunder.RoR2BepInExPack", "1.49.0")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class GauntletPlugin : BaseUnityPlugin {
        internal const string Guid="Prinenex.BazaarGauntlet";
        internal const string Name="ArenaGauntlet";
        internal const string Version="0.30.1";
        internal static ManualLogSource Log;
        private float nextHudScan;

        private void Awake() {
            // Log is static so other classes can write through this plugin's logger.
            Log=Logger;
            // Config is bound first, so the config entries exist before any of the registration
            // steps below run.
            GauntletConfig.Bind(Config);
            GauntletMode.Register();
            GauntletShop.Register();
            GauntletRuntime.Install();
            GauntletCompanies.Install();
            GauntletOptions.Register();
            Logger.LogInfo("ArenaGauntlet registered. Other game modes retain their normal rules.");
        }

        private void Update() {
            if (UnityEngine.Time.unscaledTime < nextHudScan) return;
            // The throttle uses unscaled time, so it keeps running while the game is paused or the
            // time scale is zero.
            nextHudScan=UnityEngine.Time.unscaledTime+1f;
            GauntletHud.Attach();
        }
    }
}
