/*
 * Plugin entry point. At load it binds configuration and registers the mode, its content and its
 * network hooks. Each frame it runs the meta network tick, and about once a second it reattaches
 * the HUD and career menu.
 */
using BepInEx;
using BepInEx.Logging;
using R2API;
using R2API.Utils;
using RoR2;
using UnityEngine;

namespace BazaarGauntlet
{
    /// <summary>
    /// Every player must run this exact plugin version to join a session.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("___riskofthunder.RoR2BepInExPack", "1.49.0")]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", "1.7.0")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class GauntletPlugin : BaseUnityPlugin
    {
        internal const string Guid = "Prinenex.BazaarGauntlet";
        internal const string Name = "ArenaGauntlet";
        internal const string Version = "1.0.3";

        internal static ManualLogSource Log;
        float nextHudScan;

        void Awake()
        {
            // The logger is published first so the registration calls that follow can use it.
            Log = Logger;
            GauntletConfig.Bind(Config);
            GauntletMode.Register();
            GauntletShop.Register();
            GauntletObjective.Register();
            GauntletCompanyDamage.Register();
            GauntletRuntime.Install();
            GauntletCompanies.Install();
            GauntletMetaNetwork.Install();
            GauntletMetaprogression.Install();
            GauntletAscension.Install();
            GauntletLootInstancing.Install();
            GauntletOptions.Register();
            Logger.LogInfo("ArenaGauntlet registered. Other game modes retain their normal rules.");
        }

        void Update()
        {
            GauntletMetaNetwork.Tick();
            // The attach calls are throttled to once per second of unscaled time, so they keep
            // running while the game is paused or slowed.
            if (Time.unscaledTime < nextHudScan) return;
            nextHudScan = Time.unscaledTime + 1f;
            GauntletHud.Attach();
            GauntletCareerMenu.Attach();
        }
    }
}
