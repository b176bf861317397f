// Stand-in for the settings-menu plug-in's API (no menu is drawn here): each plug-in's description and options are
// kept per plug-in GUID in ModSettingsManager.Mods so they can be listed; an option only wraps its config entry.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static partial class ModSettingsManager
    {
        public partial class ModEntry { public string Guid, Name, Description; public readonly List<BaseOption> Options = new(); }
        public static readonly Dictionary<string, ModEntry> Mods = new();
        static ModEntry For(string guid, string name) { if (!Mods.TryGetValue(guid, out var mod)) Mods[guid] = mod = new ModEntry { Guid = guid }; mod.Name = name; return mod; }
        public static void SetModDescription(string description, string modGuid, string modName) { lock (Mods) For(modGuid, modName).Description = description; }
        public static void AddOption(BaseOption option, string modGuid, string modName) { lock (Mods) For(modGuid, modName).Options.Add(option); }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public partial class BaseOptionConfig { }
    public partial class IntSliderConfig : BaseOptionConfig { public int min = 0, max = 100; }
    public partial class StepSliderConfig : BaseOptionConfig { public float min = 0, max = 100, increment = 1; }
}

namespace RiskOfOptions.Options
{
    public abstract partial class BaseOption
    {
        public ConfigEntryBase Entry; public BaseOptionConfig Config;
        public BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }
    }
    public partial class CheckBoxOption : BaseOption { public CheckBoxOption(ConfigEntry<bool> entry) : base(entry, new BaseOptionConfig()) { } }
    public partial class IntSliderOption : BaseOption { public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry, config) { } }
    public partial class StepSliderOption : BaseOption { public StepSliderOption(ConfigEntry<float> entry, StepSliderConfig config) : base(entry, config) { } }
    public partial class KeyBindOption : BaseOption { public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry, new BaseOptionConfig()) { } }
}
