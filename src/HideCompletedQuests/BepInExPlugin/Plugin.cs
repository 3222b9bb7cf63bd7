/*
 * Boots the mod under BepInEx's IL2CPP loader: Load passes the mod type, the Runner behaviour,
 * this plugin and its Guid to MelonCompat, and Runner's Update forwards every frame to
 * MelonCompat.Update.
 */
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using MelonLoader;
using UnityEngine;

namespace HideCompletedQuests.BepInExPlugin
{
    [BepInPlugin(Guid, "Hide Completed Quests", "1.1.1")]
    [BepInDependency("BrigadeModMenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "SpellBrigade.HideCompletedQuests";

        public override void Load()
        {
            MelonCompat.Start<HideCompletedQuestsMod, Runner>(this, Guid);
        }
    }

    // Drives the mod's per-frame update from a MonoBehaviour.
    public class Runner : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop wraps native objects through this pointer constructor.
        /// </summary>
        public Runner(IntPtr ptr) : base(ptr) { }
        void Update() => MelonCompat.Update();
    }
}
