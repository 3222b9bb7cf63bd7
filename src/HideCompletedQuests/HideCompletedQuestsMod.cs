/*
 * Hides completed quest entries in the game's challenge menu by switching each quest panel's
 * GameObject on or off. Harmony postfixes on the category panel store every list panel in a
 * pointer-keyed map and filter it whenever it opens, spawns or updates its visuals. The menu's
 * open postfix remembers the menu, makes sure the toggle button exists and refilters everything. A
 * prefix and postfix pair on tab changing lets Previous and Next move focus onto the button beyond
 * the last tab. The saved boolean is the single source of truth: Toggle flips it, and its change
 * handler runs RefreshAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HideCompletedQuests
{
    public class HideCompletedQuestsMod : MelonMod
    {
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _category;
        internal static MelonPreferences_Entry<bool> HideCompleted;
        internal static MelonPreferences_Entry<bool> Hotkey;
        /// <summary>
        /// True only when the mod menu assembly was loaded at init and hotkey registration
        /// succeeded; it makes OnUpdate use the registered key instead of the fixed H key.
        /// </summary>
        private static bool _hasMenu;
        internal static MelonPreferences_Entry<bool> ShowButton;

        /// <summary>Every quest list panel seen, keyed by Il2Cpp pointer.</summary>
        private static readonly Dictionary<IntPtr, ChallengeCategoryPanel> CategoryPanels =
            new Dictionary<IntPtr, ChallengeCategoryPanel>();

        /// <summary>
        /// The last menu that opened. OnUpdate clears it on any exception, which stops hotkey
        /// polling until the menu opens again.
        /// </summary>
        private static ChallengesPanel _menu;
        /// <summary>
        /// Passes a pending wrap from ChangePanelPrefix to the postfixes that run after the
        /// original method.
        /// </summary>
        private static bool _focusAfterChange;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;

            _category = MelonPreferences.CreateCategory("HideCompletedQuests", "Hide Completed Quests");
            HideCompleted = _category.CreateEntry("HideCompleted", false, "Hide Completed",
                "Hide quests you have already completed in the quest menu");
            ShowButton = _category.CreateEntry("ShowButton", true, "Show Toggle Button",
                "Show the Hide Completed button at the end of the quest category row");
            Hotkey = _category.CreateEntry("Hotkey", true, "Hotkey Toggles",
                "Press the hotkey (H unless changed in Options → Controls) while the quest menu is open to toggle hiding completed quests");
            // Writes the entries to the preferences file now, so they are present even before
            // anything is toggled.
            _category.SaveToFile(false);

            // The check runs only at init, so an assembly that loads later still leaves the fixed
            // H key in use.
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "BrigadeModMenu"))
            {
                try { ToggleKey.Register(); _hasMenu = true; }
                catch (Exception e) { Log.Warning("hotkey: " + e.Message); }
            }

            // Respond to changes made from elsewhere (e.g. the Brigade Mod Menu toggle row).
            HideCompleted.OnEntryValueChanged.Subscribe((_, __) => RefreshAll());
            // Show/hide the button live from the settings screen.
            ShowButton.OnEntryValueChanged.Subscribe((_, __) => ToggleButton.RefreshVisibility());

            // The array is built in full before All runs, so every hook is tried even when an
            // earlier one fails; the ready message appears only if all seven succeed.
            bool ok = new[] {
                Patch(typeof(ChallengeCategoryPanel), "Open", "CategoryPanelPostfix"),
                Patch(typeof(ChallengeCategoryPanel), "SpawnChallengePanels", "CategoryPanelPostfix"),
                Patch(typeof(ChallengeCategoryPanel), "UpdateChallengeVisuals", "CategoryPanelPostfix"),
                Patch(typeof(ChallengesPanel), "Open", "MenuOpenPostfix"),
                Patch(typeof(ChallengesPanel), "ChangePanel", "ChangePanelPostfix", "ChangePanelPrefix"),
                Patch(typeof(ChallengesPanel), "ShowPanel", "LeaveButtonPostfix"),
                Patch(typeof(ChallengesPanel), "Close", "LeaveButtonPostfix"),
            }.All(_ => _);

            if (ok) Log.Msg("ready — use the checkmark button after Misc, or H, in the quest menu");
        }

        /// <summary>
        /// Handlers are resolved by name on this class, so renaming a handler makes its hook fail
        /// here. A postfix is always attached, a prefix only when named, and a missing target
        /// method is logged and returns false.
        /// </summary>
        private bool Patch(Type type, string method, string postfix, string prefix = null)
        {
            try
            {
                MethodInfo original = AccessTools.Method(type, method)
                    ?? throw new MissingMethodException(type.Name + "." + method + " not found");
                HarmonyInstance.Patch(original,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(HideCompletedQuestsMod), prefix),
                    postfix: new HarmonyMethod(typeof(HideCompletedQuestsMod), postfix));
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"failed to hook {type.Name}.{method}: {e.Message}");
                return false;
            }
        }

        private static void CategoryPanelPostfix(ChallengeCategoryPanel __instance)
        {
            try
            {
                // A null instance or a failed cast ends quietly.
                ChallengeCategoryPanel panel = __instance?.TryCast<ChallengeCategoryPanel>();
                if (panel == null) return;
                // Keying by pointer means repeated Open, Spawn or Update calls on the same panel
                // overwrite one entry rather than adding more.
                CategoryPanels[panel.Pointer] = panel;
                Apply(panel);
            }
            catch (Exception e) { Log.Warning("quest list: " + e.Message); }
        }

        private static void MenuOpenPostfix(ChallengesPanel __instance)
        {
            try
            {
                ChallengesPanel panel = __instance?.TryCast<ChallengesPanel>();
                if (panel == null) return;
                _menu = panel;
                ToggleButton.Ensure(panel);
                RefreshAll();
            }
            catch (Exception e) { Log.Warning($"quest menu: {e}"); }
        }

        // --- tab cycling: with the button visible the row cycles Misc (all) <-> Hide Completed
        //     via Prev/Next, instead of the default left-to-right sweep of the category buttons ---

        private static bool ChangePanelPrefix(ChallengesPanel __instance, int direction)
        {
            // Returning false skips the original ChangePanel. The flag is cleared first so a stale
            // wrap from an earlier call cannot trigger focus.
            _focusAfterChange = false;
            try
            {
                ChallengesPanel panel = __instance?.TryCast<ChallengesPanel>();
                // With the button hidden, tab cycling is left entirely to the original.
                if (panel == null || !ShowButton.Value) return true;
                var pairs = panel.pairs;
                if (pairs == null || pairs.Count == 0) return true;
                // If the current pair is not in the list, IndexOf gives -1, so neither the
                // first-tab nor the last-tab case applies.
                int index = pairs.IndexOf(panel.currentPair);
                bool onLast = index == pairs.Count - 1;
                bool onFirst = index == 0;

                if (ToggleButton.NavFocused)
                {
                    if (direction < 0 && onLast)
                    {
                        // previous: leave the button, re-focus the last real tab
                        ToggleButton.SetNavFocus(false, true);
                        panel.soundPlayer?.PlayOpenChallengeCategorySound();
                        return false; // skip the original, which would move again
                    }
                    ToggleButton.SetNavFocus(false); // next: proceed past the end
                    return true;
                }

                // Example: with 5 tabs at index 4, Next gives focus to the button and skips the
                // original, so the current tab stays at index 4.
                if (direction > 0 && onLast)
                {
                    ToggleButton.SetNavFocus(true); // next: hand cycling to the button
                    return false;
                }
                // The postfix then focuses the button, so Previous from the first tab lands on the
                // button.
                if (direction < 0 && onFirst)
                    _focusAfterChange = true; // previous: the original wraps to the last index
            }
            catch (Exception e) { Log.Warning("tab cycle: " + e.Message); }
            return true;
        }

        private static void ChangePanelPostfix()
        {
            // The flag is used once and then cleared.
            if (!_focusAfterChange) return;
            _focusAfterChange = false;
            ToggleButton.SetNavFocus(true);
        }

        private static void LeaveButtonPostfix()
        {
            // Hooked on ShowPanel and Close. It keeps button focus while a Previous wrap is
            // pending, so ChangePanelPostfix can still set it.
            if (!_focusAfterChange) ToggleButton.SetNavFocus(false);
        }

        public override void OnUpdate()
        {
            // Runs every frame, whatever the hotkey setting or the menu state.
            ToggleButton.Tick();
            if (!Hotkey.Value || _menu == null) return;
            // Any exception while reading the menu, such as from a destroyed object, drops the
            // reference until MenuOpenPostfix sets it again.
            try
            {
                if (!_menu.isOpen || !_menu.isActiveAndEnabled) return;
                bool pressed = _hasMenu
                    ? ToggleKey.WasPressed()
                    : Keyboard.current?.hKey.wasPressedThisFrame == true;
                if (pressed) Toggle();
            }
            catch { _menu = null; }
        }

        /// <summary>Toggle the setting; the entry's change handler re-runs the filter.</summary>
        internal static void Toggle()
        {
            // This guard keeps two toggles in the same frame from cancelling each other out.
            if (Time.frameCount == _lastToggleFrame) return; // at most one toggle per frame
            _lastToggleFrame = Time.frameCount;
            // Setting Value fires the change handler, which refilters every list before the file
            // is saved.
            HideCompleted.Value = !HideCompleted.Value;
            _category.SaveToFile(false);
        }

        /// <summary>
        /// Starting at -1 lets a toggle go through even on frame 0.
        /// </summary>
        private static int _lastToggleFrame = -1;

        /// <summary>Re-apply the filter to every quest list and refresh the button.</summary>
        private static void RefreshAll()
        {
            // The loop walks a copy of the map, so entries can be removed while iterating. Panels
            // that compare equal to null, such as destroyed Unity objects, are pruned here.
            foreach (var kv in new List<KeyValuePair<IntPtr, ChallengeCategoryPanel>>(CategoryPanels))
            {
                ChallengeCategoryPanel panel = kv.Value;
                if (panel == null) { CategoryPanels.Remove(kv.Key); continue; }
                try { Apply(panel); }
                catch (Exception e) { Log.Warning("quest list: " + e.Message); }
            }
            ToggleButton.RefreshVisibility();
        }

        /// <summary>Hide/show one panel's quests from its Key (config) -> Value (panel) dictionary.</summary>
        private static void Apply(ChallengeCategoryPanel panel)
        {
            Il2CppSystem.Collections.Generic.Dictionary<ChallengeConfiguration, ChallengeProgressPanel> map =
                panel.challengeProgressPanelsForConfigurations;
            if (map == null) return;

            bool hide = HideCompleted.Value;
            ChallengeManager manager = GetChallengeManager();
            bool changed = false;

            foreach (var pair in map)
            {
                ChallengeProgressPanel row = pair.Value;
                ChallengeConfiguration cfg = pair.Key;
                if (row == null || cfg == null) continue;
                // With hide off, or with no challenge manager, every quest is shown. Only a
                // completed quest while hide is on becomes hidden.
                bool visible = !hide || manager == null || !manager.IsCompleted(cfg.Id);
                // Only real state changes set the changed flag, so the layout rebuild is skipped
                // when nothing moved.
                if (row.gameObject.activeSelf != visible)
                {
                    row.gameObject.SetActive(visible);
                    changed = true;
                }
            }

            // Children don't always re-run their layout when SetActive toggles —
            // repack now instead of waiting for the next full rebuild.
            if (changed && panel.contentParent != null)
            {
                RectTransform rect = panel.contentParent.TryCast<RectTransform>();
                if (rect != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            }
        }

        private static ChallengeManager GetChallengeManager()
        {
            // Returns null when there is no local player or the call throws; Apply then leaves
            // every quest visible.
            try { return LocalPlayer.Instance?.GetChallengeManager(); }
            catch { return null; }
        }
    }
}
