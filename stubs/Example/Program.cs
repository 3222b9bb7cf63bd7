// The start: a console host that does the mod loader's and the game's part, and no more. It loads
// one build of the mod as MelonLoader or BepInEx would, builds the game's quest menu from a quest
// file, then takes the player's input one frame a line from standard input and prints what the
// screen shows after each line. Log lines and sounds are printed as they happen.
//
//   dotnet run --project stubs/Example -- melon|bepinex QUESTS [--menu] [--badge GRID]
//
// --menu loads the mod menu (BrigadeModMenu) as if it were installed; --badge draws the quest
// row's checkmark badge from a text grid ('#' is a bright opaque pixel).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

internal static class Program
{
    private const string Help = "open | close | next | prev | key NAME | south | hover | away | click | complete ID"
        + " | set ENTRY true|false | rebind KEY | wait N";

    private static BasePlugin _plugin;
    private static bool _drawn;

    private static int Main(string[] args)
    {
        if (args.Length < 2 || args[0] != "melon" && args[0] != "bepinex")
        {
            Console.Error.WriteLine("usage: melon|bepinex QUESTS [--menu] [--badge GRID]");
            return 2;
        }
        int badge = Array.IndexOf(args, "--badge");
        if (args.Contains("--menu")) Assembly.Load("BrigadeModMenu");
        if (args[0] == "melon") Loader.Start(Path.Combine(AppContext.BaseDirectory, "HideCompletedQuests.dll"));
        else _plugin = Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "HideCompletedQuests.BepInEx.dll"));
        ChallengesPanel menu = Scene.Load(File.ReadAllLines(args[1]), badge < 0 ? null : File.ReadAllLines(args[badge + 1]));
        Console.WriteLine(Help);

        for (string line; (line = Console.ReadLine()) != null;)
        {
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (word.Length == 0) continue;
            Console.WriteLine("> " + line);
            int frames = 1;
            try { frames = Input(menu, word); }
            catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException or KeyNotFoundException)
            {
                Console.WriteLine("? " + Help);
            }
            for (int i = 0; i < frames; i++) Engine.Step();
            Show(menu);
        }
        return 0;
    }

    // Does what the line says and returns the number of frames to run.
    private static int Input(ChallengesPanel menu, string[] word)
    {
        switch (word[0])
        {
            case "open": menu.Open(); break;
            case "close": menu.Close(); break;
            case "next": menu.ChangePanel(1); break;
            case "prev": menu.ChangePanel(-1); break;
            case "key": Keyboard.current[Enum.Parse<Key>(word[1], true)].Press(); break;
            case "south": Gamepad.current.buttonSouth.Press(); break;
            case "away": Mouse.current.position.Move(new Vector2(-1000f, -1000f)); break;
            case "hover":
            case "click":
                GameObject checkmark = Checkmark();
                if (checkmark == null) { Console.WriteLine("no checkmark to point at"); break; }
                Mouse.current.position.Move(checkmark.transform.position);
                if (word[0] == "click") Mouse.current.leftButton.Press();
                break;
            case "complete":
                // The game redraws the open list when a quest's progress changes.
                LocalPlayer.Instance.GetChallengeManager().Complete(word[1]);
                menu.currentPair?.ChallengeCategoryPanel.UpdateChallengeVisuals();
                break;
            case "set":
                // As the mod menu's settings row, or another mod, changes a preference.
                bool value = bool.Parse(word[2]);
                if (_plugin == null) MelonPreferences.GetEntry<bool>("HideCompletedQuests", word[1]).Value = value;
                else if (_plugin.Config.TryGetEntry("HideCompletedQuests", word[1], out ConfigEntry<bool> entry)) entry.Value = value;
                else throw new ArgumentException(word[1]);
                break;
            case "rebind":
                // As the mod menu's Controls screen binds another key.
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "BrigadeModMenu"))
                    Console.WriteLine("the mod menu is not installed (--menu)");
                else Rebind(Enum.Parse<Key>(word[1], true));
                break;
            case "wait": return int.Parse(word[1]);
            default: throw new FormatException();
        }
        return 1;
    }

    private static void Rebind(Key key)
    {
        foreach (var binding in BrigadeModMenu.KeyBindings.Registered.ToList())
        {
            BrigadeModMenu.KeyBindings.Rebind(binding.Key, key);
            Console.WriteLine($"controls: {binding.Value} = {key}");
        }
    }

    private static GameObject Checkmark() =>
        Resources.FindObjectsOfTypeAll<Button>().FirstOrDefault(b => b.name == "HideCompletedQuests_Button")?.gameObject;

    private static Image Layer(string name) =>
        Resources.FindObjectsOfTypeAll<Image>().FirstOrDefault(i => i.name == "HideCompletedQuests_" + name);

    private static void Show(ChallengesPanel menu)
    {
        string tabs = string.Join("  ", menu.pairs.Select(pair =>
        {
            ChallengeCategoryButton tab = pair.ChallengeCategoryButton;
            var rows = pair.ChallengeCategoryPanel.challengeProgressPanelsForConfigurations.Values;
            string text = tab.name + (tab.progressText.activeSelf ? $" {rows.Count(r => r.completed)}/{rows.Count}" : "");
            return tab.selected ? $"[{text}]" : pair == menu.currentPair ? $"({text})" : text;
        }));
        Console.WriteLine($"menu: {(menu.isOpen ? "open" : "closed")}   tabs: {tabs}   ([ ] selected, ( ) current)");

        GameObject checkmark = Checkmark();
        if (checkmark == null) Console.WriteLine("checkmark: none");
        else
        {
            bool focused = EventSystem.current.currentSelectedGameObject == checkmark;
            Console.WriteLine($"checkmark: {(checkmark.activeSelf ? "shown" : "hidden")}{(focused ? ", focused" : "")}, "
                + $"lit {Layer("Glow").color.a:0.00}, scale {checkmark.transform.localScale.x:0.00}");
            if (!_drawn) DrawMasks();
            _drawn = true;
        }

        if (menu.isOpen && menu.currentPair != null)
            Console.WriteLine("quests: " + string.Join(" ", menu.currentPair.ChallengeCategoryPanel.challengeProgressPanelsForConfigurations.Values
                .Where(row => row.gameObject.activeSelf).Select(row => row.name + (row.completed ? "*" : ""))));
    }

    // The carved masks, top row first: the badge (#) and the pocket bands round it (0-3, top down).
    private static void DrawMasks()
    {
        Image badge = Layer("Engraved"), band = Layer("PocketBand0");
        if (band == null) { Console.WriteLine("masks: none, the plain layers are used"); return; }
        int w = band.sprite.texture.width, h = band.sprite.texture.height;
        int sw = badge.sprite.texture.width, pad = (w - sw) / 2;
        var grid = new char[h, w];
        for (int i = 3; i >= 0; i--)
        {
            var pixels = Layer("PocketBand" + i).sprite.texture.GetPixels();
            for (int p = 0; p < pixels.Length; p++) if (pixels[p].a > 0f) grid[p / w, p % w] = (char)('0' + i);
        }
        var mark = badge.sprite.texture.GetPixels();
        for (int p = 0; p < mark.Length; p++) if (mark[p].a > 0f) grid[p / sw + pad, p % sw + pad] = '#';
        Console.WriteLine("masks:");
        for (int y = h - 1; y >= 0; y--)
            Console.WriteLine("  " + string.Concat(Enumerable.Range(0, w).Select(x => grid[y, x] == 0 ? '.' : grid[y, x])));
    }
}
