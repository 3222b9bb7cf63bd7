using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace HideCompletedQuests;

// Hides quests the player has already completed in the quest menu. A checkmark
// button after the last quest tab, or the H key, switches hiding on and off; the
// checkmark fades while completed quests are hidden. Keyboard and gamepad reach
// the button by cycling past the last tab.
public class HideCompletedQuestsModLegacy : MelonMod
{
    internal static MelonLogger.Instance Log;

    private static MelonPreferences_Category _category;
    internal static MelonPreferences_Entry<bool> HideCompleted;
    internal static MelonPreferences_Entry<bool> Hotkey;
    internal static MelonPreferences_Entry<bool> ShowButton;

    // Every category panel the menu hands out, keyed by its native pointer, so
    // one preference change can redraw whatever is on screen.
    private static readonly Dictionary<nint, ChallengeCategoryPanel> CategoryPanels =
        new Dictionary<nint, ChallengeCategoryPanel>();

    private static ChallengesPanel _menu;
    private static bool _focusAfterChange;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _category = MelonPreferences.CreateCategory("HideCompletedQuests", "Hide Completed Quests");
        HideCompleted = _category.CreateEntry("HideCompleted", false,
            "Hide Completed",
            "Hide quests you have already completed in the quest menu");
        ShowButton = _category.CreateEntry("ShowButton", true,
            "Show Toggle Button",
            "Show the Hide Completed button at the end of the quest category row");
        Hotkey = _category.CreateEntry("Hotkey", true,
            "H Key Toggles",
            "Press H while the quest menu is open to toggle hiding completed quests");
        // Saving right away writes the defaults to the file.
        _category.SaveToFile(false);
        // Any change to the value, not only the hotkey or button, redraws the open lists.
        HideCompleted.OnEntryValueChanged.Subscribe((_, _) => RefreshAll());
        ShowButton.OnEntryValueChanged.Subscribe((_, _) => ToggleButton.RefreshVisibility());

