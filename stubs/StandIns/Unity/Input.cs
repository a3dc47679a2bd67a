// Stand-in for Unity's input: IMGUI events (Event, EventType, KeyCode) and the Input System's
// keyboard (Keyboard, KeyControl, Key). The host feeds events and key presses to Engine.Frame.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Events keep screen positions and convert them through the open GUI group only when
    /// mousePosition is read or set. A key given to Keyboard.Press counts as pressed for the next
    /// frame only, then clears.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        KeypadEnter, UpArrow, DownArrow, LeftArrow, RightArrow, Delete
    }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        // Kept in screen coordinates; mousePosition reads it relative to the open GUI group.
        internal Vector2 screenPosition;
        public Vector2 mousePosition { get => GUI.ToLocal(screenPosition); set => screenPosition = GUI.ToScreen(value); }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 delta { get; set; }

        internal bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove
            or EventType.MouseDrag or EventType.ScrollWheel;

        // Unity refuses to use up layout and repaint events.
        public void Use()
        {
            if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
        }

        public static Event Mouse(EventType type, Vector2 screenPos, int button) =>
            new Event { type = type, screenPosition = screenPos, button = button };

        public static Event Key(KeyCode key, char character) =>
            new Event { type = EventType.KeyDown, keyCode = key, character = character };

        public static Event Scroll(Vector2 pos, float dy) =>
            new Event { type = EventType.ScrollWheel, screenPosition = pos, delta = new Vector2(0f, dy) };
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftArrow, RightArrow, UpArrow, DownArrow, Delete, Home, End, PageUp, PageDown
    }

    public class KeyControl
    {
        private readonly Key _key;
        internal KeyControl(Key key) { _key = key; }
        public bool wasPressedThisFrame => Keyboard.Pressed.Contains(_key);
    }

    public class Keyboard
    {
        /// <summary>
        /// In the Input System, Keyboard.current is null when no keyboard is attached; this stub
        /// always starts with one.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();

        private static readonly HashSet<Key> _next = new HashSet<Key>();
        internal static readonly HashSet<Key> Pressed = new HashSet<Key>();

        public KeyControl this[Key key] => new KeyControl(key);
        public KeyControl escapeKey => this[Key.Escape];

        // Marks a key pressed during the next Engine.Frame only.
        public static void Press(Key key) => _next.Add(key);

        internal static void BeginFrame()
        {
            Pressed.Clear();
            Pressed.UnionWith(_next);
            _next.Clear();
        }

        internal static void EndFrame() => Pressed.Clear();
    }
}
