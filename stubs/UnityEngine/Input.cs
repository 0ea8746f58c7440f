// Stand-in for UnityEngine.Input and KeyCode: key states that the host presses and releases between frames.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Space = 32,
        A = 97, D = 100, E = 101, M = 109, Q = 113, R = 114, S = 115, W = 119, X = 120, Y = 121,
        LeftShift = 304, LeftControl = 306,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        // The host presses and releases keys between frames; a press shows in GetKeyDown for the next frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && s_held.Add(key))
            {
                s_pressed.Add(key);
            }
            else if (!pressed)
            {
                s_held.Remove(key);
            }
        }

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_pressed);
            s_pressed.Clear();
        }

        internal static void ResetKeys()
        {
            s_held.Clear();
            s_pressed.Clear();
            s_down.Clear();
        }
    }
}
