// Stand-in for Unity's Input System (UnityEngine.InputSystem: Keyboard, Mouse, Pointer, Key, InputControl<T>;
// UnityEngine.InputSystem.Controls: ButtonControl, KeyControl, AnyKeyControl, Vector2Control). There is always one
// keyboard and one mouse; the player loop (UnityEngine.StandIn.Engine) sets their state at the start of each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Digit1..Digit9 and Numpad0..Numpad9 are consecutive.
    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape, Delete, Home, End, PageUp, PageDown,
        LeftArrow, RightArrow, UpArrow, DownArrow, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, NumpadEnter, NumpadPlus,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputControl<T>
    {
        public abstract T ReadValue();
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys =
            Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None).ToDictionary(k => k, k => new KeyControl());

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => keys[key];
        public event Action<char> onTextInput;

        public AnyKeyControl anyKey { get; } = new AnyKeyControl();
        public ButtonControl shiftKey { get; } = new ButtonControl();
        public ButtonControl ctrlKey { get; } = new ButtonControl();

        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];

        // This frame's state: the keys held, and the text typed.
        internal void Set(ICollection<Key> held, string typed)
        {
            foreach (var k in keys) k.Value.Set(held.Contains(k.Key));
            anyKey.Set(held.Count > 0);
            shiftKey.Set(held.Contains(Key.LeftShift) || held.Contains(Key.RightShift));
            ctrlKey.Set(held.Contains(Key.LeftCtrl) || held.Contains(Key.RightCtrl));
            foreach (char c in typed) onTextInput?.Invoke(c);
        }
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
    }

    // Positions in screen pixels from the bottom left corner.
    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();

        public void WarpCursorPosition(Vector2 p) => position.value = p;

        // This frame's state: where the mouse is, how far it moved, the buttons held (0 left, 1 right, 2 middle), the wheel.
        internal void Set(Vector2 at, Vector2 moved, ICollection<int> held, Vector2 wheel)
        {
            position.value = at;
            delta.value = moved;
            scroll.value = wheel;
            leftButton.Set(held.Contains(0));
            rightButton.Set(held.Contains(1));
            middleButton.Set(held.Contains(2));
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            wasPressedThisFrame = down && !isPressed;
            wasReleasedThisFrame = !down && isPressed;
            isPressed = down;
        }
    }

    public class KeyControl : ButtonControl { }

    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }
}