        bool ok = true;
        // &= does not short-circuit, so every hook is tried and each failure is logged. The ready
        // message appears only if all of them succeed.
        ok &= Patch(typeof(ChallengeCategoryPanel), "Open", nameof(CategoryPanelPostfix));
        ok &= Patch(typeof(ChallengeCategoryPanel), "SpawnChallengePanels", nameof(CategoryPanelPostfix));
        ok &= Patch(typeof(ChallengeCategoryPanel), "UpdateChallengeVisuals", nameof(CategoryPanelPostfix));
        ok &= Patch(typeof(ChallengesPanel), "Open", nameof(MenuOpenPostfix));
        ok &= Patch(typeof(ChallengesPanel), "ChangePanel", nameof(ChangePanelPostfix), nameof(ChangePanelPrefix));
        ok &= Patch(typeof(ChallengesPanel), "ShowPanel", nameof(LeaveButtonPostfix));
        ok &= Patch(typeof(ChallengesPanel), "Close", nameof(LeaveButtonPostfix));
        if (ok) Log.Msg("ready — use the checkmark button after Misc, or H, in the quest menu");
    }

    private bool Patch(Type type, string method, string postfix, string prefix = null)
    {
        try
        {
            MethodInfo target = AccessTools.Method(type, method)
                ?? throw new MissingMethodException($"{type.Name}.{method} not found");
            HarmonyInstance.Patch(target,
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

    // ---------------------------------------------------------- the quest list

    private static void CategoryPanelPostfix(ChallengeCategoryPanel __instance)
    {
        try
        {
            ChallengeCategoryPanel panel = __instance?.TryCast<ChallengeCategoryPanel>();
            if (panel == null) return;
            // Keying by pointer means repeated hooks on the same panel replace its entry instead
            // of adding another.
            CategoryPanels[panel.Pointer] = panel;
            Apply(panel);
        }
        catch (Exception e) { Log.Warning($"quest list: {e.Message}"); }
    }

    // -------------------------------------------------------- the open menu

    private static void MenuOpenPostfix(ChallengesPanel __instance)
    {
        try
        {
            ChallengesPanel menu = __instance?.TryCast<ChallengesPanel>();
            if (menu == null) return;
            _menu = menu;
            ToggleButton.Ensure(menu);
            RefreshAll();
        }
        catch (Exception e) { Log.Warning($"quest menu: {e}"); }
    }

    // The checkmark sits after the last tab, so a forward press on the last tab
    // lands on it instead of wrapping to the first one.
    private static bool ChangePanelPrefix(ChallengesPanel __instance, int direction)
    {
        // The flag is reset on every call, so a request from an earlier change never carries over.
        _focusAfterChange = false;
        try
        {
            ChallengesPanel menu = __instance?.TryCast<ChallengesPanel>();
            if (menu == null || !ShowButton.Value) return true;
            Il2CppSystem.Collections.Generic.List<CategoryButtonPanelPair> pairs = menu.pairs;
            if (pairs == null || pairs.Count == 0) return true;
            // IndexOf gives -1 when the current pair is not listed. Since the list is not empty
            // here, neither end test then holds.
            int index = pairs.IndexOf(menu.currentPair);
            bool lastReal = index == pairs.Count - 1;
            bool firstReal = index == 0;
            if (ToggleButton.NavFocused)
            {
                if (direction < 0 && lastReal)
                {
                    // stepping back from the checkmark returns to the last tab,
                    // which is still the open panel
                    ToggleButton.SetNavFocus(false, restoreTab: true);
                    menu.soundPlayer?.PlayOpenChallengeCategorySound();
                    // Returning false skips the game's ChangePanel, so the open panel stays as it
                    // is.
                    return false;
                }
                ToggleButton.SetNavFocus(false);
                // Any other step from the checkmark drops focus and lets the game change tabs, so
                // a forward step wraps to the first tab.
                return true;
            }
            if (direction > 0 && lastReal)
            {
                ToggleButton.SetNavFocus(true);
                // The game's change is skipped; SetNavFocus plays the sound.
                return false;
            }
            // Back past the first tab: the game wraps to the last tab, and the
            // checkmark takes the focus once that change is done.
            if (direction < 0 && firstReal) _focusAfterChange = true;
        }
        catch (Exception e) { Log.Warning("tab cycle: " + e.Message); }
        // If an error occurs, the game's own tab change still runs.
        return true;
    }

    private static void ChangePanelPostfix()
    {
        if (!_focusAfterChange) return;
        _focusAfterChange = false;
        ToggleButton.SetNavFocus(true);
    }

    // Opening a panel or closing the menu takes the focus off the checkmark.
    private static void LeaveButtonPostfix()
    {
        // While a back-wrap is pending, focus is left alone so ChangePanelPostfix can hand it to
        // the checkmark.
        if (!_focusAfterChange) ToggleButton.SetNavFocus(false);
    }

    // --------------------------------------------------------- progress changes

    public override void OnUpdate()
    {
        ToggleButton.Tick();

        if (!Hotkey.Value || _menu == null) return;
        try
        {
            // The hotkey only works while the quest menu is open and active.
            if (!_menu.isOpen || !_menu.isActiveAndEnabled) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.hKey.wasPressedThisFrame) Toggle();
        }
        catch { _menu = null; }
    }

    private static int _lastToggleFrame = -1;

    // Both the hotkey and the button work off the same preference. At most one
    // change per frame, so a key press that both trigger counts once.
    internal static void Toggle()
    {
        if (Time.frameCount == _lastToggleFrame) return;
        _lastToggleFrame = Time.frameCount;
        HideCompleted.Value = !HideCompleted.Value;
        // The choice is saved as soon as it changes.
        _category.SaveToFile(false);
    }

    // Iterates over a snapshot so stale panels can be removed along the way.
    private static void RefreshAll()
    {
        foreach (var pair in new List<KeyValuePair<nint, ChallengeCategoryPanel>>(CategoryPanels))
        {
            nint key = pair.Key;
            ChallengeCategoryPanel panel = pair.Value;
            // Panels that compare equal to null are removed from the map.
            if (panel == null) { CategoryPanels.Remove(key); continue; }
            try { Apply(panel); }
            catch (Exception e) { Log.Warning($"quest list: {e.Message}"); }
        }
        ToggleButton.RefreshVisibility();
    }

    private static void Apply(ChallengeCategoryPanel panel)
    {
        Il2CppSystem.Collections.Generic.Dictionary<ChallengeConfiguration, ChallengeProgressPanel> panels =
            panel.challengeProgressPanelsForConfigurations;
        if (panels == null) return;
        bool hide = HideCompleted.Value;
        ChallengeManager manager = GetChallengeManager();
        bool changed = false;
        var enumerator = panels.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var pair = enumerator.Current;
            ChallengeProgressPanel row = pair.Value;
            ChallengeConfiguration config = pair.Key;
            if (row == null || config == null) continue;
            // A row is kept when hiding is off, when there is no challenge manager, or when its
            // quest is not completed.
            bool keep = !hide || manager == null || !manager.IsCompleted(config.Id);
            // Only rows whose state differs are touched, so the layout is rebuilt only when
            // something actually changed.
            if (row.gameObject.activeSelf != keep)
            {
                row.gameObject.SetActive(keep);
                changed = true;
            }
        }
        // Rebuild the list layout right away so hidden rows leave no gaps.
        if (changed && panel.contentParent != null)
        {
            RectTransform box = panel.contentParent.TryCast<RectTransform>();
            if (box != null) LayoutRebuilder.ForceRebuildLayoutImmediate(box);
        }
    }

    // Null when there is no local player yet; then nothing is hidden.
    private static ChallengeManager GetChallengeManager()
    {
        // Errors here are treated the same as having no local player.
        try { return SingletonPersistent<LocalPlayer>.Instance?.GetChallengeManager(); }
        catch { return null; }
    }
}

