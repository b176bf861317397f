/*
 * Adds in-game settings controls for the plugin's config entries, but only when the Risk Of
 * Options plugin is loaded. Otherwise the BepInEx config file stays the only way to change them.
 * Register checks the chainloader's plugin table and then calls AddOptions. AddOptions sets the
 * mod description and then adds one slider, checkbox or key-bind control for each GauntletConfig
 * entry, all registered under the plugin's Guid and Name.
 */
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace BazaarGauntlet {
    // Optional configuration support. If Risk Of Options is missing, the BepInEx
    // config file remains the configuration surface and the game is unchanged.
    internal static class GauntletOptions {
        internal static void Register() {
            // AddOptions, which names RiskOfOptions types, runs only when that plugin is in the
            // loaded plugin table.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) AddOptions();
        }

        /// <summary>
        /// NoInlining keeps these RiskOfOptions references in a method of their own, so they are
        /// resolved only when it is called. If AddOptions were inlined, the JIT would have to
        /// resolve them while compiling Register, even when the soft dependency is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddOptions() {
            // This text appears in the options menu, and it tells players that balance settings
            // apply from the next run while HUD and key settings are local.
            ModSettingsManager.SetModDescription(
                "Gladiator combat in a grand colosseum, with merchant alcoves between rounds. " +
                "Host balance settings apply to the next run; clients follow the host. " +
                "The opening fight starts after arrival; ready up at the brazier for later rounds. " +
                "Earn renown from kills and spend it in the War Council (B) to hire allied companies. " +
                "HUD visibility and the War Council key apply locally.", GauntletPlugin.Guid, GauntletPlugin.Name);
            ModSettingsManager.AddOption(new IntSliderOption(
                GauntletConfig.StartingLevelAdvantage, new IntSliderConfig { min = 0, max = 100 }), GauntletPlugin.Guid, GauntletPlugin.Name);
            ModSettingsManager.AddOption(new IntSliderOption(
                GauntletConfig.FinalLevelAdvantage, new IntSliderConfig { min = 0, max = 100 }), GauntletPlugin.Guid, GauntletPlugin.Name);
            // MinimumScaling moves in steps of 0.1 between 0 and 10, which gives 101 positions.
            ModSettingsManager.AddOption(new StepSliderOption(GauntletConfig.MinimumScaling, new StepSliderConfig {
                min = 0f, max = 10f, increment = 0.1f
            }), GauntletPlugin.Guid, GauntletPlugin.Name);
            // The enemy limit can be set from 4 to 160.
            ModSettingsManager.AddOption(new IntSliderOption(
                GauntletConfig.EnemyLimit, new IntSliderConfig { min = 4, max = 160 }), GauntletPlugin.Guid, GauntletPlugin.Name);
            ModSettingsManager.AddOption(new StepSliderOption(GauntletConfig.ArenaRadius, new StepSliderConfig {
                min = 40f, max = 160f, increment = 5f
            }), GauntletPlugin.Guid, GauntletPlugin.Name);
            // DropMultiplier uses steps of 0.01 from 0 to 12, which gives 1201 positions.
            ModSettingsManager.AddOption(new StepSliderOption(GauntletConfig.DropMultiplier, new StepSliderConfig {
                min = 0f, max = 12f, increment = 0.01f
            }), GauntletPlugin.Guid, GauntletPlugin.Name);
            ModSettingsManager.AddOption(new CheckBoxOption(GauntletConfig.AllowEndlessContinuation), GauntletPlugin.Guid, GauntletPlugin.Name);
            ModSettingsManager.AddOption(new CheckBoxOption(GauntletConfig.CollectPortalLoot), GauntletPlugin.Guid, GauntletPlugin.Name);
            ModSettingsManager.AddOption(new CheckBoxOption(GauntletConfig.ShowHud), GauntletPlugin.Guid, GauntletPlugin.Name);
            // Starting gold can be set from 0 to 6000 in whole units.
            ModSettingsManager.AddOption(new IntSliderOption(
                GauntletConfig.FortressStartingGold, new IntSliderConfig { min = 0, max = 6000 }), GauntletPlugin.Guid, GauntletPlugin.Name);
            ModSettingsManager.AddOption(new IntSliderOption(
                GauntletConfig.BazaarItemsPerRound, new IntSliderConfig { min = 0, max = 12 }), GauntletPlugin.Guid, GauntletPlugin.Name);
            // The company limit can be set only from 1 to 3.
            ModSettingsManager.AddOption(new IntSliderOption(
                GauntletConfig.MaxCompanies, new IntSliderConfig { min = 1, max = 3 }), GauntletPlugin.Guid, GauntletPlugin.Name);
            ModSettingsManager.AddOption(new StepSliderOption(GauntletConfig.RenownMultiplier, new StepSliderConfig {
                min = 0f, max = 5f, increment = 0.1f
            }), GauntletPlugin.Guid, GauntletPlugin.Name);
            // This binds the key that opens the War Council described above.
            ModSettingsManager.AddOption(new KeyBindOption(GauntletConfig.CommandMenuKey), GauntletPlugin.Guid, GauntletPlugin.Name);
        }
    }
}
