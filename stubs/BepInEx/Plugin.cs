// Stand-in for the BepInEx plug-in loader's plug-in side (the loader is not available here): plug-in attributes,
// BaseUnityPlugin with its Logger/Config/Info, the loaded-plug-in table and the folders. The host plays the loader:
// it sets Paths.BepInExRootPath (config folder = <root>/config unless Paths.ConfigPath is set), adds the plug-in
// component to a GameObject, and may list other "loaded" plug-ins with Chainloader.Add(guid, name, version).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID, MinimumVersion; public DependencyFlags Flags = DependencyFlags.HardDependency;
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; MinimumVersion = MinimumDependencyVersion; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata; public BaseUnityPlugin Instance;
        public IEnumerable<BepInDependency> Dependencies = Array.Empty<BepInDependency>();
    }

    public static partial class Paths
    {
        static string configPath;
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get => configPath ?? Path.Combine(BepInExRootPath, "config"); set => configPath = value; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        PluginInfo info; ManualLogSource logger; ConfigFile config;
        // The loader's part: the plug-in's entry in Chainloader.PluginInfos (made from [BepInPlugin] on first use).
        public PluginInfo Info => info ??= Chainloader.Attach(this);
        public ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata);
        public BaseUnityPlugin() { info = Chainloader.Attach(this); }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        // Stand-in only: lists a plug-in as loaded (without an instance), e.g. the options menu plug-in.
        public static PluginInfo Add(string guid, string name, string version) => PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
        public static PluginInfo Attach(BaseUnityPlugin plugin)
        {
            var meta = plugin.GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(plugin.GetType() + " has no [BepInPlugin]");
            if (!PluginInfos.TryGetValue(meta.GUID, out var info) || info.Instance && !ReferenceEquals(info.Instance, plugin))
                PluginInfos[meta.GUID] = info = new PluginInfo { Metadata = meta };
            info.Metadata = meta; info.Instance = plugin; info.Dependencies = plugin.GetType().GetCustomAttributes<BepInDependency>();
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) { lock (Console.Out) Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}"); }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