// The checkmark button: a stone with the game's checkmark badge carved into it,
// lit while completed quests are shown, growing and brightening on hover or focus.
internal static partial class ToggleButton
{
    // Colours of the engraving, the stone face and the pocket bands around the badge.
    private static readonly Color Engraved = new Color(0.13f, 0.12f, 0.16f, 1f);
    private static readonly Color StoneFace = new Color(0.286f, 0.259f, 0.353f, 1f);
    private static readonly float[] BandShades = { 0.55f, 1.00f, 1.22f, 1.58f };

    private const string Name = "HideCompletedQuests_Button";
    private const float NormalScale = 0.95f;
    private const float HoverScale = 1.10f;
    private const float NormalBrightness = 0.70f;
    private const float HoverBrightness = 1.00f;
    private static float _fadeSeconds = 0.12f;

    private static GameObject _root;
    private static RectTransform _rootRect;
    private static Image _stone;
    private static Image _carved;
    private static Image _icon;
    private static Image[] _bands;
    private static Canvas _canvas;
    private static float _hover;
    private static float _lit = -1f;
    private static bool _hookHover;
    private static bool _navFocus;
    private static ChallengesPanel _menu;
    private static ButtonInteractionHookSoundPlayer _sound;

    // The pocket bands, one per shade, and the badge silhouette, cut from the
    // game's own badge.
    private sealed class Masks
    {
        public Sprite[] Bands;
        public Sprite Badge;
        public float Scale;
    }
    private static Masks _masks;

    // ------------------------------------------------------------ held focus

    internal static bool NavFocused => _navFocus && _root != null && _root.activeInHierarchy;

    // While the checkmark holds focus the current tab button is deselected and
    // its progress text hidden; when focus returns to the tab, both come back.
    // The event system's selection moves to the checkmark and back.
    internal static void SetNavFocus(bool focus, bool restoreTab = false)
    {
        // _navFocus is recorded even when the button does not exist yet. Repeating the current
        // state does nothing.
        if (_navFocus == focus) return;
        _navFocus = focus;
        if (_root == null) return;
        try
        {
            var button = _menu?.currentPair?.ChallengeCategoryButton;
            // The tab button changes only when gaining focus or when restoreTab asks. When focus
            // leaves any other way, the game's own tab change handles the tab.
            if (button != null && (focus || restoreTab))
            {
                if (focus) { button.Deselect(); button.HideProgressText(); }
                else { button.Select(); button.ShowProgressText(); }
            }
            var events = UnityEngine.EventSystems.EventSystem.current;
            if (focus)
            {
                _menu?.soundPlayer?.PlayOpenChallengeCategorySound();
                _previousSelection = events?.currentSelectedGameObject;
                events?.SetSelectedGameObject(_root);
            }
            else
            {
                // give the selection back if the checkmark still holds it
                _hookHover = false;
                // Native pointers are compared, so this matches the same underlying object
                // whichever wrapper holds it.
                if (events != null && events.currentSelectedGameObject != null &&
                    events.currentSelectedGameObject.Pointer == _root.Pointer)
                    events.SetSelectedGameObject(_previousSelection);
                _previousSelection = null;
            }
        }
        catch (Exception e) { HideCompletedQuestsMod.Log.Warning("focus: " + e.Message); }
    }

