/*
 * Drives the mod end to end against the game's challenges menu, one test per job. Each test starts
 * the game with the Quests fixture, opens the menu with Frame, acts through settings, key presses,
 * mouse clicks or tab changes, and checks the result through the names Visible reports, the saved
 * config text, the log in Output, or the checkmark's layers. In the Quests lists the first panel
 * shows d1 d2 d3 and the second w1 w2, and hiding completed quests leaves d2 and w1. Every test
 * returns at once when Isolated() is true.
 */
using System.IO;
using System.Linq;
using BrigadeModMenu;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace HideCompletedQuests.Tests;

// One test a job of SCOPE.md, each through the loader, the game's own methods and the mod's hooks.
public class JobTests : Game
{
    /// <summary>
    /// Relative path of the MelonLoader preferences file that the Melon start writes and the
    /// follow-up start reads again.
    /// </summary>
    private const string MelonFile = "UserData/MelonPreferences.cfg";

    [Fact]
    public void MelonStartHooksEverythingAndKeepsThePreferences()
    {
        // When Isolated() is true, this test hands the name of the follow-up method to Isolated
        // with newDirectory: false, so that method sees the preferences file this run saved.
        if (Isolated())
        {
            Isolated(nameof(NextStartReadsThePreferencesBack), newDirectory: false);
            return;
        }
        ChallengesPanel menu = Start(Quests);
        Assert.Contains("[Hide Completed Quests] ready", Output.ToString());
        Assert.DoesNotContain("[Error]", Output.ToString());
        string saved = File.ReadAllText(MelonFile);
        Assert.Contains("HideCompleted = false", saved);
        Assert.Contains("ShowButton = true", saved);
        Assert.Contains("Hotkey = true", saved);

        // The press only counts while the menu is open, so it has to be opened first; after the
        // toggle the file must already say true without a restart.
        Frame(menu.Open);
        Press(H);
        Assert.Contains("HideCompleted = true", File.ReadAllText(MelonFile));
    }

