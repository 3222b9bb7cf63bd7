/*
 * Checks the rules beneath the jobs: a failed hook is reported on its own while the rest keeps
 * working, two toggles in one frame count once, a missing local player shows everything, destroyed
 * lists leave the mod's private map, and the badge's ring is split into bands. The hook test
 * patches ChallengesPanel.Close with a transpiler before the mod starts and then flips a static
 * flag, so the mod's own patch of that method is the one that fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace HideCompletedQuests.Tests;

// The rules that the jobs rest on.
public class RuleTests : Game
{
    /// <summary>
    /// Stays false while the other mod's patch is applied, so that patch succeeds; set to true, it
    /// makes every later patch of Close fail.
    /// </summary>
    private static bool _breakPatching;

    // Another mod's transpiler that fails once the mod patches the same method again.
    private static IEnumerable<CodeInstruction> Broken(IEnumerable<CodeInstruction> code) =>
        _breakPatching ? throw new InvalidProgramException("broken by another mod") : code;

    [Fact]
    public void AHookThatFailsIsNamedAndTheModIsNotReady()
    {
        if (Isolated()) return;
        // Harmony runs every transpiler on a method again whenever that method is patched, so the
        // mod's later patch of Close reruns Broken and throws.
        new Harmony("another mod").Patch(AccessTools.Method(typeof(ChallengesPanel), "Close"),
            transpiler: new HarmonyMethod(typeof(RuleTests), nameof(Broken)));
        _breakPatching = true;
        ChallengesPanel menu = Start(Quests);
        string log = Output.ToString();
        Assert.Contains("[Error] failed to hook ChallengesPanel.Close: ", log);
        // Exactly one hook failure is logged, and the mod never reports ready.
        Assert.Single(log.Split("failed to hook").Skip(1));
        Assert.DoesNotContain("ready", log);
        Frame(menu.Open);
        Press(H);
        // The other hooks still work: the press hides the completed quests.
        Assert.Equal("d2", Visible(menu));
    }

    [Fact]
    public void TheHotkeyAndAClickInOneFrameToggleOnce()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        Mouse.current.position.Move(Checkmark().transform.position);
        // The hotkey and the click land in the same frame and must flip the setting only once, so
        // a further press turns it back off.
        Frame(() => { H.Press(); Mouse.current.leftButton.Press(); });
        Assert.True(Setting("HideCompleted").Value);
        Press(H);
        Assert.False(Setting("HideCompleted").Value);
    }

    [Fact]
    public void WithoutALocalPlayerEveryQuestIsShown()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests, localPlayer: false);
        Frame(menu.Open);
        Press(H);
        Assert.True(Setting("HideCompleted").Value);
        // The setting turns on, but with no local player nothing counts as completed.
        Assert.Equal("d1 d2 d3", Visible(menu));
    }

    [Fact]
    public void ADestroyedListIsDroppedFromTheMap()
    {
        if (Isolated()) return;
        ChallengesPanel menu = Start(Quests);
        Frame(menu.Open);
        Frame(() => menu.ChangePanel(1));
        // Reads the mod's private static CategoryPanels map through reflection to count the lists
        // it tracks.
        var lists = (IDictionary)AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "HideCompletedQuests")
            .GetType("HideCompletedQuests.HideCompletedQuestsMod").GetField("CategoryPanels", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal(2, lists.Count);
        UnityEngine.Object.Destroy(List(menu, 0).gameObject);
        Setting("HideCompleted").Value = true;
        // The next refilter after the destroy drops the dead list, leaving only the second one.
        Assert.Single(lists);
        Assert.Equal("w1", Visible(menu));
    }

    [Fact]
    public void TheBadgeIsCarvedIntoARingSplitIntoFourBandsByHeight()
    {
        if (Isolated()) return;
        string[] picture = { "........", "..####..", "..###...", "..####..", "..####..", "........" };
        ChallengesPanel menu = Start(Quests, badge: picture);
        Frame(menu.Open);

        var badge = new HashSet<(int x, int y)>();
        for (int row = 0; row < picture.Length; row++)
            for (int x = 0; x < picture[row].Length; x++)
                if (picture[row][x] == '#') badge.Add((x, picture.Length - 1 - row));
        Assert.Equal(badge, Cells(Layer("Engraved")));

        // The padding is 3 pixels on each side; the ring holds every pixel outside the badge
        // within 3 pixels of it, the notch included.
        const int pad = 3;
        // The padded grid is 14 by 12 pixels; a badge pixel b sits at (b.x + 3, b.y + 3) in it,
        // and a pixel joins the ring when it lies at most 3 from one of them.
        var ring = new HashSet<(int x, int y)>();
        for (int y = 0; y < picture.Length + 2 * pad; y++)
            for (int x = 0; x < picture[0].Length + 2 * pad; x++)
                if (!badge.Contains((x - pad, y - pad)) && badge.Any(b => Square(b.x + pad - x) + Square(b.y + pad - y) <= pad * pad))
                    ring.Add((x, y));
        HashSet<(int x, int y)>[] bands = Enumerable.Range(0, 4).Select(i => Cells(Layer("PocketBand" + i))).ToArray();
        Assert.Equal(ring, bands.SelectMany(b => b).ToHashSet());
        // The union has to equal the ring, and the counts have to add up to its size, so no pixel
        // is in two bands.
        Assert.Equal(ring.Count, bands.Sum(b => b.Count));
        // Every band lies wholly below the one before, so band 0 is the top and band 3 the bottom.
        for (int i = 0; i < 3; i++) Assert.True(bands[i + 1].Max(c => c.y) < bands[i].Min(c => c.y));
    }

    private static int Square(int n) => n * n;

    private static HashSet<(int x, int y)> Cells(Image layer)
    {
        Texture2D texture = layer.sprite.texture;
        var pixels = texture.GetPixels();
        var cells = new HashSet<(int x, int y)>();
        for (int i = 0; i < pixels.Length; i++)
            if (pixels[i].a > 0f) cells.Add((i % texture.width, i / texture.width));
        return cells;
    }
}