    internal static void PlayClick()
    {
        try { _sound?.PlayClickSound(); } catch { }
    }

    // The selection found when the checkmark took focus, restored when it leaves.
    private static GameObject _previousSelection;

    internal static void RefreshVisibility()
    {
        if (_root != null) _root.SetActive(HideCompletedQuestsMod.ShowButton.Value);
    }

    // Fades run on unscaled real time so they look the same at any frame rate.
    internal static void Tick()
    {
        // While the button is hidden or inactive, hover and focus are dropped, so it never
        // reappears already focused.
        if (_root == null || !_root.activeInHierarchy) { _hookHover = false; _navFocus = false; return; }
        // This is the fraction of a full fade to cover this frame. At 60 fps it is about 0.14, so
        // a full 0-to-1 fade takes 0.12 s.
        float toward = Time.unscaledDeltaTime / _fadeSeconds;

        // Confirm keys toggle hiding only while the checkmark holds navigation focus.
        if (_navFocus && ConfirmPressed()) { HideCompletedQuestsMod.Toggle(); PlayClick(); }

        float target = HideCompletedQuestsMod.HideCompleted.Value ? 0f : 1f;
        _lit = Mathf.MoveTowards(_lit, target, toward);

        float want = _navFocus || _hookHover || PointerOver() ? 1f : 0f;
        _hover = Mathf.MoveTowards(_hover, want, toward);
        ApplyLook();
    }

