// Stand-in for the BepInEx plugin loader's settings (BepInEx.Configuration): a .cfg text file of
// [Section] blocks with "Key = value" lines, each preceded by its description, type and default as
// '#' comments. Bound entries hold typed values; setting one saves the file and raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives: its section and its key.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("Empty section", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Empty key", nameof(key));
            foreach (char c in "=\n\t\\\"'[]")
            {
                if (section.IndexOf(c) >= 0 || key.IndexOf(c) >= 0)
                    throw new ArgumentException($"Invalid character '{c}' in [{section}] {key}");
            }
            // Surrounding whitespace is trimmed away here, whereas BepInEx's ConfigDefinition
            // throws an ArgumentException for a section or key that starts or ends with
            // whitespace.
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other)
            => other is not null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Text shown above a setting in the file and in menus.</summary>
    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description ?? string.Empty;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    /// <summary>A bound setting whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        /// <summary>The value as written in the file.</summary>
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Reads a value as written in the file; text that does not parse leaves the value unchanged.</summary>
        public void SetSerializedValue(string value)
        {
            // Text that does not parse is dropped silently here, whereas BepInEx logs a warning
            // that the value could not be parsed and will be ignored.
            if (TomlTypeConverter.TryConvertToValue(value, SettingType, out object parsed))
                BoxedValue = parsed;
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)\n");
            }
        }
    }

    /// <summary>A bound setting of type <typeparamref name="T"/>.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised after <see cref="Value"/> changed (by code, by a menu or by <see cref="ConfigFile.Reload"/>).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // No acceptable-value range or list is applied before this comparison, since this
                // stub's ConfigDescription carries none; BepInEx first clamps the new value
                // through the description's AcceptableValues.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnEntryChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        /// <summary>Sets the value read at bind time, before anyone can listen.</summary>
        internal void SetSilently(T value) => _value = value;

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    /// <summary>A .cfg file and the settings bound to it.</summary>
    public class ConfigFile
    {
        private readonly object _sync = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bind order, which is also the order of Keys and of each section in the file.
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        // Values read from the file for keys that nothing has bound (yet); kept on save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly string _header;

        public string ConfigFilePath { get; }

        /// <summary>When true (default), each change of a value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (owner != null)
                _header = $"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n";
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Definitions of the bound settings, in bind order.</summary>
        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_sync) return _order.ToList(); }
        }

        public int Count
        {
            get { lock (_sync) return _order.Count; }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_sync) return _entries[key]; }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_sync) return _entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Binds a setting: the same definition always returns the same entry; a new entry takes the
        /// value found in the file, or the default, and the file is written with it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config file");
            ConfigEntry<T> entry;
            lock (_sync)
            {
                if (_entries.TryGetValue(definition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}");
                }
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (_orphans.TryGetValue(definition, out var raw))
                {
                    if (TomlTypeConverter.TryConvertToValue(raw, typeof(T), out object parsed)) entry.SetSilently((T)parsed);
                    _orphans.Remove(definition);
                }
                _entries.Add(definition, entry);
                _order.Add(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound settings take the values found (raising SettingChanged where they differ).</summary>
        public void Reload()
        {
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            // No file yet: nothing to read, the values stay as they are.
            if (!File.Exists(ConfigFilePath)) return;
            lock (_sync)
            {
                string section = null;
                foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section == null) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); }
                    catch (ArgumentException) { continue; }
                    read.Add(new KeyValuePair<ConfigDefinition, string>(def, value));
                }
                // Nothing here signals that a reload has finished, whereas BepInEx's ConfigFile
                // raises its ConfigReloaded event once the file has been read.
                _orphans.Clear();
                foreach (var pair in read)
                    if (!_entries.ContainsKey(pair.Key)) _orphans[pair.Key] = pair.Value;
            }
            // Outside the lock: SettingChanged handlers may bind or read other entries. A value that
            // changes (read, or corrected by a handler) is saved as at start.
            foreach (var pair in read)
            {
                ConfigEntryBase entry;
                lock (_sync) _entries.TryGetValue(pair.Key, out entry);
                entry?.SetSerializedValue(pair.Value);
            }
        }

        /// <summary>Writes every bound setting (with its description) and every unbound value read from the file.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            lock (_sync)
            {
                if (_header != null) sb.Append(_header).Append('\n');
                var sections = new List<string>();
                foreach (var def in _order.Concat(_orphans.Keys))
                    if (!sections.Contains(def.Section)) sections.Add(def.Section);
                sections.Sort(StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n");
                    foreach (var def in _order.Where(d => d.Section == section))
                    {
                        var entry = _entries[def];
                        sb.Append('\n');
                        entry.WriteDescription(sb);
                        sb.Append(def.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                        sb.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                    sb.Append('\n');
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnEntryChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>Text form of the setting types: invariant culture numbers, true/false, enum names.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these types and enums convert in this stub; BepInEx's TomlTypeConverter also
        /// handles Unity types such as Color, Vector3 and Quaternion, and lets plugins register
        /// their own converters.
        /// </summary>
        private static readonly Type[] Simple =
        {
            typeof(string), typeof(bool), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(short), typeof(ushort),
            typeof(byte), typeof(sbyte), typeof(float), typeof(double), typeof(decimal),
        };

        public static bool CanConvert(Type type) => type.IsEnum || Array.IndexOf(Simple, type) >= 0;

        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryConvertToValue(string text, Type type, out object value)
        {
            value = null;
            text = text?.Trim() ?? string.Empty;
            try
            {
                if (type == typeof(string)) { value = Unescape(text); return true; }
                if (type == typeof(bool))
                {
                    if (!bool.TryParse(text, out bool b)) return false;
                    value = b;
                    return true;
                }
                if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                    return true;
                }
                if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                {
                    value = Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                    return true;
                }
                value = Convert.ChangeType(long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
