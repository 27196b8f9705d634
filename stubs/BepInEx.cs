// Stand-in for BepInEx 5, the plug-in loader that hosts the plug-in inside the game: the plug-in base class,
// the loader's plug-in list, the config file (read, bound and saved for real) and the log.
namespace BepInEx
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using BepInEx.Bootstrap;
    using BepInEx.Configuration;
    using BepInEx.Logging;

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored in this stub. BepInEx's attribute parses it and keeps it
        /// as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin) Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Instance = this };
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    using System.Collections.Generic;

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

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
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal ConfigDefinition Definition;
        internal string Description;
        internal abstract string SerializedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set {
                if(EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                File.Save();
            }
        }

        internal void Load(T loaded) => value = loaded;

        internal override string SerializedValue => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>A settings file: "[Section]" headers, "Key = Value" lines and "#" comments. Settings in the file that nothing has bound stay in OrphanedEntries and are written back on each save.</summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if(File.Exists(configPath))
                Read();
            else if(saveOnInit)
                Save();
        }

        readonly string path;

        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        void Read()
        {
            string section = "";
            foreach(var raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if(line.StartsWith("#"))
                    continue;
                if(line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if(eq > 0)
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if(entries.TryGetValue(def, out var bound))
                return (ConfigEntry<T>) bound;
            var entry = new ConfigEntry<T> { File = this, Definition = def, Description = description };
            entry.Load(defaultValue);
            if(OrphanedEntries.TryGetValue(def, out var text)) {
                // This stub parses text with Convert.ChangeType, so a type that method cannot
                // convert from text, such as an enum, throws here. BepInEx reads values through
                // its own type converters, which handle enums.
                entry.Load((T) Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                OrphanedEntries.Remove(def);
            }
            entries[def] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            var all = entries.Values.Select(e => (e.Definition, e.SerializedValue, e.Description))
                .Concat(OrphanedEntries.Select(o => (o.Key, o.Value, (string) null)));
            foreach(var group in all.GroupBy(s => s.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach(var (def, value, description) in group) {
                    if(description != null)
                        lines.Add("## " + description);
                    lines.Add(def.Key + " = " + value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    using System;

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// This stub writes straight to the console. BepInEx's ManualLogSource raises a log event
        /// instead, and its listeners, such as the console and the log file, do the writing.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}
