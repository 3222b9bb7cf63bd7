// Stand-in for the game's scene and save data: builds the quest menu as the game's scene holds it,
// from quest lines such as "Daily: d1* d2" (a category, then its quests; * marks one the player
// has completed), and an optional badge picture for the quest row's "Check_Image", one string a
// row from the top, '#' a bright opaque pixel.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Scene
{
    public static ChallengesPanel Load(string[] quests, string[] badge = null, bool localPlayer = true)
    {
        ChallengeManager manager = localPlayer ? new GameObject("LocalPlayer").AddComponent<LocalPlayer>().challengeManager : null;
        new GameObject("EventSystem").AddComponent<EventSystem>();
        Transform canvas = new GameObject("Canvas").AddComponent<Canvas>().transform;
        ChallengesPanel menu = Child("ChallengesPanel", canvas).AddComponent<ChallengesPanel>();
        menu.gameObject.SetActive(false);
        menu.soundPlayer = menu.gameObject.AddComponent<ChallengesPanelSoundPlayer>();
        Transform tabs = Child("Tabs", menu.transform).transform;
        var animator = new RuntimeAnimatorController
        {
            animationClips = new[] { new AnimationClip { name = "Normal", length = 0.1f }, new AnimationClip { name = "Highlighted", length = 0.25f } },
        };
        Sprite stone = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
        stone.name = "ui_tab_stone";

        ChallengeProgressPanel prefab = new GameObject("ChallengeProgressPanel").AddComponent<ChallengeProgressPanel>();
        prefab.gameObject.SetActive(false);
        if (badge != null) Child("Check_Image", prefab.transform).AddComponent<Image>().sprite = Picture(badge);

        foreach (string line in quests)
        {
            string[] parts = line.Split(':', 2);
            if (parts.Length < 2 || line.StartsWith("#")) continue;
            string category = parts[0].Trim();
            GameObject tab = Child(category, tabs);
            var tabRect = (RectTransform)tab.transform;
            tabRect.sizeDelta = new Vector2(120f, 40f);
            tabRect.anchoredPosition = new Vector2(120f * menu.pairs.Count, 0f);
            tab.AddComponent<Image>().sprite = stone;
            tab.AddComponent<Animator>().runtimeAnimatorController = animator;
            tab.AddComponent<ButtonInteractionHookSoundPlayer>();
            var button = tab.AddComponent<ChallengeCategoryButton>();
            button.progressText = Child("ProgressText", tab.transform);

            var panel = Child(category + " quests", menu.transform).AddComponent<ChallengeCategoryPanel>();
            panel.gameObject.SetActive(false);
            panel.contentParent = Child("Content", panel.transform).transform;
            panel.challengeProgressPanelPrefab = prefab;
            foreach (string quest in parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string id = quest.TrimEnd('*');
                panel.challengeConfigurations.Add(new ChallengeConfiguration { Id = id, name = id });
                if (quest.EndsWith("*")) manager?.Complete(id);
            }
            menu.pairs.Add(new CategoryButtonPanelPair { ChallengeCategoryButton = button, ChallengeCategoryPanel = panel });
        }
        return menu;
    }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static Sprite Picture(string[] rows)
    {
        int w = rows[0].Length, h = rows.Length;
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                pixels[(h - 1 - y) * w + x] = x < rows[y].Length && rows[y][x] == '#'
                    ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
        var texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        return Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
    }
}
