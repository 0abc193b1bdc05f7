// Stand-in for BepInEx.Configuration: settings bound to a plugin's .cfg text file, their descriptions,
// acceptable values, text conversion and keyboard shortcuts. Not BepInEx itself.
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
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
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
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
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
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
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
                Debug.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription) : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                // A changed value only saves the file in this stub; BepInEx also raises
                // SettingChanged on the entry and on the ConfigFile, events this stub does not
                // have.
                ConfigFile.OnSettingChanged();
            }
        }

        // A value of another type is refused with an InvalidCastException.
        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes())}");
            if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            _order.Add(configDefinition);
            if (_orphans.TryGetValue(configDefinition, out var saved))
            {
                _orphans.Remove(configDefinition);
                var autoSave = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(saved);
                SaveOnConfigSet = autoSave;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                var split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}")
                    .AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            // Sections come out in bind order in this stub, and leftover lines go at the end under
            // repeated section headers; BepInEx orders sections by name and writes leftover lines
            // inside their sections.
            foreach (var section in _order.Select(x => x.Section).Distinct())
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (var definition in _order.Where(x => x.Section == section))
                {
                    var entry = _entries[definition];
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                        text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name)
                        .AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    // An enum setting with no acceptable values gets no list of names in this
                    // stub; BepInEx writes the enum's names, plus a note on combining them for a
                    // Flags enum.
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
            }
            foreach (var orphan in _orphans)
                text.AppendLine("[" + orphan.Key.Section + "]").AppendLine(orphan.Key.Key + " = " + orphan.Value).AppendLine();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _order.Select(x => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(x, _entries[x])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub converts fewer types than BepInEx, which also handles the other integer types,
        /// decimal, and Unity vectors and quaternions. Strings are stored as written here, without
        /// the backslash escaping BepInEx applies.
        /// </summary>
        static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, _) => (string)o, ConvertToObject = (s, _) => s },
            [typeof(bool)] = new TypeConverter
            {
                ConvertToString = (o, _) => ((bool)o).ToString().ToLowerInvariant(),
                ConvertToObject = (s, _) => bool.Parse(s)
            },
            [typeof(int)] = Number(s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(float)] = Number(s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(double)] = Number(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(Enum)] = new TypeConverter
            {
                ConvertToString = (o, _) => o.ToString(),
                ConvertToObject = (s, type) => Enum.Parse(type, s, true)
            },
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (o, _) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, _) => KeyboardShortcut.Deserialize(s)
            },
            [typeof(Color)] = new TypeConverter
            {
                ConvertToString = (o, _) => ColorUtility.ToHtmlStringRGBA((Color)o),
                ConvertToObject = (s, _) => ColorUtility.TryParseHtmlString("#" + s.Trim('"', ' ', '#'), out var c)
                    ? c
                    : throw new FormatException("Invalid color string, expected hex #RRGGBBAA: " + s)
            }
        };

        static TypeConverter Number(Func<string, object> parse) => new TypeConverter
        {
            ConvertToString = (o, _) => ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture),
            ConvertToObject = (s, _) => parse(s)
        };

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) valueType = typeof(Enum);
            return Converters.TryGetValue(valueType, out var converter) ? converter : null;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static IEnumerable<Type> GetSupportedTypes() => Converters.Keys;

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (converter == null) throw new ArgumentNullException(nameof(converter));
            if (CanConvert(type)) return false;
            Converters.Add(type, converter);
            return true;
        }

        public static string ConvertToString(object value, Type valueType) =>
            (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType))
            .ConvertToString(value, valueType);

        public static object ConvertToValue(string value, Type valueType) =>
            (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name))
            .ConvertToObject(value, valueType);
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] _keys;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers.Any()) throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            _keys = new[] { mainKey }.Concat(modifiers.Distinct().Where(x => x != mainKey).OrderBy(x => (int)x)).ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// A name that is not a KeyCode throws in this stub, so SetSerializedValue logs a warning
        /// and keeps the old value; BepInEx's Deserialize catches the error, logs it and returns
        /// Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = str.Split(new[] { '+', ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
            return keys.Length == 0 || keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : _keys.Aggregate(17, (h, k) => h * 31 + (int)k);
    }
}
