// Stand-in for BepInEx.Configuration: a .cfg file of sections and "key = value" lines, entries bound
// with a default and an optional range, SettingChanged on a change, Save and Reload. Not BepInEx.
using System;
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
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are stored unchecked here, where BepInEx rejects ones holding characters
        /// that the .cfg format can't carry.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Convert(MinValue)} to {Convert(MaxValue)}";
        private static string Convert(T v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);

        /// <summary>An unreadable value leaves the entry as it was.</summary>
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here; BepInEx also keeps the old
            // value but logs a warning about it.
            if (ConfigFile.TryRead(value, SettingType, out object parsed)) BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> fileValues = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) fileValues = Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            // A definition already bound with another type is bound a second time here, giving two
            // entries under one key, where BepInEx fails on casting the existing entry.
            if (entries.FirstOrDefault(e => e.Definition.Equals(definition)) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (fileValues.TryGetValue(definition, out string stored)) entry.SetSerializedValue(stored);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Re-reads the file and sets every bound entry from it.</summary>
        public void Reload()
        {
            fileValues = Read();
            foreach (ConfigEntryBase entry in entries.ToList())
                if (fileValues.TryGetValue(entry.Definition, out string stored)) entry.SetSerializedValue(stored);
        }

        private Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null) text.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var sections = entries.Select(e => e.Definition.Section)
                .Concat(fileValues.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append($"[{section}]\n\n");
                foreach (ConfigEntryBase e in entries.Where(e => e.Definition.Section == section))
                {
                    text.Append($"## {e.Description.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {Write(e.DefaultValue)}\n");
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    else if (e.SettingType.IsEnum) text.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(e.SettingType))}\n");
                    text.Append($"{e.Definition.Key} = {e.GetSerializedValue()}\n\n");
                }
                foreach (var orphan in fileValues.Where(kv => kv.Key.Section == section && !entries.Any(e => e.Definition.Equals(kv.Key))))
                    text.Append($"{orphan.Key.Key} = {orphan.Value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>
        /// Strings are written as they are here, while BepInEx escapes special characters such as
        /// line breaks and unescapes them on reading.
        /// </summary>
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(x => ((int)Math.Round(Mathf.Clamp01(x) * 255f)).ToString("X2"))),
            _ => value?.ToString() ?? "",
        };

        /// <summary>
        /// Only string, bool, int, float, enums and Color are read here, and an enum must name or
        /// number a defined member; BepInEx converts more types, rejects unsupported ones already
        /// in Bind, and its enum parsing also takes undefined numbers.
        /// </summary>
        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = text.Trim();
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out object e) && Enum.IsDefined(type, e)) value = e;
            else if (type == typeof(Color) && (text.Length == 6 || text.Length == 8)
                     && uint.TryParse(text.Length == 6 ? text + "FF" : text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
                value = new Color((rgba >> 24 & 255) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 8 & 255) / 255f, (rgba & 255) / 255f);
            return value != null;
        }
    }
}
