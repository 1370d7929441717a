// Stand-in for BepInEx.Configuration: a .cfg file of [Section] / Key = Value lines, read when it is
// there, written on Bind and Save, with entries clamped to their acceptable values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _inFile = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _inFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase known = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_inFile.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            // The file is rewritten on every new Bind here, whereas BepInEx saves on Bind only
            // when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in section)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.Append("# ").Append(e.Description.Description).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append("# Acceptable: ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append("# Default: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object DefaultValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public abstract string GetSerializedValue();

        /// <summary>Takes the value from its text in the file; text that does not parse leaves the value as it is.</summary>
        public abstract void SetSerializedValue(string text);

        internal static string ToText(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            _default = defaultValue;
            Value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Setting Value here only clamps and stores it, while BepInEx also raises
            // SettingChanged and saves the file when SaveOnConfigSet is on; here the file changes
            // only on Bind or Save.
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object DefaultValue => _default;

        public override string GetSerializedValue() => ToText(_value);

        public override void SetSerializedValue(string text)
        {
            // Text that fails to parse is dropped silently here, where BepInEx logs a warning
            // before ignoring it.
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
            catch (OverflowException) { }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        /// <summary>HudSettings hands its choice list over as a description of its own (Choice): its acceptable values apply.</summary>
        public ConfigDescription(string description, ConfigDescription choices)
            : this(description, choices?.AcceptableValues) { }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value to the one given.</summary>
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check that minValue is below maxValue here, unlike BepInEx, which throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => ConfigEntryBase.ToText(MinValue) + " to " + ConfigEntryBase.ToText(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        /// <summary>
        /// An empty list is accepted here, unlike BepInEx, which throws ArgumentException; Clamp
        /// then fails on index 0.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        /// <summary>A value not in the list becomes the first of the list.</summary>
        public override object Clamp(object value)
            => value is T v && AcceptableValues.Contains(v) ? v : AcceptableValues[0];

        public override string ToDescriptionString() => string.Join(", ", AcceptableValues);
    }
}
