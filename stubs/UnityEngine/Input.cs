// Stand-in for the Unity engine (UnityEngine): the keyboard Input, whose state the host sets.
using System.Collections.Generic;

namespace UnityEngine {

    public enum KeyCode {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>
    /// Unlike Unity, which reads real devices, keys here come only from SetKey and TapKey, and
    /// GetKey and GetKeyDown change only when Host.FrameStarted fires after one of those calls.
    /// </summary>
    public static class Input {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>(), tapped = new HashSet<KeyCode>();
        static bool hooked;

        static void Hook() {
            if (hooked) return;
            hooked = true;
            Host.FrameStarted += Roll;
        }
        static void Roll() {
            previous.Clear();
            previous.UnionWith(current);
            current.Clear();
            current.UnionWith(held);
            foreach (var k in tapped) { current.Add(k); held.Remove(k); }
            tapped.Clear();
        }
        static readonly HashSet<KeyCode> current = new HashSet<KeyCode>();

        /// <summary>Host: holds or releases a key from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool down) { Hook(); if (down) held.Add(key); else held.Remove(key); }
        /// <summary>Host: presses a key for one frame.</summary>
        public static void TapKey(KeyCode key) { Hook(); tapped.Add(key); }
        internal static void Reset() { held.Clear(); previous.Clear(); tapped.Clear(); current.Clear(); hooked = false; }

        public static bool GetKey(KeyCode key) => current.Contains(key);
        public static bool GetKeyDown(KeyCode key) => current.Contains(key) && !previous.Contains(key);
    }
}
