// Stand-in for BepInEx's plug-in side: BaseUnityPlugin, the plug-in attributes, Paths, UnityInput, Chainloader/PluginInfo and ManualLogSource.
// Host entry: set Paths.BepInExRootPath (default <temp>/UtilitySorcery/BepInEx) before a plug-in first touches Config;
// ConfigPath and PluginPath are the "config" and "plugins" folders under it. A plug-in registers itself in Chainloader.PluginInfos when it is constructed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID; MinimumVersion = new Version(MinimumDependencyVersion);
        }
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "UtilitySorcery", "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        /// <summary>
        /// This stub creates the config file on first access, with saveOnInit true, so a missing
        /// file is written at once; BepInEx builds it in the plug-in constructor with saveOnInit
        /// false.
        /// </summary>
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata);
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);
    }

    public sealed class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();
        public bool GetKey(KeyCode key) => Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        public bool GetMouseButton(int button) => Input.GetMouseButton(button);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        /// <summary>
        /// This stub writes straight to standard output; BepInEx's ManualLogSource instead raises
        /// an event that the registered log listeners handle.
        /// </summary>
        public void Log(LogLevel level, object data) => System.Console.Out.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
