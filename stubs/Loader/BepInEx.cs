// Stand-in for the plug-in loader (BepInEx): it finds plug-ins in a folder, binds their settings to
// a .cfg file in the config folder and gives them a log. Only what the plug-in and the host use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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

    public static class Paths
    {
        public static string GamePath { get; private set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GamePath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GamePath, "BepInEx", "plugins");

        public static void SetGamePath(string path)
        {
            GamePath = Path.GetFullPath(path);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            // saveOnInit is true, so the .cfg is written as soon as the plug-in is built, whereas
            // BepInEx builds a plug-in's config with saveOnInit false.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in found in the folder onto one kept object.</summary>
        public static void LoadPlugins(string folder)
        {
            ManagerObject ??= new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            // Only DLLs directly in the folder are read, and plug-ins are not ordered by
            // dependencies or checked against BepInDependency, whereas BepInEx searches subfolders
            // too and sorts by dependencies.
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Assembly asm = Assembly.LoadFrom(file);
                foreach (Type type in asm.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    BaseUnityPlugin plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    PluginInfos[meta.GUID] = plugin.Info;
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged, for the host and the checks.</summary>
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are not checked, whereas BepInEx throws for characters such as '=',
        /// quotes, brackets or line breaks in them.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// The constructor does not check that MinValue is below MaxValue, whereas BepInEx's
        /// constructor throws when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public readonly struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, whereas BepInEx logs the failure and returns an
            // empty shortcut.
            KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => Enum.Parse<KeyCode>(k)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => Text.Write(BoxedValue);
        /// <summary>
        /// Text that does not parse throws here, whereas BepInEx catches the error, logs a warning
        /// and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = Text.Read(value, DefaultValue.GetType());
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                object clamped = Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, clamped)) return;
                _value = (T)clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(string text) => _value = (T)Text.Read(text, typeof(T));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    // Settings are text: bool, int, float (invariant culture), enums by name, colours as hex,
    // keyboard shortcuts as "Key + Modifier".
    internal static class Text
    {
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            Color c => ColorUtility.ToHtmlStringRGBA(c),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Read(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Color)) return ColorUtility.TryParseHtmlString(text, out Color c) ? c : throw new FormatException("Not a colour: " + text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return text;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            // Saves even when a file was just read, whereas BepInEx saves on init only when no
            // file exists yet.
            if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys.ToList();

        private void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(def, out string saved))
            {
                // The saved text goes straight into the field, so it is not clamped to the
                // acceptable values and a parse error is dropped silently, whereas BepInEx applies
                // it through SetSerializedValue, which clamps and logs.
                try { entry.Load(saved); } catch (Exception) { }
                OrphanedEntries.Remove(def);
            }
            _entries[def] = entry;
            Save();
            return entry;
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (IGrouping<string, (ConfigDefinition def, string text, string about)> group in _entries
                         .Select(e => (e.Key, e.Value.GetSerializedValue(), e.Value.Description?.Description))
                         .Concat(OrphanedEntries.Select(e => (e.Key, e.Value, (string)null)))
                         .GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach ((ConfigDefinition def, string text, string about) in group)
                {
                    // Only the description is written above a key, whereas BepInEx also writes the
                    // setting type, default value and acceptable range as comments, plus a header
                    // naming the plug-in.
                    if (about != null) sb.Append("## ").Append(about).Append('\n');
                    sb.Append(def.Key).Append(" = ").Append(text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
