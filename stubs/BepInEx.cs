// Stand-in for BepInEx, the game's plugin loader: plugin attributes, the chainloader that creates
// plugins as components, config files and log sources. Only the members the plugin and the example use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public PluginInfo(BepInPlugin metadata) { Metadata = metadata; }
    }

    /// <summary>The game folder's BepInEx layout; the host sets the game folder before loading.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static void SetGameRoot(string path)
        {
            GameRootPath = Path.GetFullPath(path);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads every plugin class of the assemblies in BepInEx/plugins onto one manager object, a
        /// plugin after the plugins it depends on; a missing hard dependency skips the plugin.
        /// </summary>
        public static void Start()
        {
            // Two plugin classes with the same GUID make ToDictionary throw and stop the whole
            // start here, while BepInEx skips the duplicate and goes on loading the rest.
            var types = Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal)
                .SelectMany(file => Assembly.LoadFrom(file).GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new HashSet<string>();
            foreach (var guid in types.Keys.ToList()) Load(guid, types, loaded);
        }

        private static void Load(string guid, Dictionary<string, Type> types, HashSet<string> loaded)
        {
            if (!loaded.Add(guid)) return;
            var type = types[guid];
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                // A dependency that is present but was itself skipped still lets this plugin load
                // here, unlike BepInEx, which also skips plugins that depend on one that failed.
                if (types.ContainsKey(dependency.DependencyGUID)) Load(dependency.DependencyGUID, types, loaded);
                else if (dependency.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(dependency.DependencyGUID)) return;
            }
            var info = new PluginInfo(type.GetCustomAttribute<BepInPlugin>());
            PluginInfos[guid] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console and to BepInEx/LogOutput.log.</summary>
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName.PadLeft(10) + "] " + data;
            System.Console.WriteLine(line);
            lock (typeof(ManualLogSource)) File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>A value from its text form (numbers in invariant culture, enum names with case ignored); throws when it does not convert.</summary>
        public static object ConvertToValue(string value, Type valueType) =>
            valueType == typeof(string) ? value
            : valueType.IsEnum ? Enum.Parse(valueType, value, true)
            : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// A minimum that is not below the maximum is accepted here, while BepInEx throws an
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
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
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue()
        {
            object value = BoxedValue;
            // A bool comes out as True or False here, while BepInEx writes it in lower case; both
            // read back, since bool parsing ignores case.
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        /// <summary>Sets the value from its text form; text that does not convert leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            // BepInEx logs a warning for a value it cannot parse; this drops it silently, and
            // exceptions other than the four caught below still propagate.
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(text.Trim(), SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { }
        }

        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = (T)ClampValue(defaultValue); }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A BepInEx-style .cfg file: "[Section]" headers, "## description" comments and "Key = value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                        _stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] => _entries.TryGetValue((section, key), out var entry) ? entry : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any type binds here; BepInEx throws an ArgumentException when the type has no registered
        /// converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[(section, key)] = entry;
            if (_stored.TryGetValue((section, key), out string text))
            {
                bool save = SaveOnConfigSet; SaveOnConfigSet = false;
                var handlers = SettingChanged; SettingChanged = null;
                entry.SetSerializedValue(text);
                SettingChanged = handlers; SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            foreach (var entry in _entries.Values) _stored[(entry.Definition.Section, entry.Definition.Key)] = entry.GetSerializedValue();
            var lines = new List<string>();
            foreach (var section in _stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (var key in _stored.Keys.Where(k => k.Item1 == section).Select(k => k.Item2))
                {
                    if (_entries.TryGetValue((section, key), out var entry))
                    {
                        lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        // The default is written with its own ToString in the current culture, so
                        // its form may differ from the saved value's; BepInEx writes both through
                        // the same converter.
                        lines.Add("# Default value: " + entry.DefaultValue);
                        if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    lines.Add(key + " = " + _stored[(section, key)]);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
