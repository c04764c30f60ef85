// Stand-in (Unity): Input (keys and mouse pressed by the host) and KeyCode.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pendingPress = new HashSet<KeyCode>(),
            pressedNow = new HashSet<KeyCode>(), downNow = new HashSet<KeyCode>(), upNow = new HashSet<KeyCode>(),
            pendingDown = new HashSet<KeyCode>(), pendingUp = new HashSet<KeyCode>(), lastPressed = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static Vector3 mouse;

        // ---- host members ----
        /// Key down for the next frame only (GetKeyDown and GetKey true that frame, GetKeyUp the frame after).
        public static void Press(KeyCode key) { pendingPress.Add(key); }
        /// Holds or releases a key; GetKeyDown/GetKeyUp fire on the next frame.
        public static void Hold(KeyCode key, bool isHeld)
        {
            if (isHeld) { if (held.Add(key)) pendingDown.Add(key); }
            else if (held.Remove(key)) pendingUp.Add(key);
        }
        public static void SetMousePosition(Vector3 position) { mouse = position; }
        public static void PressMouse(int button) { Press(KeyCode.Mouse0 + button); }
        public static void SetAxis(string axisName, float value) { axes[axisName] = value; }

        internal static void BeginFrame()
        {
            downNow.Clear(); upNow.Clear();
            foreach (var k in lastPressed) if (!held.Contains(k)) upNow.Add(k);
            upNow.UnionWith(pendingUp);
            downNow.UnionWith(pendingPress);
            downNow.UnionWith(pendingDown);
            pressedNow.Clear(); pressedNow.UnionWith(pendingPress);
            lastPressed.Clear(); lastPressed.UnionWith(pendingPress);
            pendingPress.Clear(); pendingDown.Clear(); pendingUp.Clear();
        }
        internal static void ResetAll()
        {
            held.Clear(); pendingPress.Clear(); pressedNow.Clear(); downNow.Clear(); upNow.Clear();
            pendingDown.Clear(); pendingUp.Clear(); lastPressed.Clear(); axes.Clear();
            mouse = Vector3.zero;
        }

        // ---- game side ----
        public static bool GetKey(KeyCode key) { return held.Contains(key) || pressedNow.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return downNow.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return upNow.Contains(key); }
        public static bool GetKey(string name) { return GetKey(Parse(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(Parse(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(Parse(name)); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        /// <summary>
        /// Always false in this stub, whereas Unity reports virtual buttons from its Input Manager
        /// and throws for a button name that is not set up.
        /// </summary>
        public static bool GetButton(string buttonName) { return false; }
        public static bool GetButtonDown(string buttonName) { return false; }
        public static bool GetButtonUp(string buttonName) { return false; }
        /// <summary>
        /// An axis the host never set reads 0 here, whereas Unity throws for an axis that is not
        /// set up. No smoothing is applied, so GetAxisRaw returns exactly the GetAxis value, unlike
        /// Unity, where GetAxis smooths keyboard axes.
        /// </summary>
        public static float GetAxis(string axisName) { return axes.TryGetValue(axisName, out var v) ? v : 0f; }
        public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }
        public static Vector3 mousePosition { get { return mouse; } }
        /// <summary>
        /// Only y is filled, from the "Mouse ScrollWheel" axis the host sets. x is always 0, while
        /// Unity also reports horizontal scrolling.
        /// </summary>
        public static Vector2 mouseScrollDelta { get { return new Vector2(0f, GetAxis("Mouse ScrollWheel")); } }
        public static bool anyKey { get { return held.Count > 0 || pressedNow.Count > 0; } }
        public static bool anyKeyDown { get { return downNow.Count > 0; } }
        /// <summary>
        /// Always true here, whereas Unity reports whether a mouse is actually detected.
        /// </summary>
        public static bool mousePresent { get { return true; } }

        static KeyCode Parse(string name)
        {
            if (string.IsNullOrEmpty(name)) return KeyCode.None;
            string n = name.Replace(" ", "");
            if (n.Length == 1 && char.IsDigit(n[0])) return KeyCode.Alpha0 + (n[0] - '0');
            if (n.StartsWith("[") && n.EndsWith("]") && n.Length == 3 && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            if (n.StartsWith("mouse", StringComparison.OrdinalIgnoreCase) && int.TryParse(n.Substring(5), out int b)) return KeyCode.Mouse0 + b;
            // Spaces are removed and the enum name is matched, so "left shift" works. Unity's
            // arrow names "up", "down", "left" and "right" match no member and throw here, but
            // Unity accepts them.
            if (Enum.TryParse(n, true, out KeyCode k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }
}
