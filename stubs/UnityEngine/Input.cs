// Stand-in for UnityEngine's Input, KeyCode and the host keyboard: the example and tests hold, press and scroll; down/up flags last one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>(), s_release = new HashSet<KeyCode>();
        static Vector2 s_scroll;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta => s_scroll;

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static void Hold(KeyCode key, bool held)
        {
            if (held) { if (s_held.Add(key)) s_down.Add(key); s_release.Remove(key); }
            else if (s_held.Remove(key)) s_up.Add(key);
        }
        public static void Press(KeyCode key) { Hold(key, true); s_release.Add(key); }
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void Scroll(float delta) => s_scroll = new Vector2(0f, s_scroll.y + delta);

        internal static void EndFrame()
        {
            s_down.Clear(); s_up.Clear(); s_scroll = Vector2.zero;
            foreach (KeyCode key in s_release) if (s_held.Remove(key)) s_up.Add(key);
            s_release.Clear();
        }
    }
}