    private void NextStartReadsThePreferencesBack()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        // Only d2 shows with no key pressed, which holds only if the saved HideCompleted = true
        // was read back at start.
        Assert.Equal("d2", Visible(menu));
    }

    [Fact]
    public void BepInExStartRunsTheModOverItsLogAndConfig()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests, bepInEx: true);
        // BepInEx writes its own log prefix and config path, so both the message and the file
        // differ from the Melon start.
        Assert.Contains("[Info   :Hide Completed Quests] ready", Output.ToString());
        string config = "BepInEx/config/SpellBrigade.HideCompletedQuests.cfg";
        Assert.Contains("HideCompleted = false", File.ReadAllText(config));
        Assert.Contains("ShowButton = true", File.ReadAllText(config));
        Assert.Contains("Hotkey = true", File.ReadAllText(config));

        Frame(menu.Open);
        Press(H);
        Assert.Equal("d2", Visible(menu));
        Assert.Contains("HideCompleted = true", File.ReadAllText(config));
    }

    [Fact]
    public void ListsThatOpenSpawnOrUpdateAreFiltered()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        Assert.Equal("d1 d2 d3", Visible(menu));
        // Setting the value directly has to refilter the list already on screen, not only lists
        // opened later.
        Setting("HideCompleted").Value = true;
        Assert.Equal("d2", Visible(menu));
        Frame(() => menu.ChangePanel(1));
        Assert.Equal("w1", Visible(menu));
        LocalPlayer.Instance.GetChallengeManager().Complete("w1");
        Frame(menu.currentPair.ChallengeCategoryPanel.UpdateChallengeVisuals);
        // An empty string from Visible means no quest in the list is shown.
        Assert.Equal("", Visible(menu));
        // Rebuilding the panels must not bring the completed w1 back.
        Frame(menu.currentPair.ChallengeCategoryPanel.SpawnChallengePanels);
        Assert.Equal("", Visible(menu));
        Setting("HideCompleted").Value = false;
        Assert.Equal("w1 w2", Visible(menu));
    }

    [Fact]
    public void HTogglesOnlyWhileTheMenuIsOpenAndTheHotkeyIsOn()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        Frame(() => menu.ChangePanel(1));
        Press(H);
        Assert.Equal("w1", Visible(menu));
        // List 0 is filtered too, though it is not the panel on screen.
        Assert.Equal("d2", Visible(List(menu, 0)));
        Frame(menu.Close);
        Press(H);
        // Still true: the press while the menu was closed did nothing.
        Assert.True(Setting("HideCompleted").Value);
        Frame(menu.Open);
        Setting("Hotkey").Value = false;
        Press(H);
        Assert.True(Setting("HideCompleted").Value);
    }

    [Fact]
    public void TheModMenuKeyTogglesOnceRebound()
    {
        if (Isolated()) return;
        // No binding exists before start, and start registers exactly one.
        Assert.Empty(KeyBindings.Registered);
        ChallengesPanel menu = Start(Quests);
        string id = KeyBindings.Registered.Single().Key;
        Assert.Equal(Key.H, KeyBindings.Get(id));
        Frame(menu.Open);
        // After the rebind, the old key must stop toggling and only J toggles.
        KeyBindings.Rebind(id, Key.J);
        Press(H);
        Assert.Equal("d1 d2 d3", Visible(menu));
        Press(Keyboard.current[Key.J]);
        Assert.Equal("d2", Visible(menu));
    }

    [Fact]
    public void TheCheckmarkIsBuiltOnceClickedAndAnimated()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        GameObject checkmark = Checkmark();
        Transform lastTab = menu.pairs[2].ChallengeCategoryButton.transform;
        // The checkmark sits directly after the last category tab, pairs[2], among its siblings.
        Assert.Equal(lastTab.GetSiblingIndex() + 1, checkmark.transform.GetSiblingIndex());
        Frame(menu.Close);
        Frame(menu.Open);
        // Reopening reuses the same checkmark object instead of building a second one.
        Assert.Same(checkmark, Checkmark());

        // 30 frames settle the animation: while nothing is hidden the glow is fully opaque at
        // scale 0.95; after the click it fades to 0 and grows to 1.10.
        Frames(30);
        Assert.Equal(1f, Layer("Glow").color.a);
        Assert.Equal(0.95f, checkmark.transform.localScale.x, 3);
        Frame(() => { Mouse.current.position.Move(checkmark.transform.position); Mouse.current.leftButton.Press(); });
        Assert.Contains("sound: click", Output.ToString());
        Assert.Equal("d2", Visible(menu));
        Frames(30);
        Assert.Equal(0f, Layer("Glow").color.a);
        Assert.Equal(1.10f, checkmark.transform.localScale.x, 3);

        // Destroying the scene's root and loading it again checks that a fresh checkmark is built
        // for the new menu.
        Object.Destroy(menu.transform.parent.gameObject);
        menu = Scene.Load(Quests);
        Frame(menu.Open);
        Assert.NotNull(Checkmark());
    }

    [Fact]
    public void TabKeysReachTheCheckmarkFromBothEnds()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        ChallengeCategoryButton last = menu.pairs[2].ChallengeCategoryButton;
        Frame(menu.Open);
        // Stepping left from the first tab lands on the checkmark: currentPair is already
        // pairs[2], but that tab shows neither its selection nor its progress text.
        Frame(() => menu.ChangePanel(-1));
        Assert.Same(menu.pairs[2], menu.currentPair);
        Assert.True(Focused());
        Assert.False(last.selected || last.progressText.activeSelf);

        // A second step left leaves the checkmark and selects pairs[2] for real.
        Frame(() => menu.ChangePanel(-1));
        Assert.Same(menu.pairs[2], menu.currentPair);
        Assert.False(Focused());
        Assert.True(last.selected && last.progressText.activeSelf);

        Frame(() => menu.ChangePanel(1));
        Assert.True(Focused());
        // From the checkmark one step right wraps to pairs[0].
        Frame(() => menu.ChangePanel(1));
        Assert.Same(menu.pairs[0], menu.currentPair);
        Assert.False(Focused());

        Frame(() => menu.ChangePanel(-1));
        Assert.Same(menu.pairs[2], menu.currentPair);
        Assert.True(Focused());
        // Showing a panel directly drops the checkmark's focus, as closing the menu does.
        Frame(() => menu.ShowPanel(menu.pairs[1]));
        Assert.False(Focused());
        Frame(() => menu.ChangePanel(1));
        Frame(() => menu.ChangePanel(1));
        Assert.True(Focused());
        Frame(menu.Close);
        Assert.False(Focused());
    }

    [Fact]
    public void ConfirmKeysToggleOnlyWhileTheCheckmarkHasFocus()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        // Without focus on the checkmark, Enter leaves the setting unchanged.
        Press(Keyboard.current.enterKey);
        Assert.False(Setting("HideCompleted").Value);
        Frame(() => menu.ChangePanel(-1));
        Frame(() => menu.ChangePanel(-1));
        // Left, left, right ends on the checkmark: the first step focuses it, the second moves to
        // pairs[2], the third comes back.
        Frame(() => menu.ChangePanel(1));
        foreach (ButtonControl key in new ButtonControl[]
            { Keyboard.current.enterKey, Keyboard.current.numpadEnterKey, Keyboard.current.spaceKey, Gamepad.current.buttonSouth })
        {
            bool before = Setting("HideCompleted").Value;
            Press(key);
            // Each key must flip the value, so comparing with the value before it lets the loop
            // alternate true and false.
            Assert.NotEqual(before, Setting("HideCompleted").Value);
        }
    }

    [Fact]
    public void ShowButtonOffHidesItAndLeavesTabCyclingToTheGame()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        Setting("ShowButton").Value = false;
        Assert.False(Checkmark().activeSelf);
        // With the button hidden, stepping left never focuses it, and stepping right again returns
        // to pairs[0] as the game alone would.
        Frame(() => menu.ChangePanel(-1));
        Assert.False(Focused());
        Frame(() => menu.ChangePanel(1));
        Assert.Same(menu.pairs[0], menu.currentPair);
        Setting("ShowButton").Value = true;
        Assert.True(Checkmark().activeSelf);
    }

    [Fact]
    public void AChangeMadeElsewhereRedrawsEveryListAndTheButton()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        Frame(() => menu.ChangePanel(1));
        Frames(30);
        // The change comes from the setting, not from a click or key, yet both lists refilter and
        // the glow still fades to 0.
        Setting("HideCompleted").Value = true;
        Assert.Equal("d2", Visible(List(menu, 0)));
        Assert.Equal("w1", Visible(menu));
        Frames(30);
        Assert.Equal(0f, Layer("Glow").color.a);
    }
}
