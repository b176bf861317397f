// Stand-in for BepInEx.Configuration (the loader is not available here): a real .cfg file (TOML-like text as the
// loader writes it) with bound entries, ranges that clamp, stored values read back on the next start, unknown keys
// kept as orphans, and the file rewritten on every bind and every value change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; } public string Key { get; }
        /// <summary>
        /// Section and key are stored as given. BepInEx rejects empty names and characters such as
        /// '=', newlines or brackets, but this stub accepts any text, so a key holding '=' or a
        /// newline does not read back the same after Save and Reload.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; } public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>(); }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue"); MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; } public ConfigDefinition Definition { get; } public ConfigDescription Description { get; }
        public Type SettingType { get; } public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description) { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        public object Clamp(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);
        public void SetSerializedValue(string text) { try { BoxedValue = ConfigFile.FromText(text.Trim(), SettingType); } catch (Exception e) { Console.WriteLine($"[Warning:    Config] {Definition}: bad value \"{text}\" ({e.Message}); kept {GetSerializedValue()}"); } }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T current;
        public ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, typeof(T), defaultValue, description) { current = (T)Clamp(defaultValue); }
        public T Value { get => current; set { value = (T)Clamp(value); if (Equals(current, value)) return; current = value; ConfigFile.OnSettingChanged(this); } }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        public string ConfigFilePath { get; } public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata;
        public Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new();
        // Values in the file whose key nothing has bound (yet); written back as they are.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath); OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// BepInEx throws when its converter cannot handle the setting type, but this stub binds
        /// any T. An unsupported type fails only when a stored value is read back, where
        /// SetSerializedValue logs the failure and keeps the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (this)
            {
                if (Entries.TryGetValue(definition, out var existing)) return existing as ConfigEntry<T> ?? throw new ArgumentException($"{definition} is already bound with type {existing.SettingType}");
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                Entries[definition] = entry;
                if (OrphanedEntries.Remove(definition, out var text)) entry.SetSerializedValue(text);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry) { lock (this) { Entries.TryGetValue(key, out var e); entry = e as ConfigEntry<T>; return entry != null; } }

        /// <summary>
        /// BepInEx raises a ConfigReloaded event after reading the file; this stub has no such
        /// event.
        /// </summary>
        public void Reload()
        {
            lock (this)
            {
                OrphanedEntries.Clear(); string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                    int eq = line.IndexOf('='); if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line[..eq].Trim()); var text = line[(eq + 1)..].Trim();
                    if (Entries.TryGetValue(definition, out var entry)) { bool save = SaveOnConfigSet; SaveOnConfigSet = false; entry.SetSerializedValue(text); SaveOnConfigSet = save; }
                    else OrphanedEntries[definition] = text;
                }
            }
        }

        public void Save()
        {
            lock (this)
            {
                var text = new StringBuilder();
                if (OwnerMetadata != null) text.Append($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}\n## Plugin GUID: {OwnerMetadata.GUID}\n\n");
                var rows = Entries.Select(e => (e.Key, (ConfigEntryBase)e.Value, e.Value.GetSerializedValue())).Concat(OrphanedEntries.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
                foreach (var group in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append($"[{group.Key}]\n\n");
                    foreach (var (definition, entry, value) in group.OrderBy(r => r.Key.Key, StringComparer.Ordinal))
                    {
                        if (entry != null)
                        {
                            foreach (var line in entry.Description.Description.Split('\n').Where(l => l.Length > 0)) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                            text.Append($"# Setting type: {entry.SettingType.Name}\n# Default value: {ToText(entry.DefaultValue)}\n");
                            if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                            else if (entry.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                        }
                        text.Append($"{definition.Key} = {value}\n\n");
                    }
                }
                var directory = Path.GetDirectoryName(ConfigFilePath); if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// This only saves. BepInEx also raises the entry's and the file's SettingChanged events
        /// here, but this stub has neither event, so nothing is told of a change.
        /// </summary>
        public void OnSettingChanged(ConfigEntryBase entry) { if (SaveOnConfigSet) Save(); }

        // The loader's value <-> text conversion (bool lower-case, numbers invariant, enums by name, shortcuts "Main + Modifier").
        public static string ToText(object value) => value switch { null => "", bool b => b ? "true" : "false", IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => value.ToString() };
        public static object FromText(string text, Type type) =>
            type == typeof(string) ? text : type == typeof(bool) ? bool.Parse(text) : type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public partial struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey).Distinct().ToArray(); }
        bool Held => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Held;
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Held;
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && Held;
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? default : new KeyboardShortcut(keys[0], keys[1..]);
        }
        public override bool Equals(object o) => o is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