    private static bool ConfirmPressed()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame ||
            keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame)) return true;
        Gamepad pad = Gamepad.current;
        return pad != null && pad.buttonSouth.wasPressedThisFrame;
    }

    // Whether the mouse cursor is over the button.
    private static bool PointerOver()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null || _rootRect == null) return false;
        // Overlay canvases need a null camera for this test; the other canvas modes need the
        // canvas camera.
        Camera camera = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? _canvas.worldCamera : null;
        return RectTransformUtility.RectangleContainsScreenPoint(_rootRect, mouse.position.ReadValue(), camera);
    }

    // ------------------------------------------------------------- appearance

    private static void ApplyLook()
    {
        if (_icon == null) return;
        float h = Mathf.SmoothStep(0f, 1f, _hover);
        // _lit starts at -1, so the checkmark stays clamped at 0 for a while before its first
        // fade-in.
        float lit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_lit));
        float brightness = Mathf.Lerp(NormalBrightness, HoverBrightness, h);

        if (_stone != null)
        {
            float scale = Mathf.Lerp(NormalScale, HoverScale, h);
            _stone.rectTransform.localScale = new Vector3(scale, scale, 1f);
            _stone.color = new Color(brightness, brightness, brightness, 1f);
        }
        // The tint is 1 at rest and 1 / 0.70 ≈ 1.43 at full hover, so the engraving brightens in
        // step with the stone.
        float tint = brightness / NormalBrightness;
        Color natural = Scale(StoneFace, brightness);
        if (_bands != null) for (int i = 0; i < _bands.Length; i++)
            _bands[i].color = Scale(natural, BandShades[i]);
        _carved.color = Scale(Engraved, tint);
        // the checkmark itself fades out while completed quests are hidden
        Color glow = Scale(Color.white, Mathf.Lerp(0.92f, 1f, h));
        _icon.color = new Color(glow.r, glow.g, glow.b, lit);
    }

    private static Color Scale(Color c, float k) =>
        new Color(Mathf.Min(1f, c.r * k), Mathf.Min(1f, c.g * k), Mathf.Min(1f, c.b * k), c.a);

    private static void BuildIcon(ChallengesPanel panel, Transform parent, float stoneHeight)
    {
        Sprite source = null;
        try
        {
            var progressPrefab = panel.GetComponentInChildren<ChallengeCategoryPanel>(true)?.challengeProgressPanelPrefab;
            source = progressPrefab != null ? FindDeep(progressPrefab.transform, "Check_Image")?.GetComponent<Image>()?.sprite : null;
        }
        catch (Exception e) { HideCompletedQuestsMod.Log.Warning("checkmark icon: " + e.Message); }
        // If the prefab's checkmark cannot be found, the sprite is looked up by name instead.
        source ??= FindSprite("ui_lobby_ready");

        // The badge is half the stone's height; the pocket bands are scaled up
        // by the padding the carve added around it.
        float w = stoneHeight * 0.5f;
        // The masks are cached after the first successful carve. A failed carve leaves the cache
        // null, so it is tried again on the next build.
        _masks ??= CarveMasks(source);
        if (_masks != null)
        {
            // pocket bands first, then the engraved badge on top of them
            float bandSize = w * _masks.Scale;
            _bands = new Image[_masks.Bands.Length];
            for (int i = 0; i < _bands.Length; i++)
                _bands[i] = Layer("PocketBand" + i, parent, _masks.Bands[i], bandSize, Vector2.zero);
            _carved = Layer("Engraved", parent, _masks.Badge, w, Vector2.zero);
        }
        else _carved = Layer("Engraved", parent, source, w, Vector2.zero);
        // The glow layer is added last so it draws on top; its alpha follows the lit fade.
        _icon = Layer("Glow", parent, source, w, Vector2.zero);
    }

    // Reads the badge sprite back from the GPU and marks its bright, opaque
    // pixels. A flood fill from the border finds everything outside the badge;
    // the pocket is the outside ring within a radius of the badge's edge, split
    // by height into one mask per band shade.
    private static Masks CarveMasks(Sprite source)
    {
        if (source == null) return null;
        RenderTexture rt = null;
        RenderTexture prev = RenderTexture.active;
        try
        {
            Texture2D tex = source.texture;
            Rect tr = source.textureRect;
            rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            // ReadPixels copies from RenderTexture.active, so the blit target is made active here.
            // The finally block restores the previous target and releases the temporary texture.
            RenderTexture.active = rt;
            int sw = Mathf.RoundToInt(tr.width), sh = Mathf.RoundToInt(tr.height);
            Texture2D read = new Texture2D(sw, sh, TextureFormat.RGBA32, false);
            // Only the sprite's own rect within its texture is read, sized by the rounded width
            // and height.
            read.ReadPixels(new Rect(tr.x, tr.y, sw, sh), 0, 0);
            Il2CppStructArray<Color> pixels = read.GetPixels();
            UnityEngine.Object.Destroy(read);

            // The padding is at least 3 pixels, otherwise 14% of the sprite width. For example, a
            // width of 64 gives round(8.96) = 9. The same value is the carve radius, so the disc
            // stamped around the badge edge always fits inside the padded grid.
            int pad = Mathf.Max(3, Mathf.RoundToInt(sw * 0.14f));
            int w = sw + 2 * pad, h = sh + 2 * pad;
            bool[] mark = new bool[w * h];   // badge pixels, shifted by pad
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    Color c = pixels[y * sw + x];
                    float luma = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                    // Rec. 601 luma weights are used here. A pixel counts as badge only if it is
                    // more than half opaque and brighter than 0.55.
                    mark[(y + pad) * w + x + pad] = c.a > 0.5f && luma > 0.55f;
                }

            bool[] outside = new bool[w * h];
            Stack<int> fill = new Stack<int>();
            // All four borders are seeded. Because the padding is at least 3, border cells are
            // never badge pixels, so the fill can reach every outside cell connected to the
            // border.
            for (int x = 0; x < w; x++) { fill.Push(x); fill.Push((h - 1) * w + x); }
            for (int y = 0; y < h; y++) { fill.Push(y * w); fill.Push(y * w + w - 1); }
            while (fill.Count > 0)
            {
                int i = fill.Pop();
                // Cells that are already filled or belong to the badge stop the fill, so pushing a
                // cell twice is harmless.
                if (outside[i] || mark[i]) continue;
                outside[i] = true;
                int x = i % w, y = i / w;
                if (x > 0) fill.Push(i - 1);
                if (x < w - 1) fill.Push(i + 1);
                if (y > 0) fill.Push(i - w);
                if (y < h - 1) fill.Push(i + w);
            }

            bool[] carved = new bool[w * h];
            int r2 = pad * pad;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Only cells that are not outside (badge pixels and enclosed holes) are
                    // visited. Those touching the outside stamp a disc; the rest are cleared again
                    // below.
                    if (outside[y * w + x]) continue;
                    bool edge = (x > 0 && outside[y * w + x - 1]) || (x < w - 1 && outside[y * w + x + 1])
                        || (y > 0 && outside[(y - 1) * w + x]) || (y < h - 1 && outside[(y + 1) * w + x]);
                    if (!edge) { carved[y * w + x] = true; continue; }
                    // edge cells stamp a disc of radius pad
                    for (int dy = -pad; dy <= pad; dy++)
                        for (int dx = -pad; dx <= pad; dx++)
                        {
                            if (dx * dx + dy * dy > r2) continue;
                            int X = x + dx, Y = y + dy;
                            if (X >= 0 && X < w && Y >= 0 && Y < h) carved[Y * w + X] = true;
                        }
                }

            // topY is the highest carved row and botY the lowest. If nothing is carved they stay
            // at -1 and h, and the span below falls back to 1.
            int topY = -1, botY = h;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                // This clears the badge and its enclosed holes, leaving only the ring of outside
                // cells within the padding radius of the badge edge.
                if (!outside[i]) carved[i] = false;
                if (carved[i]) { topY = Mathf.Max(topY, y); botY = Mathf.Min(botY, y); }
            }
            // Split the pocket by height into one band per shade.
            var bands = new bool[BandShades.Length][];
            for (int i = 0; i < bands.Length; i++) bands[i] = new bool[w * h];
            float span = Mathf.Max(1f, topY - botY + 1f);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (!carved[i]) continue;
                // For example, with a span of 20 and 4 shades, the top row gives 0.025 and lands
                // in band 0, while the bottom row gives 0.975 and lands in band 3. The Min keeps
                // the index inside the array.
                float depth = (topY - y + 0.5f) / span;   // 0 at the top, 1 at the bottom
                bands[Mathf.Min(bands.Length - 1, (int)(depth * bands.Length))][i] = true;
            }

            float ppu = source.pixelsPerUnit;
            var masks = new Masks
            {
                Bands = new Sprite[bands.Length],
                Badge = MaskSprite(Crop(mark, w, pad, sw, sh), sw, sh, ppu),
                Scale = (float)w / sw,
            };
            for (int i = 0; i < bands.Length; i++)
                masks.Bands[i] = MaskSprite(bands[i], w, h, ppu);
            return masks;
        }
        catch (Exception e)
        {
            HideCompletedQuestsMod.Log.Warning("carved badge: " + e.Message);
            return null;
        }
        finally
        {
            RenderTexture.active = prev;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        }
    }

    private static bool[] Crop(bool[] src, int srcW, int pad, int w, int h)
    {
        bool[] m = new bool[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                m[y * w + x] = src[(y + pad) * srcW + x + pad];
        return m;
    }

    private static Sprite MaskSprite(bool[] mask, int w, int h, float ppu)
    {
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        Il2CppStructArray<Color32> pixels = new Il2CppStructArray<Color32>(w * h);
        Color32 on = new Color32(255, 255, 255, 255), off = new Color32(255, 255, 255, 0);
        for (int i = 0; i < pixels.Length; i++) pixels[i] = mask[i] ? on : off;
        tex.SetPixels32(pixels);
        tex.Apply();
        Sprite s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), ppu);
        s.hideFlags = HideFlags.HideAndDontSave;
        return s;
    }

    private static Image Layer(string name, Transform parent, Sprite sprite, float size, Vector2 offset)
    {
        RectTransform r = new GameObject("HideCompletedQuests_" + name).AddComponent<RectTransform>();
        r.SetParent(parent, false);
        r.pivot = new Vector2(0.5f, 0.5f);
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.sizeDelta = new Vector2(size, size);
        r.anchoredPosition = offset;
        Image image = r.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        // None of the layers catch clicks. Mouse hover comes from the rectangle test in
        // PointerOver instead.
        image.raycastTarget = false;
        return image;
    }

    // ----------------------------------------------------------------- helpers

    private static Transform FindDeep(Transform t, string name)
    {
        // The search is depth-first and returns the first match.
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform f = FindDeep(t.GetChild(i), name);
            if (f != null) return f;
        }
        return null;
    }

    private static float HoverSeconds(Animator animator)
    {
        try
        {
            var clips = animator?.runtimeAnimatorController?.animationClips;
            if (clips != null)
                foreach (AnimationClip clip in clips)
                    if (clip != null && clip.name.ToLowerInvariant().Contains("highlight") && clip.length > 0.01f)
                        return Mathf.Clamp(clip.length, 0.05f, 0.5f);
        }
        catch { }
        return 0.12f;
    }

    private static Sprite FindSprite(string name)
    {
        // This searches every loaded sprite and returns the first one with the given name.
        var all = Resources.FindObjectsOfTypeAll<Sprite>();
        for (int i = 0; i < all.Length; i++)
            if (all[i] != null && all[i].name == name) return all[i];
        return null;
    }
}
