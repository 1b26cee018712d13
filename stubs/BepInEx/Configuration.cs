/*
 * Stand-in for BepInEx 5's configuration types. A ConfigFile keeps its bound entries and writes and
 * reads them as a .cfg text file: "[Section]" headers, "## description" and "# ..." comment lines and
 * "Key = value" lines, values in the invariant culture. Setting an entry's value runs its
 * AcceptableValues' Clamp first and, when the value changed, raises the entry's and the file's
 * SettingChanged events and saves the file when SaveOnConfigSet is on. Reload reads the file again
 * and sets every bound entry from it the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Unlike BepInEx, which throws for a null section or key and for one with leading or
        /// trailing whitespace or characters such as '=', '[', ']' or a newline, this stub accepts
        /// any section and key.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section; Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes "" in this stub, where BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>What values a setting accepts; Clamp brings a value into it.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()).ToArray());
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>One bound setting, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // BepInEx throws ArgumentException here when AcceptableValues is for a type other than
            // the setting's; this stub does not check, so such a mismatch surfaces only later as
            // an InvalidCastException in ClampValue.
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        /// <summary>The entry's block in the .cfg: description, type, default and range comments, then "Key = value".</summary>
        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For enum settings, BepInEx also writes "# Acceptable values:" with the enum's names,
            // plus a note on combining values when the enum has [Flags]; this stub writes neither.
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    /// <summary>One bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Clamped by AcceptableValues; a change raises the events.</summary>
        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>Turns setting values into the .cfg's text and back, in the invariant culture.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            // BepInEx escapes strings (backslashes, quotes, newlines, tabs) when writing and
            // unescapes them when reading; this stub writes and reads them raw, so a string
            // holding a newline does not survive Save and Reload.
            if (value == null) return "";
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (valueType == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            // BepInEx throws for a type that has no registered converter, and Bind refuses such a
            // type; this stub tries Convert.ChangeType for any type.
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A plug-in's settings and their .cfg file.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file for settings that are not bound yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When on, every change of a value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;

        /// <summary>
        /// Binds a setting: the same entry again for a definition bound before; else a new entry,
        /// taking its value from the file when the file holds it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.TryGetValue(definition, out var text))
                {
                    entry.SetSerializedValue(text);
                    _orphans.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file and sets each bound entry from it; unbound values are kept for a later Bind.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    var split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    var definition = new ConfigDefinition(section, split[0].Trim());
                    var value = split[1].Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
            // BepInEx catches and logs an exception thrown by each ConfigReloaded handler; here
            // such an exception propagates to the caller of Reload.
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound entry (and every unbound value read before) to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null) Directory.CreateDirectory(directory);
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                        writer.WriteLine();
                    }
                    var all = _entries.Select(e => new { e.Key, Entry = e.Value, Text = (string)null })
                        .Concat(_orphans.Select(o => new { o.Key, Entry = (ConfigEntryBase)null, Text = o.Value }));
                    foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + group.Key + "]");
                        foreach (var item in group)
                        {
                            writer.WriteLine();
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Text));
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>Raises SettingChanged and, when SaveOnConfigSet is on, saves.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            // BepInEx saves first and then calls each SettingChanged handler, logging any
            // exception a handler throws; here handlers run before the save, and a handler that
            // throws stops the save and propagates out of the Value setter.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
            if (SaveOnConfigSet) Save();
        }
    }
}
