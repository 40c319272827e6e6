// Stand-in for Unity's Input System devices (UnityEngine.InputSystem.Key, Keyboard, Pointer, Mouse, LowLevel.IMECompositionString; written from the scripts' calls and Unity's public docs). The key script (InputScript) is their only source.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public class Keyboard
    {
        readonly ButtonControl[] keys = new ButtonControl[(int)Key.OEM5 + 1];
        /// <summary>
        /// Here current always holds an instance even with no device attached; in Unity,
        /// Keyboard.current and Mouse.current are null when no such device is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public event Action<char> onTextInput;
        public event Action<IMECompositionString> onIMECompositionChange;

        Keyboard() { for (int i = 0; i < keys.Length; i++) keys[i] = new ButtonControl(); }

        /// <summary>
        /// Keys are plain ButtonControls here, where Unity returns KeyControl with its keyCode, and
        /// only some of Unity's named key properties follow.
        /// </summary>
        public ButtonControl this[Key key] => keys[(int)key];
        public ButtonControl shiftKey { get; } = new ButtonControl();
        public ButtonControl aKey => this[Key.A];
        public ButtonControl bKey => this[Key.B];
        public ButtonControl cKey => this[Key.C];
        public ButtonControl dKey => this[Key.D];
        public ButtonControl eKey => this[Key.E];
        public ButtonControl fKey => this[Key.F];
        public ButtonControl gKey => this[Key.G];
        public ButtonControl hKey => this[Key.H];
        public ButtonControl iKey => this[Key.I];
        public ButtonControl jKey => this[Key.J];
        public ButtonControl kKey => this[Key.K];
        public ButtonControl lKey => this[Key.L];
        public ButtonControl mKey => this[Key.M];
        public ButtonControl nKey => this[Key.N];
        public ButtonControl oKey => this[Key.O];
        public ButtonControl pKey => this[Key.P];
        public ButtonControl qKey => this[Key.Q];
        public ButtonControl rKey => this[Key.R];
        public ButtonControl sKey => this[Key.S];
        public ButtonControl tKey => this[Key.T];
        public ButtonControl uKey => this[Key.U];
        public ButtonControl vKey => this[Key.V];
        public ButtonControl wKey => this[Key.W];
        public ButtonControl xKey => this[Key.X];
        public ButtonControl yKey => this[Key.Y];
        public ButtonControl zKey => this[Key.Z];
        public ButtonControl digit0Key => this[Key.Digit0];
        public ButtonControl spaceKey => this[Key.Space];
        public ButtonControl enterKey => this[Key.Enter];
        public ButtonControl tabKey => this[Key.Tab];
        public ButtonControl commaKey => this[Key.Comma];
        public ButtonControl escapeKey => this[Key.Escape];
        public ButtonControl backspaceKey => this[Key.Backspace];
        public ButtonControl leftArrowKey => this[Key.LeftArrow];
        public ButtonControl rightArrowKey => this[Key.RightArrow];
        public ButtonControl upArrowKey => this[Key.UpArrow];
        public ButtonControl downArrowKey => this[Key.DownArrow];
        public ButtonControl leftCtrlKey => this[Key.LeftCtrl];
        public ButtonControl rightCtrlKey => this[Key.RightCtrl];
        public ButtonControl leftMetaKey => this[Key.LeftMeta];
        public ButtonControl rightMetaKey => this[Key.RightMeta];
        public ButtonControl numpadEnterKey => this[Key.NumpadEnter];
        public ButtonControl numpad1Key => this[Key.Numpad1];
        public ButtonControl numpad2Key => this[Key.Numpad2];
        public ButtonControl numpad3Key => this[Key.Numpad3];
        public ButtonControl numpad4Key => this[Key.Numpad4];
        public ButtonControl numpad5Key => this[Key.Numpad5];
        public ButtonControl f1Key => this[Key.F1];
        public ButtonControl f2Key => this[Key.F2];
        public ButtonControl f3Key => this[Key.F3];
        public ButtonControl f4Key => this[Key.F4];
        public ButtonControl f5Key => this[Key.F5];

        internal void SetKey(Key key, bool down)
        {
            this[key].Set(down);
            shiftKey.Set(this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed);
        }

        internal void Type(string text) { foreach (char c in text) onTextInput?.Invoke(c); }
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    /// <summary>
    /// This Mouse and its Pointer base lack the delta, press, forwardButton and backButton controls
    /// that Unity's have.
    /// </summary>
    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        Mouse() { }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct IMECompositionString
    {
        readonly string text;
        public IMECompositionString(string characters) { text = characters; }
        public int Count => text?.Length ?? 0;
        public override string ToString() => text ?? "";
    }
}
