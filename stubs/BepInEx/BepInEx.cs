// Small working replacement for BepInEx (the plug-in loader, not served by any registry here):
// plug-in attributes, the config file, logging and a loader that starts plug-ins on a GameObject.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; MinimumVersion = MinimumDependencyVersion; }
    }

    public static class Paths
    {
        /// <summary>The folder of plug-in config files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;
        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();
        public ManualLogSource Logger => logger ??= new ManualLogSource(Info.Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), Info);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Creates each [BepInPlugin] type of the given assemblies as a component of one
    /// GameObject, dependencies first, so that the engine runs its Awake.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>();
        public static void Start(params Assembly[] assemblies)
        {
            Type[] plugins = assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToArray();
            var loaded = new List<Type>();
            void Load(Type type)
            {
                if (loaded.Contains(type)) return;
                loaded.Add(type);
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    Type needed = plugins.FirstOrDefault(p => p.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID);
                    // A dependency that no scanned type provides throws here and stops the whole
                    // load, and MinimumVersion is never compared. BepInEx instead skips the
                    // dependent plug-in with a logged error and also refuses a dependency whose
                    // version is too old.
                    if (needed == null) throw new InvalidOperationException("Missing dependency " + dependency.DependencyGUID);
                    Load(needed);
                }
                if (ManagerObject == null || !ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            foreach (Type type in plugins) Load(type);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        /// <summary>Where every line goes; the host may replace it.</summary>
        public static Action<string> Listener = Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Listener($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public string Description { get; }
        public object[] Tags { get; }
        /// <summary>
        /// The acceptable-values argument is dropped, so no range or list limits a setting here.
        /// BepInEx keeps it as AcceptableValues and clamps each value assigned to the entry.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; Tags = tags; }
    }

    public abstract class AcceptableValueBase { }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigFile File;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                File.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal override void SetSerializedValue(string text) => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        internal void Load(string text) => value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>A plug-in's .cfg file: sections of "Key = Value" lines with # comments. Reload reads
    /// the file again and raises SettingChanged for every value that differs.</summary>
    public sealed class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigFile(string configPath, BepInPlugin owner) { ConfigFilePath = configPath; this.owner = owner; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = configDescription, File = this };
            entry.Load(Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            // Binding a section and key that are already bound adds a second entry here, while
            // BepInEx returns the entry already bound to that key.
            if (Read().TryGetValue(section + "\n" + key, out string stored)) entry.Load(stored);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            Dictionary<string, string> stored = Read();
            foreach (ConfigEntryBase entry in entries)
                if (stored.TryGetValue(entry.Section + "\n" + entry.Key, out string text)) entry.SetSerializedValue(text);
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        private Dictionary<string, string> Read()
        {
            var result = new Dictionary<string, string>();
            if (!System.IO.File.Exists(ConfigFilePath)) return result;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    result[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            return result;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new System.Text.StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {owner?.Name} v{owner?.Version}");
            text.AppendLine($"## Plugin GUID: {owner?.GUID}");
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine().AppendLine("## " + entry.Description?.Description);
                    text.AppendLine("# Setting type: " + entry.BoxedValue?.GetType().Name);
                    text.AppendLine("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    text.AppendLine(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
                }
            }
            // Only bound entries are written, so a key in the file that no Bind has claimed is
            // lost on the next save. BepInEx keeps such lines as orphaned entries and writes them
            // back.
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>BepInEx ships its own HarmonyLib build, whose Harmony has UnpatchSelf. Here it hands on
    /// to the real HarmonyLib's UnpatchAll(Id), found by reflection: its netstandard build needs a
    /// package that no registry here serves, so this stand-in cannot reference it.</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf<T>(this T harmony) where T : class =>
            typeof(T).GetMethod("UnpatchAll", new[] { typeof(string) }).Invoke(harmony, new[] { typeof(T).GetProperty("Id").GetValue(harmony) });
    }
}
