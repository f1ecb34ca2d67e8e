// Stand-in for BepInEx.Configuration: ConfigFile on a real .cfg file (Bind, Save, Reload, orphaned keys, change events), entries, descriptions, value ranges, the TOML value converter and KeyboardShortcut.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // This stub only rejects null; BepInEx also throws ArgumentException for a section or
            // key that contains characters such as =, [, ], quotes, a backslash, a tab or a line
            // break.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }
        public override bool IsValid(object value) => value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues is for a different type than the setting.");
            DefaultValue = ClampValue(defaultValue);
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // Text that cannot be read keeps the current value.
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                System.Console.Out.WriteLine($"[Warning: BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored: {e.Message}; text: {value}");
                return;
            }
            BoxedValue = parsed;
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = (T)DefaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// BepInEx's ConfigFile implements IDictionary of definitions to entries; this stub offers only
    /// enumeration, the indexer, ContainsKey, Keys and Remove.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly object ioLock = new object();
        private int holdSave;
        private bool binding;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return entries.Keys.ToList(); } }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (ioLock) return entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }

        public bool Remove(ConfigDefinition key)
        {
            bool removed;
            lock (ioLock) removed = entries.Remove(key) | OrphanedEntries.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> snapshot;
            lock (ioLock) snapshot = entries.ToList();
            return snapshot.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // An entry already bound under the same definition is returned as it is; a value found in the file for it is read now.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            ConfigEntry<T> entry;
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{configDefinition} is already bound with type {existing.SettingType}.");
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries.Add(configDefinition, entry);
                if (OrphanedEntries.TryGetValue(configDefinition, out var text))
                {
                    OrphanedEntries.Remove(configDefinition);
                    binding = true;
                    try { entry.SetSerializedValue(text); }
                    finally { binding = false; }
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again: bound entries take the file's text, unknown keys are kept as orphaned entries.
        public void Reload()
        {
            var values = new List<(ConfigDefinition definition, string text)>();
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                values.Add((new ConfigDefinition(section, line.Substring(0, split).Trim()), line.Substring(split + 1).Trim()));
            }
            holdSave++;
            try
            {
                lock (ioLock) OrphanedEntries.Clear();
                foreach (var (definition, text) in values)
                {
                    ConfigEntryBase entry;
                    lock (ioLock)
                        if (!entries.TryGetValue(definition, out entry)) { OrphanedEntries[definition] = text; continue; }
                    entry.SetSerializedValue(text);
                }
            }
            finally { holdSave--; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
                if (OwnerMetadata != null)
                {
                    text.WriteLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}");
                    text.WriteLine($"## Plugin GUID: {OwnerMetadata.GUID}");
                    text.WriteLine();
                }
                var rows = entries.Select(e => (e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                foreach (var group in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.WriteLine($"[{group.Key}]");
                    text.WriteLine();
                    foreach (var row in group)
                    {
                        row.entry?.WriteDescription(text);
                        text.WriteLine($"{row.Key.Key} = {row.value}");
                        text.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (binding) return;
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && holdSave == 0) Save();
        }
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// This stub accepts fewer types than BepInEx, which also converts byte, sbyte, short,
        /// ushort, uint, ulong, decimal, Vector2, Vector4 and Quaternion; binding one of those
        /// throws here.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(float)
            || type == typeof(double) || type.IsEnum || type == typeof(Vector3) || type == typeof(Color) || type == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case null: return string.Empty;
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(Invariant);
                case double d: return d.ToString(Invariant);
                case int i: return i.ToString(Invariant);
                case long l: return l.ToString(Invariant);
                case Enum e: return e.ToString();
                case Vector3 v: return string.Join(", ", v.x.ToString(Invariant), v.y.ToString(Invariant), v.z.ToString(Invariant));
                case Color c: return string.Join(", ", c.r.ToString(Invariant), c.g.ToString(Invariant), c.b.ToString(Invariant), c.a.ToString(Invariant));
                case KeyboardShortcut k: return k.ToString();
                default: throw new InvalidOperationException($"Cannot convert {valueType} to text.");
            }
        }

        // Throws FormatException (or the parser's own exception) on text that does not hold a value of the type.
        public static object ConvertToValue(string value, Type valueType)
        {
            value = (value ?? string.Empty).Trim();
            if (valueType == typeof(string))
            {
                var result = new StringBuilder();
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] != '\\' || i + 1 == value.Length) { result.Append(value[i]); continue; }
                    char next = value[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                return result.ToString();
            }
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, Invariant);
            if (valueType == typeof(long)) return long.Parse(value, NumberStyles.Integer, Invariant);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, Invariant);
            if (valueType == typeof(double)) return double.Parse(value, NumberStyles.Float, Invariant);
            if (valueType.IsEnum)
            {
                // This stub rejects a number with no named member unless the enum has the Flags
                // attribute; BepInEx parses enum text with a case-insensitive Enum.Parse and keeps
                // such a number.
                if (Enum.TryParse(valueType, value, true, out var parsed) && (valueType.IsDefined(typeof(FlagsAttribute), false) || Enum.IsDefined(valueType, parsed)))
                    return parsed;
                throw new FormatException($"'{value}' is not a value of {valueType.Name}.");
            }
            if (valueType == typeof(Vector3))
            {
                var p = Floats(value, 3);
                return new Vector3(p[0], p[1], p[2]);
            }
            if (valueType == typeof(Color))
            {
                var p = Floats(value, 4);
                return new Color(p[0], p[1], p[2], p[3]);
            }
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            throw new InvalidOperationException($"Cannot convert text to {valueType}.");
        }

        private static float[] Floats(string value, int count)
        {
            var parts = value.Split(',');
            if (parts.Length != count) throw new FormatException($"Expected {count} comma-separated numbers.");
            return parts.Select(p => float.Parse(p.Trim(), NumberStyles.Float, Invariant)).ToArray();
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? string.Empty : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        // "G + LeftShift": the main key first, then the modifiers; empty text is the empty shortcut.
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            // On a name that is not a key, this stub throws, so SetSerializedValue keeps the
            // current shortcut; BepInEx's reader logs an error and returns the empty shortcut
            // instead, which then becomes the setting's value.
            var keys = text.Split('+').Select(part =>
            {
                string name = part.Trim();
                if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                    throw new FormatException($"'{name}' is not a key name.");
                return key;
            }).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);
    }
}
