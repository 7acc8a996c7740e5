// Replacement for the BepInEx loader's config system (BepInEx.Configuration), written from how the mod's files use
// it: a ConfigFile reads and writes its .cfg text file ([Section], description comments, "Key = value"), Bind hands
// out typed entries holding the file's value or the default, acceptable values bring a value into range, lines no
// Bind has claimed stay in OrphanedEntries and are written back on Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; two definitions with the same section and key are equal.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = Check(section, "section", "[]=");
            Key = Check(key, "key", "=");
        }

        /// <summary>Trims a name and refuses one the file format could not hold: empty, multi-line, or with one of bad.</summary>
        private static string Check(string name, string what, string bad)
        {
            if (name == null) throw new ArgumentNullException(what);
            name = name.Trim();
            if (name.Length == 0 || name.IndexOfAny(("\r\n" + bad).ToCharArray()) >= 0)
                throw new ArgumentException("A config " + what + " cannot be empty or contain line breaks or any of " + bad + ": '" + name + "'", what);
            return name;
        }

        public bool Equals(ConfigDefinition other)
        {
            return !ReferenceEquals(other, null) && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Section) * 397 ^ StringComparer.Ordinal.GetHashCode(Key);
        }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    /// <summary>Description text of a setting, the values it accepts (or null for any) and free tags for config managers.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    /// <summary>The values a setting accepts; Clamp turns any value into an accepted one.</summary>
    public abstract class AcceptableValueBase
    {
        internal Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        internal abstract object Clamp(object value);

        /// <summary>The comment line Save writes above the setting.</summary>
        internal abstract string ToDescriptionString();
    }

    /// <summary>Accepts min..max; a value outside is brought to the nearest bound.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T MinValue;
        private readonly T MaxValue;

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is greater than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
        }
    }

    /// <summary>Accepts only the listed values (exact match); any other value is replaced by the first one.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] AcceptableValues;

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        internal override object Clamp(object value)
        {
            if (value is T typed && AcceptableValues.Any(x => x.Equals(typed))) return value;
            return AcceptableValues[0];
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ConfigText.Write(x, typeof(T))));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    /// <summary>A bound setting without its type; ConfigEntry&lt;T&gt; is the typed one.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        /// <summary>The value as the file holds it.</summary>
        public string GetSerializedValue()
        {
            return ConfigText.Write(BoxedValue, SettingType);
        }

        /// <summary>Sets the value from file text; text that does not read as the setting's type leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (ConfigText.TryRead(value, SettingType, out parsed)) BoxedValue = parsed;
            else System.Console.Out.WriteLine("[Warning:    Config] " + ConfigFile.ConfigFilePath + ": [" + Definition.Section + "] " + Definition.Key + " = '" + value + "' is not a " + SettingType.Name + "; it stays " + GetSerializedValue() + ".");
        }

        /// <summary>Sets the value read from the file at Bind, without raising SettingChanged; false when the text does not read.</summary>
        internal bool LoadSerializedValue(string value)
        {
            object parsed;
            if (!ConfigText.TryRead(value, SettingType, out parsed)) return false;
            SetQuietly(parsed);
            return true;
        }

        internal abstract void SetQuietly(object value);

        internal abstract void RaiseSettingChanged(object sender, SettingChangedEventArgs args);

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues == null) return value;
            return (T)Description.AcceptableValues.Clamp(value);
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(this, sender);
        }

        /// <summary>The comment lines Save writes above "Key = value".</summary>
        internal void WriteDescription(StringBuilder text)
        {
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    text.Append("## ").AppendLine(line);
            text.Append("# Setting type: ").AppendLine(SettingType.Name);
            text.Append("# Default value: ").AppendLine(ConfigText.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    /// <summary>A bound setting of type T. Setting Value clamps it, raises SettingChanged and saves when SaveOnConfigSet is on.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override void SetQuietly(object value)
        {
            _typedValue = ClampValue((T)value);
        }

        internal override void RaiseSettingChanged(object sender, SettingChangedEventArgs args)
        {
            SettingChanged?.Invoke(sender, args);
        }
    }

    /// <summary>
    /// One .cfg file and the settings bound to it. The file is read when the ConfigFile is made and on Reload;
    /// values of keys not bound yet wait in OrphanedEntries (raw text) until a Bind claims them, and are written
    /// back by Save.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private bool _reloading;
        /// <summary>Section of the last setting in the file as last written or read, so Append knows whether it needs a header.</summary>
        private string _tailSection;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Lines of the file no Bind has claimed yet, as raw text. Non-public; the mod edits it by reflection.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { return _entries.Keys; }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return _entries[key]; }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            return _entries.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Forgets a bound setting; the next Save leaves it out and a later Bind of the key makes a new entry.</summary>
        public bool Remove(ConfigDefinition key)
        {
            return _entries.Remove(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// Returns the entry of this key: the one already bound (of the same type), else a new one holding the file's
        /// value (brought into the accepted values) or the default. The file is saved when it did not hold that value
        /// yet and SaveOnConfigSet is on; a key new to the file is added at its end, so binding many new keys does not
        /// rewrite the whole file each time (the next Save puts it in order).
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T).FullName + " cannot be stored in a config file.");
            if (configDescription != null && configDescription.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException("The acceptable values of [" + configDefinition.Section + "] " + configDefinition.Key + " are of type " + configDescription.AcceptableValues.ValueType.Name + ", the setting is " + typeof(T).Name + ".");
            ConfigEntryBase existing;
            if (_entries.TryGetValue(configDefinition, out existing))
            {
                var same = existing as ConfigEntry<T>;
                if (same == null) throw new ArgumentException("[" + configDefinition.Section + "] " + configDefinition.Key + " is already bound with type " + existing.SettingType.Name + ".");
                return same;
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            bool changed = true;
            string text;
            if (OrphanedEntries.TryGetValue(configDefinition, out text))
            {
                OrphanedEntries.Remove(configDefinition);
                changed = !entry.LoadSerializedValue(text) || entry.GetSerializedValue() != text;
            }
            if (changed && SaveOnConfigSet)
            {
                if (text == null && File.Exists(ConfigFilePath)) Append(entry);
                else Save();
            }
            return entry;
        }

        /// <summary>Reads the file again: bound settings take its values (raising SettingChanged where one changes), the rest become OrphanedEntries.</summary>
        public void Reload()
        {
            Dictionary<ConfigDefinition, string> values = Read();
            OrphanedEntries.Clear();
            _reloading = true;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                {
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(pair.Key, out entry)) entry.SetSerializedValue(pair.Value);
                    else OrphanedEntries[pair.Key] = pair.Value;
                }
            }
            finally
            {
                _reloading = false;
            }
        }

        /// <summary>Writes every bound setting (with its description) and every orphaned line, by section and key.</summary>
        public void Save()
        {
            var rows = new SortedDictionary<string, SortedDictionary<string, object>>(StringComparer.Ordinal);
            foreach (KeyValuePair<ConfigDefinition, string> pair in OrphanedEntries) Row(rows, pair.Key)[pair.Key.Key] = pair.Value;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in _entries) Row(rows, pair.Key)[pair.Key.Key] = pair.Value;
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }
            foreach (KeyValuePair<string, SortedDictionary<string, object>> section in rows)
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                text.AppendLine();
                foreach (KeyValuePair<string, object> row in section.Value)
                {
                    var entry = row.Value as ConfigEntryBase;
                    if (entry != null) entry.WriteDescription(text);
                    text.Append(row.Key).Append(" = ").AppendLine(entry != null ? entry.GetSerializedValue() : (string)row.Value);
                    text.AppendLine();
                }
                _tailSection = section.Key;
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Adds one setting at the end of the file, under a new [Section] line unless the file already ends in its section.</summary>
        private void Append(ConfigEntryBase entry)
        {
            var text = new StringBuilder();
            using (var file = new FileStream(ConfigFilePath, FileMode.Open, FileAccess.Read))
            {
                // A file edited by hand may lack its last line break.
                if (file.Length > 0)
                {
                    file.Seek(-1, SeekOrigin.End);
                    if (file.ReadByte() != '\n') text.AppendLine();
                }
            }
            if (entry.Definition.Section != _tailSection)
            {
                text.Append('[').Append(entry.Definition.Section).AppendLine("]");
                text.AppendLine();
            }
            entry.WriteDescription(text);
            text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
            text.AppendLine();
            File.AppendAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            _tailSection = entry.Definition.Section;
        }

        private static SortedDictionary<string, object> Row(SortedDictionary<string, SortedDictionary<string, object>> rows, ConfigDefinition definition)
        {
            SortedDictionary<string, object> section;
            if (!rows.TryGetValue(definition.Section, out section)) rows[definition.Section] = section = new SortedDictionary<string, object>(StringComparer.Ordinal);
            return section;
        }

        /// <summary>The "Key = value" lines of the file by section; comment lines (#) and lines without '=' are skipped.</summary>
        private Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    _tailSection = section;
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || string.IsNullOrEmpty(section)) continue;
                try
                {
                    values[new ConfigDefinition(section, line.Substring(0, eq))] = line.Substring(eq + 1).Trim();
                }
                catch (ArgumentException)
                {
                }
            }
            return values;
        }

        internal void OnSettingChanged(ConfigEntryBase entry, object sender)
        {
            if (SaveOnConfigSet && !_reloading) Save();
            var args = new SettingChangedEventArgs(entry);
            entry.RaiseSettingChanged(sender, args);
            SettingChanged?.Invoke(sender, args);
        }
    }

    /// <summary>How each setting type is written to and read from the file (invariant culture).</summary>
    internal static class ConfigText
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        internal static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal)
                   || type == typeof(UnityEngine.Vector2) || type == typeof(UnityEngine.Vector3) || type == typeof(UnityEngine.Color);
        }

        internal static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (value is UnityEngine.Vector2 v2) return Floats(v2.x, v2.y);
            if (value is UnityEngine.Vector3 v3) return Floats(v3.x, v3.y, v3.z);
            if (value is UnityEngine.Color c) return Floats(c.r, c.g, c.b, c.a);
            return Convert.ToString(value, Invariant);
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            try
            {
                if (type == typeof(string)) value = Unescape(text);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(UnityEngine.Vector2))
                {
                    float[] f = Floats(text, 2);
                    value = new UnityEngine.Vector2 { x = f[0], y = f[1] };
                }
                else if (type == typeof(UnityEngine.Vector3))
                {
                    float[] f = Floats(text, 3);
                    value = new UnityEngine.Vector3 { x = f[0], y = f[1], z = f[2] };
                }
                else if (type == typeof(UnityEngine.Color))
                {
                    float[] f = Floats(text, 4);
                    value = new UnityEngine.Color { r = f[0], g = f[1], b = f[2], a = f[3] };
                }
                else value = Convert.ChangeType(text, type, Invariant);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        private static string Floats(params float[] values)
        {
            return string.Join(", ", values.Select(x => x.ToString(Invariant)));
        }

        private static float[] Floats(string text, int count)
        {
            string[] parts = text.Split(',');
            if (parts.Length != count) throw new FormatException("Expected " + count + " numbers");
            return parts.Select(x => float.Parse(x.Trim(), NumberStyles.Float, Invariant)).ToArray();
        }

        /// <summary>A string is kept on its one line: backslash, line breaks and tabs are written as \\, \n, \r, \t.</summary>
        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return result.ToString();
        }
    }
}
