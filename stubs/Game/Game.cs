// Stand-in for the game's own classes: the quest menu (ChallengesPanel) with its tabs and quest
// lists, the quest rows, the local player's ChallengeManager and the sound players, with the
// game's plain behaviour. A sound that plays is printed as "sound: name". The methods that mods
// hook are not inlined, as the game's native methods never are.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SingletonPersistent<T> : MonoBehaviour where T : SingletonPersistent<T>
{
    public SingletonPersistent() => Instance = (T)this;
    public static T Instance { get; private set; }
}

public class LocalPlayer : SingletonPersistent<LocalPlayer>
{
    public ChallengeManager challengeManager = new ChallengeManager();
    public ChallengeManager GetChallengeManager() => challengeManager;
}

public class ChallengeManager
{
    private readonly HashSet<string> _completed = new HashSet<string>();
    public bool IsCompleted(string id) => _completed.Contains(id);
    public void Complete(string id) => _completed.Add(id);
}

public class ChallengeConfiguration : UnityEngine.Object
{
    public string Id;
}

// One quest's row in a list.
public class ChallengeProgressPanel : MonoBehaviour
{
    public ChallengeConfiguration configuration;
    public bool completed;
}

// One category's quest list.
public class ChallengeCategoryPanel : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ChallengeConfiguration> challengeConfigurations =
        new Il2CppSystem.Collections.Generic.List<ChallengeConfiguration>();
    public Il2CppSystem.Collections.Generic.Dictionary<ChallengeConfiguration, ChallengeProgressPanel> challengeProgressPanelsForConfigurations =
        new Il2CppSystem.Collections.Generic.Dictionary<ChallengeConfiguration, ChallengeProgressPanel>();
    public Transform contentParent;
    public ChallengeProgressPanel challengeProgressPanelPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        gameObject.SetActive(true);
        if (challengeProgressPanelsForConfigurations.Count == 0) SpawnChallengePanels();
        UpdateChallengeVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnChallengePanels()
    {
        foreach (ChallengeProgressPanel old in challengeProgressPanelsForConfigurations.Values) Destroy(old.gameObject);
        challengeProgressPanelsForConfigurations.Clear();
        foreach (ChallengeConfiguration config in challengeConfigurations)
        {
            var row = new GameObject(config.Id).AddComponent<ChallengeProgressPanel>();
            row.transform.SetParent(contentParent, false);
            ((RectTransform)row.transform).sizeDelta = new Vector2(400f, 60f);
            row.configuration = config;
            challengeProgressPanelsForConfigurations[config] = row;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateChallengeVisuals()
    {
        ChallengeManager manager = LocalPlayer.Instance?.GetChallengeManager();
        foreach (ChallengeProgressPanel row in challengeProgressPanelsForConfigurations.Values)
            row.completed = manager != null && manager.IsCompleted(row.configuration.Id);
    }
}

public class ChallengeCategoryButton : MonoBehaviour
{
    public bool selected;
    public GameObject progressText;
    public void Select() => selected = true;
    public void Deselect() => selected = false;
    public void ShowProgressText() => progressText.SetActive(true);
    public void HideProgressText() => progressText.SetActive(false);
}

public class CategoryButtonPanelPair
{
    public ChallengeCategoryButton ChallengeCategoryButton;
    public ChallengeCategoryPanel ChallengeCategoryPanel;
}

public class ButtonInteractionHookSoundPlayer : MonoBehaviour
{
    public void PlayClickSound() => Console.WriteLine("sound: click");
}

public class ChallengesPanelSoundPlayer : MonoBehaviour
{
    public void PlayOpenChallengeCategorySound() => Console.WriteLine("sound: open category");
}

// The quest menu: a row of category tabs, each showing its quest list.
public class ChallengesPanel : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<CategoryButtonPanelPair> pairs =
        new Il2CppSystem.Collections.Generic.List<CategoryButtonPanelPair>();
    public CategoryButtonPanelPair currentPair;
    public ChallengesPanelSoundPlayer soundPlayer;
    public bool isOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
        ShowPanel(currentPair ?? pairs[0]);
    }

    // The tab keys: direction 1 is the next tab, -1 the previous one, wrapping round at both ends.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangePanel(int direction)
    {
        int index = pairs.IndexOf(currentPair) + direction;
        ShowPanel(pairs[(index % pairs.Count + pairs.Count) % pairs.Count]);
        soundPlayer?.PlayOpenChallengeCategorySound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPanel(CategoryButtonPanelPair pair)
    {
        if (currentPair != null && currentPair != pair)
        {
            currentPair.ChallengeCategoryButton.Deselect();
            currentPair.ChallengeCategoryPanel.gameObject.SetActive(false);
        }
        currentPair = pair;
        pair.ChallengeCategoryButton.Select();
        pair.ChallengeCategoryButton.ShowProgressText();
        pair.ChallengeCategoryPanel.Open();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        isOpen = false;
        gameObject.SetActive(false);
    }
}
