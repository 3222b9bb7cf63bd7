// Stand-in for MelonLoader. Loader.Start does the loader's part: it loads a mod assembly, finds
// its MelonInfo, creates the mod, gives it its logger and Harmony instance, calls
// OnInitializeMelon and then OnUpdate on every frame step. Beside it, the API that mods call:
// MelonMod, MelonLogger.Instance and MelonPreferences, whose categories are kept in a TOML file,
// UserData/MelonPreferences.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;
using Tomlet;
using Tomlet.Models;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The author argument is dropped in this stub, while MelonLoader's attribute keeps it as
        /// Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    public static class Loader
    {
        public static MelonMod Start(string assemblyPath)
        {
            MelonPreferences.Load(Path.Combine("UserData", "MelonPreferences.cfg"));
            Assembly assembly = AssemblyLoadContext.GetLoadContext(typeof(MelonMod).Assembly)
                .LoadFromAssemblyPath(Path.GetFullPath(assemblyPath));
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new BadImageFormatException(assemblyPath + " has no MelonInfo");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new Harmony(info.Name);
            Console.WriteLine($"Melon loaded: {info.Name} v{info.Version}");
            mod.OnInitializeMelon();
            Engine.Updating += mod.OnUpdate;
            return mod;
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();
        private static string _path;
        internal static TomlDocument Document = TomlDocument.CreateEmpty();

        internal static void Load(string path)
        {
            _path = path;
            Document = File.Exists(path) ? TomlParser.ParseFile(path) : TomlDocument.CreateEmpty();
        }

        internal static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, Document.SerializedValue);
        }

        /// <summary>
        /// display_name is ignored in this stub, while MelonLoader stores it as the category's
        /// DisplayName.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name) =>
            Categories[identifier] = new MelonPreferences_Category(identifier);

        /// <summary>
        /// A missing category or entry throws KeyNotFoundException here, where MelonLoader's
        /// GetEntry returns null.
        /// </summary>
        public static MelonPreferences_Entry<T> GetEntry<T>(string category_identifier, string identifier) =>
            (MelonPreferences_Entry<T>)Categories[category_identifier].Entries[identifier];
    }

    public sealed class MelonPreferences_Category
    {
        private readonly string _identifier;
        internal readonly Dictionary<string, MelonPreferences_Entry> Entries = new Dictionary<string, MelonPreferences_Entry>();
        internal MelonPreferences_Category(string identifier) => _identifier = identifier;

        // The value saved in the file, if there is one, replaces the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            // display_name and description are ignored in this stub, while MelonLoader keeps them
            // on the entry as DisplayName and Description.
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (MelonPreferences.Document.TryGetValue(_identifier, out TomlValue table)
                && ((TomlTable)table).TryGetValue(identifier, out TomlValue saved))
                entry.Value = TomletMain.To<T>(saved);
            Entries[identifier] = entry;
            return entry;
        }

        /// <summary>
        /// printmsg has no effect in this stub and nothing is printed, unlike MelonLoader, which
        /// logs the save when it is true.
        /// </summary>
        public void SaveToFile(bool printmsg = true)
        {
            var table = new TomlTable { ForceNoInline = true };
            foreach (KeyValuePair<string, MelonPreferences_Entry> entry in Entries) table.PutValue(entry.Key, entry.Value.Serialize());
            MelonPreferences.Document.Entries[_identifier] = table;
            MelonPreferences.Save();
        }
    }

    public abstract class MelonPreferences_Entry
    {
        internal abstract TomlValue Serialize();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new MelonEvent<T, T>();

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T old = _value;
                _value = value;
                OnEntryValueChanged.Invoke(old, value);
            }
        }

        internal override TomlValue Serialize() => TomletMain.ValueFrom(_value);
    }

    public sealed class MelonEvent<T1, T2>
    {
        private Action<T1, T2> _handlers;
        public void Subscribe(Action<T1, T2> action) => _handlers += action;
        internal void Invoke(T1 a, T2 b) => _handlers?.Invoke(a, b);
    }
}
