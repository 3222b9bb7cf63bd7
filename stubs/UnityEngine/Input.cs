// Stand-in for Unity's Input System (UnityEngine.InputSystem): one keyboard, gamepad and mouse.
// The host presses a key or button with Press(), which counts for the current frame only, and
// moves the mouse with Move().
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, NumpadEnter, Escape, Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public class ButtonControl
    {
        private int _pressedFrame = -1;
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;
        public void Press() => _pressedFrame = Time.frameCount;
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        private Vector2 _value;
        public Vector2 ReadValue() => _value;
        public void Move(Vector2 to) => _value = to;
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = Enum.GetValues<Key>().ToDictionary(k => k, k => new KeyControl());
        /// <summary>
        /// Always set in this stub, and Gamepad.current likewise, while in the Input System current
        /// is null when no such device is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => _keys[key];
        public KeyControl hKey => this[Key.H];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl spaceKey => this[Key.Space];
    }

    public sealed class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }
}
