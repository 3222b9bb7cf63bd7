using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// The tests share the working directory: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HideCompletedQuests.Tests;

// Each test runs in a process of its own, where the engine, the game, the loader and the mod
// start from nothing as in a new start of the game, in a new working directory.
public abstract class Game
{
    protected static readonly string[] Quests = { "Daily: d1* d2 d3*", "Weekly: w1 w2*", "Misc: m1* m2" };
    private static bool _inProcess;
    protected static StringWriter Output;

    // Runs one test (type name, method name) in this process: how Isolated starts it.
    private static int Main(string[] args)
    {
        _inProcess = true;
        Type type = Type.GetType(args[0]);
        try { type.GetMethod(args[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(Activator.CreateInstance(type), null); }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(e.InnerException);
            return 1;
        }
        return 0;
    }

    // True in the test runner, after the named test has run in a process of its own; false there.
    protected bool Isolated([CallerMemberName] string test = null, bool newDirectory = true)
    {
        if (_inProcess) return false;
        if (newDirectory) Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("hcq").FullName);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        start.ArgumentList.Add(GetType().Assembly.Location);
        start.ArgumentList.Add(GetType().FullName);
        start.ArgumentList.Add(test);
        using Process process = Process.Start(start);
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return true;
    }

    private static string Mod(string file) => Path.Combine(AppContext.BaseDirectory, file);

    // The loader starts the mod, then the game loads the scene with the quest menu.
    protected static ChallengesPanel Start(string[] quests, bool bepInEx = false, string[] badge = null, bool localPlayer = true)
    {
        Console.SetOut(Output = new StringWriter());
        if (bepInEx) BepInEx.Chainloader.Start(Mod("HideCompletedQuests.BepInEx.dll"));
        else Loader.Start(Mod("HideCompletedQuests.dll"));
        return Scene.Load(quests, badge, localPlayer);
    }

    protected static MelonPreferences_Entry<bool> Setting(string name) => MelonPreferences.GetEntry<bool>("HideCompletedQuests", name);

    // One frame, with what the player does in it.
    protected static void Frame(Action input = null)
    {
        input?.Invoke();
        Engine.Step();
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    protected static void Press(ButtonControl control) => Frame(control.Press);
    protected static KeyControl H => Keyboard.current.hKey;

    protected static string Visible(ChallengeCategoryPanel list) => string.Join(" ",
        list.challengeProgressPanelsForConfigurations.Values.Where(row => row.gameObject.activeSelf).Select(row => row.name));

    protected static string Visible(ChallengesPanel menu) => Visible(menu.currentPair.ChallengeCategoryPanel);
    protected static ChallengeCategoryPanel List(ChallengesPanel menu, int tab) => menu.pairs[tab].ChallengeCategoryPanel;

    protected static GameObject Checkmark() =>
        Resources.FindObjectsOfTypeAll<Button>().SingleOrDefault(b => b.name == "HideCompletedQuests_Button")?.gameObject;

    protected static Image Layer(string name) =>
        Resources.FindObjectsOfTypeAll<Image>().FirstOrDefault(i => i.name == "HideCompletedQuests_" + name);

    protected static bool Focused() =>
        UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == Checkmark();
}
