/*
 * Stand-in for the mod loader (namespaces BepInEx, BepInEx.Configuration and BepInEx.Logging): the
 * plug-in attribute and base class, a config file that saves every bound setting with its
 * description and reads back values already in it, and a console log source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        // The loader's config folder: "config" under the working directory.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check that the minimum is below the maximum; BepInEx's own constructor throws
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
        /// <summary>
        /// A value that does not parse throws out of this stub and so reaches the host's set
        /// command; BepInEx's SetSerializedValue catches the error, logs a warning and keeps the
        /// old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Deserialize(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) { m_value = defaultValue; }

        // Held in the acceptable range; a changed value raises SettingChanged and is saved.
        public T Value
        {
            get => m_value;
            set
            {
                var v = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, m_value)) return;
                m_value = v;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) m_fileValues = ReadFile();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntryBase this[string section, string key] => m_entries.FirstOrDefault(e => e.Section == section && e.Key == key)
            ?? throw new KeyNotFoundException($"No setting [{section}] {key}");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value already in the file wins over the default; binding the same key again gives
        // the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (m_fileValues.TryGetValue((section, key), out string text)) TrySet(entry, text);
            m_entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again into every bound entry, then raises ConfigReloaded.
        public void Reload()
        {
            m_fileValues = ReadFile();
            foreach (var entry in m_entries)
                if (m_fileValues.TryGetValue((entry.Section, entry.Key), out string text)) TrySet(entry, text);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// No header naming the plug-in and its GUID is written, unlike BepInEx's Save, which
        /// writes one when the file belongs to a plug-in.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{section.Key}]");
                w.WriteLine();
                foreach (var e in section)
                {
                    foreach (var line in e.Description.Description.Split('\n')) w.WriteLine("## " + line);
                    w.WriteLine($"# Setting type: {e.SettingType.Name}");
                    w.WriteLine($"# Default value: {Serialize(e.DefaultValue)}");
                    if (e.SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    w.WriteLine($"{e.Key} = {e.GetSerializedValue()}");
                    w.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        private static void TrySet(ConfigEntryBase entry, string text)
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { }   // a value that does not read keeps the current one
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            Color c => ColorUtility.ToHtmlStringRGBA(c),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return Enum.TryParse(type, text, true, out object e) ? e : throw new FormatException($"'{text}' is not a {type.Name}");
            if (type == typeof(Color))
                return ColorUtility.TryParseHtmlString("#" + text.TrimStart('#'), out Color c) ? c : throw new FormatException($"'{text}' is not a colour");
            // Only string, bool, int, enums and Color are read here; BepInEx also converts float,
            // double and several other types.
            throw new NotSupportedException(type.Name);
        }
    }
}
