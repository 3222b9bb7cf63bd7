// Stand-in for BepInEx 6 (IL2CPP). Chainloader.Start does the loader's part: it loads a plugin
// assembly, finds the [BepInPlugin] class, creates it and calls Load. Beside it, what plugins
// call: BasePlugin with Log, Config and AddComponent, the plugin attributes, ManualLogSource, and
// a ConfigFile that binds entries, saves them to BepInEx/config/<GUID>.cfg under the working
// directory and reads them back at the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Chainloader
    {
        public static BasePlugin Start(string assemblyPath)
        {
            Assembly assembly = AssemblyLoadContext.GetLoadContext(typeof(BasePlugin).Assembly)
                .LoadFromAssemblyPath(Path.GetFullPath(assemblyPath));
            // Takes only the first type that subclasses BasePlugin and carries BepInPlugin, and no
            // BepInDependency is read; BepInEx instead loads every plugin it finds and skips one
            // whose hard dependency is missing.
            Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"[Message:   BepInEx] Loading [{info.Name} {info.Version}]");
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private GameObject _host;

        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        // The component goes on a hidden object of the plugin's own, which the frame step updates.
        public T AddComponent<T>() where T : Component
        {
            _host ??= new GameObject(GetType().Name) { hideFlags = HideFlags.HideAndDontSave };
            return _host.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[")) section = line.Trim('[', ']');
                    else if (!line.StartsWith("#") && line.Contains('='))
                        _saved[section + "." + line.Split('=')[0].Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        // Each change of a value is saved at once, as BepInEx does by default.
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key again adds a second entry here, whereas BepInEx
            // returns the entry already bound. Saved text is converted with Convert.ChangeType, so
            // a type such as an enum throws here, while BepInEx reads such values with its TOML
            // converters.
            var entry = new ConfigEntry<T>(this, section, key, description, _saved.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
            _entries.Add(entry);
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        /// <summary>
        /// Writes only the entries bound in this run, so keys that were read from the file but
        /// never bound are dropped, unlike BepInEx, which keeps such orphaned entries and writes
        /// them back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var file = new StreamWriter(ConfigFilePath);
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                file.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                    file.WriteLine($"\n## {entry.Description}\n{entry.Key} = {entry.Text}");
                file.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
            : base(file, section, key, description) => _value = value;
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal override string Text => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}
