// Stand-in for Unity's keyboard input, not Unity: the host presses and releases keys; a press
// counts as "down" until the end of the next frame step.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Host: the player presses a key and holds it until Release.</summary>
        public static void Press(KeyCode key)
        {
            Held.Add(key);
            Down.Add(key);
        }

        public static void Release(KeyCode key) => Held.Remove(key);

        internal static void EndFrame() => Down.Clear();
    }
}
