// Stand-in for BepInEx.Configuration: a config file of `[Section]` blocks whose entries are bound by
// plug-ins; saved values are read back, ranges clamp, the file is rewritten on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// This stub drops the value type, whereas BepInEx keeps it in the ValueType property.
        /// </summary>
        protected AcceptableValueBase(Type valueType) { }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be greater than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        /// <summary>
        /// This stub ignores the tags, whereas BepInEx keeps them in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigFile.Read(value, SettingType); }
            catch (Exception) { Console.WriteLine($"[Warning:  BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored: {value}"); }
        }
        protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)Clamp(defaultValue);
        }
        public T Value
        {
            get => value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by "section\nkey", kept for entries not bound yet.
        readonly Dictionary<string, (string section, string key, string value)> saved = new Dictionary<string, (string, string, string)>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        static string Id(string section, string key) => section + "\n" + key;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) throw new ArgumentException("Section and key must be set");
            lock (entries)
            {
                var existing = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (existing != null) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
                entries.Add(entry);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { if (saved.TryGetValue(Id(section, key), out var v)) entry.SetSerializedValue(v.value); }
                finally { SaveOnConfigSet = save; }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// This stub's Reload raises no event, whereas BepInEx raises ConfigReloaded when it
        /// finishes reloading.
        /// </summary>
        public void Reload()
        {
            lock (entries)
            {
                saved.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    saved[Id(section, key)] = (section, key, value);
                }
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try
                {
                    foreach (var e in entries)
                        if (saved.TryGetValue(Id(e.Definition.Section, e.Definition.Key), out var v)) e.SetSerializedValue(v.value);
                }
                finally { SaveOnConfigSet = save; }
            }
        }

        public void Save()
        {
            lock (entries)
            {
                var sb = new StringBuilder();
                if (owner != null) sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                    .Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
                var bound = new HashSet<string>(entries.Select(e => Id(e.Definition.Section, e.Definition.Key)));
                var orphans = saved.Values.Where(v => !bound.Contains(Id(v.section, v.key))).ToList();
                foreach (var section in entries.Select(e => e.Definition.Section).Concat(orphans.Select(o => o.section)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (var e in entries.Where(e => e.Definition.Section == section))
                    {
                        foreach (var d in e.Description.Description.Split('\n'))
                            if (d.Trim().Length > 0) sb.Append("## ").Append(d.Trim()).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var o in orphans.Where(o => o.section == section)) sb.Append(o.key).Append(" = ").Append(o.value).Append("\n\n");
                }
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// In this stub a change only triggers a save when SaveOnConfigSet is on. BepInEx also
        /// raises the file's SettingChanged event.
        /// </summary>
        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        internal static string Write(object value) => value switch
        {
            null => "",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
