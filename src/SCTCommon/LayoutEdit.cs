using UnityEngine;
using UnityEngine.InputSystem;

namespace SCTCommon;

// Mode disposition : les MovableBox se déplacent à la souris.
internal static class LayoutEdit
{
    public static bool Active { get; private set; }

    public static void Update(Key key)
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || key == Key.None) return;
        // Called from several behaviours, the toggle still happens once a frame; typing the key
        // into a text field is not a toggle.
        if (!keyboard[key].wasPressedThisFrame || SctLayout.IsTyping || _toggledAt == Time.unscaledTime) return;
        _toggledAt = Time.unscaledTime;
        Active = !Active;
        if (Active)
        {
            // The game may hide and lock the cursor; dragging needs it.
            _cursorVisible = Cursor.visible;
            _cursorLock = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        else
        {
            Cursor.visible = _cursorVisible;
            Cursor.lockState = _cursorLock;
        }
    }

    public static void DrawBanner(Key key, GUIStyle style)
    {
        if (!Active) return;
        if (_banner == null || _bannerBase != style)
        {
            _bannerBase = style;
            _banner = new GUIStyle(style) { alignment = TextAnchor.MiddleCenter };
        }
        const float width = 560f, height = 34f;
        GUI.Box(new Rect((Screen.width - width) / 2f, 10f, width, height),
            $"Disposition : fais glisser les cadres, [{key}] pour terminer", _banner);
    }

    private static float _toggledAt = -1f;
    private static bool _cursorVisible = true;
    private static CursorLockMode _cursorLock;
    private static GUIStyle _banner, _bannerBase;
}
