// Stand-in for BepInEx.Configuration: config files in the .cfg format, entries, descriptions, acceptable values and value converters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        private static void Check(string value, string what)
        {
            if (value == null) throw new ArgumentNullException(what);
            if (value.Trim() != value) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", what);
            if (value.IndexOfAny(InvalidChars) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", what);
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => obj is ConfigDefinition other && Equals(other);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? ReferenceEquals(b, null);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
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
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public virtual void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\r\n", "\n").Replace("\n", "\n## ").Replace("\n", writer.NewLine));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.GetCustomAttributes(typeof(FlagsAttribute), true).Any())
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly object ioLock = new object();
        private readonly BepInPlugin ownerMetadata;
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected internal Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        protected internal Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(x => x.Name))}");
            lock (ioLock)
            {
                // Binding a definition already bound with another type throws
                // InvalidOperationException naming the existing type in this stub. BepInEx casts
                // the stored entry to ConfigEntry<T> instead, so the same mistake there surfaces
                // as an InvalidCastException.
                if (Entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"The setting {configDefinition} is already bound with the type {existing.SettingType.Name}");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var stored))
                {
                    bool was = loading;
                    loading = true;
                    try { entry.SetSerializedValue(stored); }
                    finally { loading = was; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    string key = line.Substring(0, split).Trim();
                    string value = line.Substring(split + 1).Trim();
                    try { OrphanedEntries[new ConfigDefinition(section, key)] = value; }
                    catch (ArgumentException e) { Log.LogWarning($"Config line \"{line}\" in {ConfigFilePath} was skipped: {e.Message}"); }
                }

                bool was = loading;
                loading = true;
                try
                {
                    foreach (var pair in Entries)
                    {
                        if (!OrphanedEntries.TryGetValue(pair.Key, out var value)) continue;
                        pair.Value.SetSerializedValue(value);
                        OrphanedEntries.Remove(pair.Key);
                    }
                }
                finally { loading = was; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
                if (ownerMetadata != null)
                {
                    text.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                    text.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                    text.WriteLine();
                }

                var all = Entries.Select(x => (def: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    text.WriteLine("[" + section.Key + "]");
                    foreach (var item in section.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                    {
                        text.WriteLine();
                        item.entry?.WriteDescription(text);
                        text.WriteLine(item.def.Key + " = " + item.value);
                    }
                    text.WriteLine();
                }

                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !loading) Save();
        }
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>();

        /// <summary>
        /// Only strings, bools, the listed numeric types, enums, KeyboardShortcut and Color get
        /// converters in this stub. BepInEx also registers converters for Unity's Vector2, Vector3,
        /// Vector4 and Quaternion, so binding a setting of one of those types throws
        /// ArgumentException here but works in BepInEx.
        /// </summary>
        static TomlTypeConverter()
        {
            // Reading a string here always unescapes it. BepInEx's own string converter instead
            // returns a value that looks like an unescaped Windows path (a drive letter, a colon
            // and a single backslash) as it stands, so such a path keeps its backslashes there but
            // may lose or change characters here.
            AddConverter(typeof(string), new TypeConverter
            {
                ConvertToString = (obj, type) => Escape((string)obj),
                ConvertToObject = (str, type) => Unescape(str)
            });
            AddConverter(typeof(bool), new TypeConverter
            {
                ConvertToString = (obj, type) => ((bool)obj).ToString().ToLowerInvariant(),
                ConvertToObject = (str, type) => bool.Parse(str)
            });
            foreach (var numeric in new[] { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) })
            {
                AddConverter(numeric, new TypeConverter
                {
                    ConvertToString = (obj, type) => ((IFormattable)obj).ToString(null, CultureInfo.InvariantCulture),
                    ConvertToObject = (str, type) => Convert.ChangeType(str, type, CultureInfo.InvariantCulture)
                });
            }
            AddConverter(typeof(Enum), new TypeConverter
            {
                ConvertToString = (obj, type) => obj.ToString(),
                ConvertToObject = (str, type) => Enum.Parse(type, str, true)
            });
            AddConverter(typeof(KeyboardShortcut), new TypeConverter
            {
                ConvertToString = (obj, type) => ((KeyboardShortcut)obj).Serialize(),
                ConvertToObject = (str, type) => KeyboardShortcut.Deserialize(str)
            });
            // Colours are written as clamped RRGGBBAA hex, and only six or eight hex digits
            // (optionally after '#') are read back; anything else throws FormatException. BepInEx
            // goes through Unity's ColorUtility instead, whose parser also accepts other HTML
            // colour forms such as colour names, so values it reads can fail to parse here.
            AddConverter(typeof(UnityEngine.Color), new TypeConverter
            {
                ConvertToString = (obj, type) => ColorToHex((UnityEngine.Color)obj),
                ConvertToObject = (str, type) => HexToColor(str)
            });
        }

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (converter == null) throw new ArgumentNullException(nameof(converter));
            if (Converters.ContainsKey(type)) return false;
            Converters.Add(type, converter);
            return true;
        }

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return Converters[typeof(Enum)];
            Converters.TryGetValue(valueType, out var converter);
            return converter;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static IEnumerable<Type> GetSupportedTypes() => Converters.Keys;

        public static string ConvertToString(object value, Type valueType)
        {
            var converter = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return converter.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            var converter = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return converter.ConvertToObject(value, valueType);
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\a': sb.Append("\\a"); break;
                    case '\v': sb.Append("\\v"); break;
                    case '\0': sb.Append("\\0"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'v': sb.Append('\v'); break;
                    case '0': sb.Append('\0'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        private static string ColorToHex(UnityEngine.Color color)
        {
            int Byte(float v) => (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
            return $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}{Byte(color.a):X2}";
        }

        private static UnityEngine.Color HexToColor(string text)
        {
            string hex = (text ?? "").Trim().TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException("Color must be RRGGBB or RRGGBBAA hex, got " + text);
            float Part(int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
            return new UnityEngine.Color(Part(0), Part(2), Part(4), hex.Length == 8 ? Part(6) : 1f);
        }
    }
}
