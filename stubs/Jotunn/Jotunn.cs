// Stand-in for Jotunn's top-level helpers: Main.ModGuid, Logger, ZNetExtension.IsAdmin, ConfigEntryBase.IsSyncable, the sync event args, the network-compatibility attribute and ConfigFileWatcher; plus the ConfigurationManagerAttributes class mods ship.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

/// <summary>
/// Only IsAdminOnly is here, while the ConfigurationManagerAttributes class that mods ship also
/// carries the other display fields, such as Category, Order and Browsable.
/// </summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>Host entry: the game process ends, so every manager forgets what mods registered.</summary>
        public static void Unload()
        {
            Managers.PrefabManager.Unload(); Managers.ItemManager.Unload(); Managers.CreatureManager.Unload();
            Managers.CommandManager.Unload(); Managers.SkillManager.Unload(); Managers.LocalizationManager.Unload();
            Managers.InputManager.Unload(); Managers.GUIManager.Unload(); Managers.RenderManager.Unload();
            Managers.SynchronizationManager.Unload();
        }
    }

    /// <summary>
    /// Only LogWarning exists in this stub; Jotunn's Logger also has LogInfo, LogDebug, LogError
    /// and the other levels.
    /// </summary>
    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");
        public static void LogWarning(object data) => Source.LogWarning(data);
    }

    public static class ZNetExtension
    {
        // Server and local client run in one process, so the only admin is the local peer.
        public static bool IsAdmin(this ZNet znet, long uid) => znet && uid == ZNet.GetUID();
    }

    public static class ConfigEntryBaseExtension
    {
        public static bool IsSyncable(this ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tag => tag.IsAdminOnly == true);
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization, HashSet<string> updatedPluginGUIDs)
        {
            InitialSynchronization = initialSynchronization; UpdatedPluginGUIDs = updatedPluginGUIDs;
        }
        public bool InitialSynchronization { get; }
        public HashSet<string> UpdatedPluginGUIDs { get; }
    }
}

namespace Jotunn.Extensions
{
    // The BepInPlugin metadata of the plug-in class in an assembly (the mod a registration comes from).
    internal static class PluginMetadata
    {
        internal static BepInPlugin Of(Assembly assembly) =>
            assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .Select(t => t.GetCustomAttribute<BepInPlugin>()).FirstOrDefault(a => a != null);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    // Polls the .cfg file's size and write time; reloadDelay ms after the last change it reloads the ConfigFile
    // and raises OnConfigFileReloaded (on a timer thread).
    public sealed class ConfigFileWatcher
    {
        private const int PollMilliseconds = 200;
        private readonly ConfigFile config;
        private readonly int reloadDelay;
        private readonly Timer timer;
        private (DateTime, long) lastSeen;
        private DateTime? reloadAt;
        private int polling;

        public ConfigFileWatcher(ConfigFile config, int reloadDelay = 1000)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.reloadDelay = Math.Max(0, reloadDelay);
            lastSeen = Stamp();
            timer = new Timer(_ => Poll(), null, PollMilliseconds, PollMilliseconds);
        }

        public event Action OnConfigFileReloaded;

        private (DateTime, long) Stamp()
        {
            var file = new FileInfo(config.ConfigFilePath);
            return file.Exists ? (file.LastWriteTimeUtc, file.Length) : (DateTime.MinValue, -1);
        }

        private void Poll()
        {
            if (Interlocked.Exchange(ref polling, 1) != 0) return;
            try
            {
                var now = Stamp();
                if (now != lastSeen) { lastSeen = now; reloadAt = DateTime.UtcNow.AddMilliseconds(reloadDelay); }
                if (reloadAt is DateTime due && DateTime.UtcNow >= due && now.Item2 >= 0)
                {
                    reloadAt = null;
                    config.Reload();
                    OnConfigFileReloaded?.Invoke();
                }
            }
            catch (Exception e) { Logger.LogWarning("Config file watcher: " + e.Message); }
            finally { Volatile.Write(ref polling, 0); }
        }
    }
}
