/*
 * Lets the mod, written for MelonLoader, run under BepInEx: the MelonLoader members that it calls,
 * over the plugin's log and config file. Start creates the mod as MelonLoader would and adds the
 * Runner whose Update calls back into Update each frame.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonCompat
    {
        private static MelonMod _mod;

        public static void Start<TMod, TRunner>(BasePlugin plugin, string id)
            where TMod : MelonMod, new()
            where TRunner : MonoBehaviour
        {
            // Set first, because OnInitializeMelon below may create preference entries, and
            // CreateEntry binds them in this config file.
            MelonPreferences.Config = plugin.Config;
            // The object initializer sets the logger and Harmony before OnInitializeMelon runs, so
            // the mod can log and patch from its first call; Harmony is created with the id that
            // Start was given.
            _mod = new TMod { LoggerInstance = new MelonLogger.Instance(plugin.Log), HarmonyInstance = new Harmony(id) };
            _mod.OnInitializeMelon();
            // An injected MonoBehaviour type has to be registered with the IL2CPP runtime before
            // AddComponent can attach it.
            ClassInjector.RegisterTypeInIl2Cpp<TRunner>();
            plugin.AddComponent<TRunner>();
        }

        /// <summary>
        /// Before Start has run, _mod is null and a frame does nothing.
        /// </summary>
        public static void Update() => _mod?.OnUpdate();
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly ManualLogSource _log;
            internal Instance(ManualLogSource log) => _log = log;
            public void Msg(string text) => _log.LogInfo(text);
            public void Warning(string text) => _log.LogWarning(text);
            public void Error(string text) => _log.LogError(text);
        }
    }

    // A category is a section of the plugin's config file.
    public static class MelonPreferences
    {
        internal static ConfigFile Config;
        /// <summary>
        /// Only the identifier is kept, and it becomes the section name in the config file;
        /// display_name is not used.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name) =>
            new MelonPreferences_Category(identifier);
    }

    public sealed class MelonPreferences_Category
    {
        private readonly string _identifier;
        internal MelonPreferences_Category(string identifier) => _identifier = identifier;

        /// <summary>
        /// Bind gives the value saved in the config file under this section and key if there is
        /// one, otherwise default_value; display_name is not used.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description) =>
            new MelonPreferences_Entry<T>(MelonPreferences.Config.Bind(_identifier, identifier, default_value, description));

        /// <summary>
        /// Saves the whole config file, with the entries of every category alike; printmsg has no
        /// effect.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Config.Save();
    }

    public sealed class MelonPreferences_Entry<T>
    {
        private readonly ConfigEntry<T> _entry;
        /// <summary>
        /// The last value seen, so that a change handler can be told the value from before the
        /// change.
        /// </summary>
        private T _old;

        internal MelonPreferences_Entry(ConfigEntry<T> entry)
        {
            _entry = entry;
            _old = entry.Value;
            // Every change of the config entry is heard, from this mod or from elsewhere.
            entry.SettingChanged += (_, __) =>
            {
                // The old value is read before _old moves on, so subscribers get (previous, new),
                // for example (false, true) when the entry is switched on.
                T old = _old;
                _old = entry.Value;
                OnEntryValueChanged.Invoke(old, _old);
            };
        }

        public MelonEvent<T, T> OnEntryValueChanged { get; } = new MelonEvent<T, T>();
        /// <summary>
        /// A write goes to the config entry, so a change made here reaches OnEntryValueChanged
        /// through SettingChanged, just like a change made elsewhere.
        /// </summary>
        public T Value { get => _entry.Value; set => _entry.Value = value; }
    }

    public sealed class MelonEvent<T1, T2>
    {
        /// <summary>
        /// Each Subscribe appends to the multicast delegate, so handlers run in subscription order,
        /// and an action subscribed twice runs twice.
        /// </summary>
        private Action<T1, T2> _handlers;
        public void Subscribe(Action<T1, T2> action) => _handlers += action;
        /// <summary>
        /// With no subscriber the delegate is null and nothing is called.
        /// </summary>
        internal void Invoke(T1 a, T2 b) => _handlers?.Invoke(a, b);
    }
}
