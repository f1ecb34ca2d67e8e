/*
 * Keeps a running BepInEx configuration in step with its file and with server synchronization,
 * without registering content again. File-change notices and commands only raise a request, which
 * Tick turns into a debounced Reload. Reload validates the text with ConfigReloadValidation.Parse
 * and then loads it. ApplyChanges compares each entry against the applied snapshot and passes the
 * changed definitions to the apply callback. Setting and sync events only mark the service dirty,
 * so the work happens on a later Tick, and Restart-timed entries are held at their active values
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ElbeTec.Core;

/// <summary>
/// The owner must call Tick regularly on Unity's main thread, because it reads Time, and must
/// dispose the service to unhook its events.
/// </summary>
internal sealed class ConfigReloadService : IDisposable
{
    private readonly ConfigFile config;
    private readonly ManualLogSource log;
    private readonly Action<IReadOnlyCollection<ConfigDefinition>> apply;
    private readonly ConfigFileWatcher watcher;
    /// <summary>
    /// Holds the values last passed to apply, or taken at startup, for every entry present at
    /// construction. Change detection and restart preservation compare against it.
    /// </summary>
    private readonly Dictionary<ConfigDefinition, object> applied = new();
    /// <summary>
    /// Startup values of Restart-timed entries that can sync, kept so they can become the baseline
    /// again once server-supplied values stop applying.
    /// </summary>
    private readonly Dictionary<ConfigDefinition, object> localLayout = new();
    /// <summary>
    /// Non-zero when a reload was requested; it is an int so Interlocked can set and consume it
    /// across threads.
    /// </summary>
    private int requested;
    private bool dirty;
    /// <summary>
    /// loading blocks re-entry into Reload and stops Tick from applying during a load; disposed
    /// stops all further work.
    /// </summary>
    private bool loading, disposed;
    /// <summary>
    /// Realtime deadline of a pending debounced reload, or 0 when none is pending.
    /// </summary>
    private float reloadAt;
    /// <summary>
    /// Text of the last successful read; an unforced reload of identical text is skipped.
    /// </summary>
    private string? lastContent;
    private int retries;
    /// <summary>
    /// Set on a client once synchronized values arrive for the GUID checked in Synchronized.
    /// </summary>
    private bool receivedServerConfig;

    internal ConfigReloadService(
        ConfigFile config,
        ManualLogSource log,
        Action<IReadOnlyCollection<ConfigDefinition>> apply)
    {
        this.config = config;
        this.log = log;
        this.apply = apply;

        // Correcting startup values must not save the file, so automatic saving stays off for the
        // loop and is restored even if it throws.
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            foreach (var pair in config)
            {
                // An invalid startup value falls back to its default instead of aborting, and that
                // default becomes the applied baseline.
                if (!ConfigReloadValidation.Valid(pair.Value, pair.Value.BoxedValue))
                {
                    log.LogWarning($"Invalid startup setting {pair.Key}; using its existing default.");
                    pair.Value.BoxedValue = pair.Value.DefaultValue;
                }
                applied.Add(pair.Key, pair.Value.BoxedValue);
                if (ConfigReloadValidation.Timing(pair.Key) == ConfigApplyTiming.Restart
                    && pair.Value.IsSyncable())
                    localLayout.Add(pair.Key, pair.Value.BoxedValue);
            }
        }
        finally { config.SaveOnConfigSet = save; }

        // Handlers are attached after the snapshot, so the corrections above do not mark the
        // service dirty.
        config.SettingChanged += SettingChanged;
        config.ConfigReloaded += ConfigReloaded;
        SynchronizationManager.OnConfigurationSynchronized += Synchronized;
        try
        {
            // A second ConfigFile on the same path only feeds the watcher and never saves. Its
            // reload notice only raises a request and leaves the actual read to Tick.
            var monitor = new ConfigFile(config.ConfigFilePath, false) { SaveOnConfigSet = false };
            watcher = new ConfigFileWatcher(monitor, 0);
            watcher.OnConfigFileReloaded += RequestReload;
            log.LogInfo("Config hot reload enabled (Jotunn ConfigFileWatcher; 500 ms debounce). " +
                "sorcery config reload forces a read.");
        }
        catch (Exception exception)
        {
            // Without a watcher, watcher stays null, which Dispose allows for; reloads then happen
            // only through explicit calls.
            log.LogWarning("Config file watching unavailable; use sorcery config reload: " + exception);
        }
    }

    /// <summary>
    /// Repeated calls before the next Tick collapse into one request.
    /// </summary>
    internal void RequestReload() => Interlocked.Exchange(ref requested, 1);

    /// <summary>
    /// The order matters. The session-end check runs before any reload, so that reload compares
    /// against restored startup values. Pending dirty changes go last, so a reload's own apply has
    /// already cleared them.
    /// </summary>
    internal void Tick()
    {
        if (disposed) return;
        // A client that held server values is now offline or hosting. Restart entries return to
        // their startup values, and lastContent is cleared so the next read is not skipped as
        // unchanged.
        if (receivedServerConfig
            && (!ZNet.instance || ZNet.instance.IsServer()))
        {
            foreach (var value in localLayout)
                applied[value.Key] = value.Value;
            receivedServerConfig = false;
            dirty = true;
            lastContent = null;
        }
        // Each new request pushes the deadline back; requests at t=10.0 and t=10.3 give one reload
        // at t=10.8.
        if (Interlocked.Exchange(ref requested, 0) != 0)
        {
            reloadAt = Time.realtimeSinceStartup + 0.5f;
            retries = 0;
        }
        if (reloadAt > 0f && Time.realtimeSinceStartup >= reloadAt)
        {
            // Cleared before Reload, because a failed read may set a new retry deadline.
            reloadAt = 0f;
            Reload(false);
        }
        if (dirty && !loading)
        {
            // A failure is logged, not rethrown, so Tick keeps running; dirty is already cleared,
            // so it is not retried automatically.
            try { ApplyChanges("settings/synchronization"); }
            catch (Exception exception)
            {
                log.LogError("Configuration values changed, but applying them to a running system failed. Retry sorcery config reload: " + exception);
            }
        }
    }

    /// <summary>
    /// Returns true when the file was applied or found unchanged, false when skipped or rejected. A
    /// forced call cancels any pending timed reload and never skips identical text.
    /// </summary>
    internal bool Reload(bool force)
    {
        if (disposed || loading) return false;
        if (force)
        {
            Interlocked.Exchange(ref requested, 0);
            reloadAt = 0f;
            retries = 0;
        }
        loading = true;
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        // Snapshot of every value, so a failure puts the whole configuration back.
        var previous = config.Keys.ToDictionary(key => key, key => config[key].BoxedValue);
        try
        {
            // With only read sharing allowed, the open fails with IOException while another
            // process holds the file for writing, which leads to the retry below.
            using (var stream = new FileStream(config.ConfigFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream))
            {
                string content = reader.ReadToEnd();
                if (!force && content == lastContent) return true;
                bool client = ZNet.instance && !ZNet.instance.IsServer();
                var parsed = ConfigReloadValidation.Parse(
                    content, config, entry => !client || !entry.IsSyncable());
                if (client)
                {
                    foreach (var pair in parsed)
                        (config[pair.Key] as ConfigEntryBase)!.BoxedValue = pair.Value;
                    PreserveRestartSettings();
                    log.LogInfo("Config reload: client-local settings only; server-authoritative settings retained.");
                }
                else
                    config.Reload();
                // Recorded only once the values are in place, so rejected text is read again on
                // the next request.
                lastContent = content;
            }
            retries = 0;
            // If the apply callback throws, the general handler below restores the previous
            // values.
            ApplyChanges(force ? "command" : "file");
            return true;
        }
        catch (IOException exception)
        {
            Restore(previous);
            log.LogWarning("Config reload rejected; previous settings retained: " + exception.Message);
            // Only unforced reloads retry, up to three times at 0.5 s spacing; after that, a new
            // request is needed.
            if (!force && ++retries <= 3) reloadAt = Time.realtimeSinceStartup + 0.5f;
            return false;
        }
        catch (InvalidDataException exception)
        {
            // Bad content is not retried; the next request or forced reload reads the file again.
            Restore(previous);
            log.LogWarning("Config reload rejected; previous settings retained: " + exception.Message);
            return false;
        }
        catch (Exception exception)
        {
            Restore(previous);
            log.LogError("Config reload failed; previous settings retained: " + exception);
            return false;
        }
        finally
        {
            // Also runs on the early return for unchanged text.
            config.SaveOnConfigSet = save;
            loading = false;
        }
    }

    /// <summary>
    /// Writing back raises SettingChanged for each entry, so dirty is cleared afterwards to keep
    /// the restored state from being applied as a change.
    /// </summary>
    private void Restore(Dictionary<ConfigDefinition, object> values)
    {
        foreach (var pair in values)
            (config[pair.Key] as ConfigEntryBase)!.BoxedValue = pair.Value;
        dirty = false;
    }

    private void SettingChanged(object? sender, SettingChangedEventArgs args) => dirty = true;
    private void ConfigReloaded(object? sender, EventArgs args)
    {
        PreserveRestartSettings();
        dirty = true;
    }

    /// <summary>
    /// Reverts each Restart-timed entry whose live value differs from its applied one, while the
    /// file keeps the new value for the next start. For example, AbilityCount applied as 0 and read
    /// as 2 goes back to 0 with a warning.
    /// </summary>
    private void PreserveRestartSettings()
    {
        foreach (var pair in config)
        {
            if (ConfigReloadValidation.Timing(pair.Key) == ConfigApplyTiming.Restart
                && !Equals(pair.Value.BoxedValue, applied[pair.Key]))
            {
                log.LogWarning($"Config {pair.Key} requires restart; active value retained. Saved value will be read on restart.");
                pair.Value.BoxedValue = applied[pair.Key];
            }
        }
    }

    private void Synchronized(object? sender, ConfigurationSynchronizationEventArgs args)
    {
        if (!args.UpdatedPluginGUIDs.Contains("torrorex.utilitysorcery")) return;
        if (ZNet.instance && !ZNet.instance.IsServer()) receivedServerConfig = true;
        // On the first sync, restart entries adopt the server values as their baseline, so they
        // are kept, not reverted, and are not reported as changed.
        if (args.InitialSynchronization)
        {
            foreach (var pair in config)
                if (ConfigReloadValidation.Timing(pair.Key) == ConfigApplyTiming.Restart)
                    applied[pair.Key] = pair.Value.BoxedValue;
        }
        dirty = true;
    }

    /// <summary>
    /// dirty is cleared first and again in finally, because the corrections below raise
    /// SettingChanged.
    /// </summary>
    private void ApplyChanges(string source)
    {
        dirty = false;
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            PreserveRestartSettings();
            var changed = new List<ConfigDefinition>();
            foreach (var pair in config)
            {
                // An invalid live value reverts to the applied value, so it is not counted as
                // changed.
                if (!ConfigReloadValidation.Valid(pair.Value, pair.Value.BoxedValue))
                {
                    log.LogWarning($"Invalid setting {pair.Key}; previous value retained.");
                    pair.Value.BoxedValue = applied[pair.Key];
                }
                if (!Equals(pair.Value.BoxedValue, applied[pair.Key]))
                    changed.Add(pair.Key);
            }
            // Applied is updated only after the callback returns, so a callback that throws leaves
            // those entries still counted as changed.
            apply.Invoke(changed);
            foreach (var key in changed)
            {
                applied[key] = config[key].BoxedValue;
                log.LogDebug($"Config applied {key} ({ConfigReloadValidation.Timing(key)}).");
            }
            // Restart entries were reverted above and never appear in changed, so only these two
            // timings are counted.
            int immediate = changed.Count(key => ConfigReloadValidation.Timing(key) == ConfigApplyTiming.Immediate);
            int next = changed.Count(key => ConfigReloadValidation.Timing(key) == ConfigApplyTiming.NextAction);
            log.LogInfo($"Config applied ({source}): immediate={immediate}, next action={next}. " +
                "Prefabs/content were not registered again.");
        }
        finally
        {
            config.SaveOnConfigSet = save;
            dirty = false;
        }
    }

    /// <summary>
    /// Idempotent; once disposed, Tick and Reload do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (watcher != null) watcher.OnConfigFileReloaded -= RequestReload;
        config.SettingChanged -= SettingChanged;
        config.ConfigReloaded -= ConfigReloaded;
        SynchronizationManager.OnConfigurationSynchronized -= Synchronized;
    }
}

internal static class ConfigReloadValidation
{
    /// <summary>
    /// Only Debug.AbilityCount is Restart. The other listed entries are NextAction and everything
    /// else is Immediate; &amp;&amp; binds tighter than ||. For example, Shift.Cooldown and
    /// Vfx.ShiftVfxScale give NextAction, while Recall.Enabled and Progression.DebugMode give
    /// Immediate.
    /// </summary>
    internal static ConfigApplyTiming Timing(ConfigDefinition definition) =>
        definition.Section == "Debug" && definition.Key == "AbilityCount"
            ? ConfigApplyTiming.Restart
            : definition.Section == "Recall" && definition.Key != "Enabled"
            || definition.Section == "Suspension"
                && (definition.Key == "ActivationHoldSeconds" || definition.Key == "UnlockCost")
            || definition.Section == "QuickThrow"
                && definition.Key != "Enabled" && definition.Key != "EnableVfx"
            || definition.Section is "Impulse" or "Shift" or "Vfx" or "Audio"
            || definition.Section == "RunicBear"
                && definition.Key != "PassiveVfxEnabled"
                && definition.Key != "StoneRingSlowEnabled"
                && definition.Key != "StoneRingSlowVfxEnabled"
            || definition.Section == "MarkAbilityReaction"
                && definition.Key is "InstantDuration" or "ActiveColor"
            ? ConfigApplyTiming.NextAction
            : ConfigApplyTiming.Immediate;

    /// <summary>
    /// Rejects NaN or infinite floats, including any Vector3 or Color component, and then applies
    /// the entry's acceptable range if it has one.
    /// </summary>
    internal static bool Valid(ConfigEntryBase entry, object? value)
    {
        if (value is float number && (float.IsNaN(number) || float.IsInfinity(number)))
            return false;
        if (value is Vector3 vector
            && (!Finite(vector.x) || !Finite(vector.y) || !Finite(vector.z)))
            return false;
        if (value is Color color
            && (!Finite(color.r) || !Finite(color.g) || !Finite(color.b) || !Finite(color.a)))
            return false;
        return entry.Description.AcceptableValues == null
            || entry.Description.AcceptableValues.IsValid(value);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Reads BepInEx-style text into typed values without touching the entries, throwing
    /// InvalidDataException on any malformed, unreadable, duplicate or out-of-range line.
    /// </summary>
    internal static Dictionary<ConfigDefinition, object?> Parse(
        string text, ConfigFile file, Func<ConfigEntryBase, bool> include)
    {
        var values = new Dictionary<ConfigDefinition, object?>();
        // Keys that appear before any header belong to the empty section.
        string section = "";
        using (var reader = new StringReader(text))
            for (string? raw; (raw = reader.ReadLine()) != null;)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    if (!line.EndsWith("]", StringComparison.Ordinal))
                        throw new InvalidDataException("Malformed config section.");
                    // "[A" with no closing bracket throws; "[Shift]" sets section to Shift.
                    section = line.Substring(1, line.Length - 2); continue;
                }
                int delimiter = line.IndexOf('=');
                if (delimiter < 0)
                    throw new InvalidDataException($"Malformed config line in [{section}].");
                // The first '=' splits the line, so "Key = a=b" gives key Key and value a=b.
                var definition = new ConfigDefinition(section, line.Substring(0, delimiter).Trim());
                // Unknown keys and excluded entries are skipped before the duplicate check, so
                // only duplicates of included keys are rejected.
                if (!file.ContainsKey(definition)) continue;
                var entry = file[definition];
                if (!include(entry)) continue;
                if (values.ContainsKey(definition))
                    throw new InvalidDataException($"Duplicate setting: {definition}");
                object? parsed;
                try { parsed = TomlTypeConverter.ConvertToValue(
                    line.Substring(delimiter + 1).Trim(), entry.SettingType); }
                catch (Exception exception)
                { throw new InvalidDataException($"Cannot read {definition}.", exception); }
                if (!Valid(entry, parsed))
                    throw new InvalidDataException($"Invalid/out-of-range setting: {definition}");
                values.Add(definition, parsed);
            }
        // Cross-field rule: the minimum must stay below the maximum, using the parsed value or the
        // live one. A file minimum of 5 against a live maximum of 4 rejects the whole text.
        var minimum = new ConfigDefinition("RunicBear", "StoneRingMinDistance");
        var maximum = new ConfigDefinition("RunicBear", "StoneRingMaxDistance");
        if (file.ContainsKey(minimum) && file.ContainsKey(maximum)
            && (float)(values.TryGetValue(minimum, out var min) ? min : file[minimum].BoxedValue)
                >= (float)(values.TryGetValue(maximum, out var max) ? max : file[maximum].BoxedValue))
            throw new InvalidDataException("RunicBear StoneRingMaxDistance must exceed StoneRingMinDistance.");
        return values;
    }
}
