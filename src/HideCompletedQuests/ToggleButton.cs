using System;
using UnityEngine;
using UnityEngine.UI;

namespace HideCompletedQuests;

internal static partial class ToggleButton
{
    // Runs each time the menu opens. The button is built once, in the row of tabs right after the
    // last tab and in its likeness; while it lives it is kept, and after it was destroyed (with its
    // menu) it is built again.
    internal static void Ensure(ChallengesPanel menu)
    {
        _menu = menu;
        if (_root != null) return;
        var pairs = menu.pairs;
        ChallengeCategoryButton tab = pairs != null && pairs.Count > 0 ? pairs[pairs.Count - 1].ChallengeCategoryButton : null;
        if (tab == null) return;
        RectTransform tabRect = tab.transform.TryCast<RectTransform>();

        _root = new GameObject(Name);
        _rootRect = _root.AddComponent<RectTransform>();
        _rootRect.SetParent(tab.transform.parent, false);
        _rootRect.SetSiblingIndex(tab.transform.GetSiblingIndex() + 1);
        _rootRect.sizeDelta = tabRect.sizeDelta;
        _rootRect.anchoredPosition = tabRect.anchoredPosition + new Vector2(tabRect.sizeDelta.x, 0f);

        _stone = _root.AddComponent<Image>();
        _stone.sprite = tab.GetComponent<Image>()?.sprite;
        _canvas = tab.GetComponentInParent<Canvas>();
        _sound = tab.GetComponent<ButtonInteractionHookSoundPlayer>();
        _fadeSeconds = HoverSeconds(tab.GetComponent<Animator>());
        BuildIcon(menu, _rootRect, tabRect.sizeDelta.y);

        Button button = _root.AddComponent<Button>();
        button.targetGraphic = _stone;
        // ApplyLook colours the stone itself.
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(new Action(() => { HideCompletedQuestsMod.Toggle(); PlayClick(); }));
        RefreshVisibility();
    }
}
