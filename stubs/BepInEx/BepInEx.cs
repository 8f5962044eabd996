// Stand-in for the BepInEx mod loader, not BepInEx: plug-in attributes, a base class with settings
// and a logger, settings read from Paths.ConfigPath/<GUID>.cfg as users set them (kept in memory,
// never written), a log that writes to the console, and a load step that does what the loader
// does with a plug-in class.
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
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        public static string ConfigPath = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Reads the plug-in's BepInPlugin attribute, adds it to a GameObject (its Awake runs) and registers it.</summary>
        public static BaseUnityPlugin LoadPlugin(System.Type pluginType)
        {
            // No dependency, incompatibility or duplicate-GUID checks are made, unlike the BepInEx
            // chainloader, which skips a plug-in whose hard dependency is missing.
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            var plugin = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(pluginType);
            // Registered only after AddComponent, so the plug-in's Awake cannot find itself in
            // PluginInfos; BepInEx registers it first.
            PluginInfos[metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => m_keys = new[] { mainKey }.Concat(modifiers).ToArray();
        public KeyCode MainKey => m_keys?[0] ?? KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => m_keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>Reads "Main + Modifier + ..." as written in a settings file.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            // Splits on '+' only and throws on an unknown key name, where BepInEx returns an empty
            // shortcut instead.
            var keys = text.Split('+').Select(k => (KeyCode)System.Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var at = line.IndexOf('=');
                    m_fileValues[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntryBase this[string section, string key] => m_entries[(section, key)];

        /// <summary>
        /// Each call makes a new entry and replaces any earlier one for the same section and key;
        /// BepInEx hands back the existing entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = m_fileValues.TryGetValue((section, key), out var text) ? Parse<T>(text) : defaultValue;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = value };
            m_entries[(section, key)] = entry;
            return entry;
        }

        /// <summary>
        /// A text that does not parse throws out of Bind, where BepInEx logs a warning and keeps
        /// the default.
        /// </summary>
        private static T Parse<T>(string text)
        {
            if (typeof(T) == typeof(KeyboardShortcut)) return (T)(object)KeyboardShortcut.Deserialize(text);
            if (typeof(T).IsEnum) return (T)System.Enum.Parse(typeof(T), text);
            return (T)System.Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}
