using HideCompletedQuests;
using MelonLoader;

// How MelonLoader finds the mod; the BepInEx build has the [BepInPlugin] attribute on Plugin.
[assembly: MelonInfo(typeof(HideCompletedQuestsMod), "Hide Completed Quests", "1.1.1", null)]
