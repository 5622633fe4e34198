// Stand-in for UnityEngine (not Unity): Input over a key state the host sets, KeyCode.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> wanted = new(), held = new(), down = new(), up = new();

        // Host side: a press lasting one step.
        public static void TapKey(KeyCode key) { wanted.Add(key); taps.Add(key); }
        static readonly HashSet<KeyCode> taps = new();

        /// <summary>
        /// Key state advances on each fixed step here, so GetKeyDown stays true for one fixed step,
        /// unlike Unity, which updates key state once per frame.
        /// </summary>
        static Input() { Engine.OnFixedStep += Apply; }

        static void Apply()
        {
            down.Clear(); up.Clear();
            foreach (var k in wanted) if (!held.Contains(k)) down.Add(k);
            foreach (var k in held) if (!wanted.Contains(k)) up.Add(k);
            held.Clear(); held.UnionWith(wanted);
            foreach (var k in taps) wanted.Remove(k);
            taps.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
