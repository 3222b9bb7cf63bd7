/*
 * The toggle key as a binding in the mod menu's Controls screen, H until the player picks another.
 * Only OnInitializeMelon's check for the BrigadeModMenu assembly leads here, so without that mod
 * this class is never run and its assembly never asked for.
 */
using System.Runtime.CompilerServices;
using BrigadeModMenu;
using UnityEngine.InputSystem;

namespace HideCompletedQuests
{
    internal static class ToggleKey
    {
        private const string Id = "HideCompletedQuests.Toggle";

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register() => KeyBindings.Register(Id, "Hide Completed Quests", Key.H);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool WasPressed() => Keyboard.current?[KeyBindings.Get(Id)].wasPressedThisFrame == true;
    }
}
