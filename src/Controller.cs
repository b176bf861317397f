/*
 * Shows the current gauntlet objective in the game's objective panel, and adds the mod's entries
 * to the optional settings menu. GauntletObjective sits on the same object as GauntletController.
 * Every frame it reads the phase and round and picks one of six localized objective lines: the
 * host reads its own flow, while clients read the replicated values. GauntletOptions touches the
 * settings library only when that plugin is loaded.
 */
using System;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    // Gauntlet-native objective status.
    internal sealed class GauntletObjective : MonoBehaviour
    {
        const string Prepare = "GAUNTLET_OBJECTIVE_PREPARE", Horde = "GAUNTLET_OBJECTIVE_HORDE",
            Champion = "GAUNTLET_OBJECTIVE_CHAMPION", Champions = "GAUNTLET_OBJECTIVE_CHAMPIONS",
            Shop = "GAUNTLET_OBJECTIVE_SHOP", Victory = "GAUNTLET_OBJECTIVE_VICTORY";
        GauntletController owner; GenericObjectiveProvider provider;
        /// <summary>
        /// Must run before any objective is shown, since the provider holds only the token and the
        /// displayed text comes from these language entries.
        /// </summary>
        internal static void Register()
        {
            R2API.LanguageAPI.Add(Prepare, "Prepare for battle"); R2API.LanguageAPI.Add(Horde, "Defeat the horde");
            R2API.LanguageAPI.Add(Champion, "Defeat the champion"); R2API.LanguageAPI.Add(Champions, "Defeat the champions");
            R2API.LanguageAPI.Add(Shop, "Shop, then ready up at the brazier"); R2API.LanguageAPI.Add(Victory, "Victory!");
        }
        void Awake()
        {
            // Requires a GauntletController on the same GameObject; without one, Update fails
            // every frame.
            owner = GetComponent<GauntletController>();
            provider = gameObject.AddComponent<GenericObjectiveProvider>();
            provider.objectiveToken = Prepare;
            // The objective is never marked as completed when the provider is retired.
            provider.markCompletedOnRetired = false;
        }
        void Update()
        {
            // Host and clients use their own replication sources but the same phase vocabulary.
            bool authority = NetworkServer.active; var phase = authority ? owner.Flow.Phase : owner.RemotePhase;
            var round = authority ? owner.Flow.Round : owner.RemoteRound;
            // While the fortress is still waiting for its start, the objective reads as
            // preparation, even in a Horde or Boss phase.
            bool battle = !owner.Fortress.WaitingForStart && (phase == GauntletPhase.Horde || phase == GauntletPhase.Boss);
            // The range check guards BossAt, which throws outside rounds 1-10, so a client whose
            // RemoteRound is still 0 gets the single-champion line. The count goes through the
            // meta policy with the current ascension, so the label follows whatever that policy
            // returns.
            bool manyBosses = round is >= 1 and <= GauntletPlan.RoundsPerCycle && GauntletMetaPolicy.Bosses(GauntletPlan.BossCount(round), GauntletPlan.BossAt(round) == GauntletBossKind.Ordinary, owner.Meta.Ascension) > 1;
            // Final decision and victory share the victory line, and the wait before the bazaar
            // shows the shopping line. Any other phase outside battle shows Prepare.
            string token = phase switch
            {
                GauntletPhase.FinalDecision or GauntletPhase.Won => Victory,
                GauntletPhase.AwaitingExit => Shop,
                _ when battle => phase == GauntletPhase.Horde ? Horde : manyBosses ? Champions : Champion,
                _ => Prepare
            };
            // A lost run hides the objective by disabling the provider. The token is reassigned
            // only when it changes.
            provider.enabled = phase != GauntletPhase.Lost;
            if (provider.objectiveToken != token) provider.objectiveToken = token;
        }
    }

    // The option API is entirely optional.
    internal static class GauntletOptions
    {
        /// <summary>
        /// Looks the settings plugin up by its plugin ID and returns early when it is not loaded.
        /// </summary>
        internal static void Register()
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) return;
            AddOptions();
        }
        /// <summary>
        /// Kept in a separate non-inlined method so the settings library's types are resolved only
        /// when this method runs. That lets Register run without the library installed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void AddOptions()
        {
            // Every option is added under this plugin's GUID and display name. The slider bounds
            // only limit what the menu lets a player choose.
            RiskOfOptions.ModSettingsManager.SetModDescription("Gladiator combat in a grand colosseum, with merchant alcoves between rounds. Host balance settings apply to the next run; clients follow the host. The opening fight starts after arrival; ready up at the brazier for later rounds. Earn renown from kills and spend it in the War Council (B) to hire allied companies. HUD visibility and the War Council key apply locally.", GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(GauntletConfig.StartingLevelAdvantage, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 100 }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(GauntletConfig.FinalLevelAdvantage, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 100 }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(GauntletConfig.MinimumScaling, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 0f, max = 10f, increment = .1f }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(GauntletConfig.EnemyLimit, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 4, max = 160 }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(GauntletConfig.ArenaRadius, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 40f, max = 160f, increment = 5f }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(GauntletConfig.DropMultiplier, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 0f, max = 12f, increment = .01f }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(GauntletConfig.AllowEndlessContinuation), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(GauntletConfig.CollectPortalLoot), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(GauntletConfig.ShowHud), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(GauntletConfig.FortressStartingGold, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 6_000 }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(GauntletConfig.BazaarItemsPerRound, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 12 }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(GauntletConfig.MaxCompanies, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 1, max = 3 }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(GauntletConfig.RenownMultiplier, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 0f, max = 5f, increment = .1f }), GauntletPlugin.Guid, "ArenaGauntlet");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.KeyBindOption(GauntletConfig.CommandMenuKey), GauntletPlugin.Guid, "ArenaGauntlet");
        }
    }
}
