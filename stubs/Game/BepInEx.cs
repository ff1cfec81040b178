// Stand-in for BepInEx (plug-in attributes, base class, chainloader, logger, config file): written for this mod's stand-in host, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        // The game's folder is where the host runs; BepInEx keeps its config below it.
        public static string BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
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
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    // Loads every plug-in type of the given assemblies, dependencies first, onto one manager object.
    public static class Chainloader
    {
        public static GameObject ManagerObject;
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Takes plug-in types from the given assemblies, whereas BepInEx's chainloader scans the
        /// plug-in folder for DLLs; this one also checks no BepInProcess, BepInIncompatibility or
        /// dependency versions.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            List<Type> waiting = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null
                    && !PluginInfos.ContainsKey(t.GetCustomAttribute<BepInPlugin>().GUID))
                .OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.OrdinalIgnoreCase)
                .ToList();
            HashSet<string> known = new HashSet<string>(waiting.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID).Concat(PluginInfos.Keys));
            Log.LogMessage(waiting.Count + " plugins to load");

            // Each pass loads the plug-ins whose known dependencies are all loaded.
            while (waiting.Count > 0)
            {
                Type next = waiting.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => PluginInfos.ContainsKey(d.DependencyGUID) || (!known.Contains(d.DependencyGUID) && d.Flags == BepInDependency.DependencyFlags.SoftDependency)));
                if (next == null)
                {
                    foreach (Type t in waiting)
                    {
                        string[] missing = t.GetCustomAttributes<BepInDependency>().Where(d => !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToArray();
                        Log.LogError("Could not load [" + t.GetCustomAttribute<BepInPlugin>().Name + "] because it has missing dependencies: " + string.Join(", ", missing));
                    }
                    break;
                }
                waiting.Remove(next);
                BepInPlugin meta = next.GetCustomAttribute<BepInPlugin>();
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                BaseUnityPlugin plugin = (BaseUnityPlugin)ManagerObject.AddComponent(next);
                PluginInfos[meta.GUID] = plugin.Info;
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console, whereas BepInEx hands log events to its listeners
            // (console, disk log, Unity log).
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // A BepInEx .cfg file: `[Section]` headers and `Key = value` lines, `#` comments.
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Each call adds a new entry, whereas BepInEx's Bind returns the entry already bound for
        /// the same section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            _entries.Add(entry);
            Apply(entry);
            Save();
            return entry;
        }

        // Reads the file again; bound entries take the values it has.
        public void Reload()
        {
            _read.Clear();
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            foreach (ConfigEntryBase entry in _entries)
            {
                Apply(entry);
            }
        }

        void Apply(ConfigEntryBase entry)
        {
            if (!_read.TryGetValue(entry.Section + "\n" + entry.Key, out string text))
            {
                return;
            }
            try
            {
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
            }
            catch (Exception)
            {
                new ManualLogSource("BepInEx").LogWarning("Config value of " + entry.Key + " (" + text + ") is not a " + entry.SettingType.Name + ", using " + entry.BoxedValue);
            }
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID).AppendLine();
            }
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    if (!string.IsNullOrEmpty(e.Description))
                    {
                        text.AppendLine("## " + e.Description.Replace("\n", "\n## "));
                    }
                    text.AppendLine("# Setting type: " + e.SettingType.Name);
                    text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue));
                    text.AppendLine(e.Key + " = " + TomlTypeConverter.ConvertToString(e.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public static class TomlTypeConverter
    {
        static readonly Regex Number = new Regex(@"-?[0-9.]+(?:[eE][-+]?[0-9]+)?");

        public static string ConvertToString(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case Vector3 v: return "{\"x\":" + F(v.x) + ",\"y\":" + F(v.y) + ",\"z\":" + F(v.z) + "}";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        static string F(float f) => f.ToString(CultureInfo.InvariantCulture);

        // Vector3 is read from its three numbers, written either as BepInEx's JSON or as "x, y, z".
        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(Vector3))
            {
                float[] n = Number.Matches(text).Cast<Match>().Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(n[0], n[1], n[2]);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            // Enums fall through to Convert.ChangeType, which throws for them, so Apply keeps the
            // default and warns; BepInEx's converter parses enum names.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
