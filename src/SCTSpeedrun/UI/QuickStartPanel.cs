/*
 * Draws a small main-menu window in the bottom-right corner whose single button opens the
 * mode-selection dialog for the captured menu controller. Each OnGUI first checks Visible, which
 * hides the panel whenever the menu is busy or another overlay or dialog covers it. The SctWindow
 * is created on the first visible frame, and Draw is passed to it as the body callback.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using SCTCommon;
using UnityEngine;

namespace SCTSpeedrun.UI;

// Petit panneau du menu principal : un bouton qui ouvre le choix du mode de la nouvelle partie.
internal class QuickStartPanel : MonoBehaviour
{
    private const float Width = 300f;
    private const float Height = 112f;

    private SctWindow _window;

    public QuickStartPanel(nint ptr) : base(ptr)
    {
    }

    /// <summary>
    /// True only when the panel setting is on, the tracker reports the menu, a menu controller has
    /// been captured, and the menu is not launching and has neither dialog open.
    /// </summary>
    private static bool Visible
    {
        get
        {
            MainMenuController menu = MenuCapturePatch.Menu;
            if (!Plugin.ShowMenuPanel.Value || !Tracker.InMenu || menu == null || menu.launching || ModeSelectDialog.IsOpen || MapWindow.IsOpen)
                return false;

            MainManager manager = MainManager.instance;
            // A scene transition or reveal in progress also hides the panel.
            if (manager != null && (manager.transitioning || manager.revealingScene))
                return false;

            if (menu.deleteOverlay != null && menu.deleteOverlay.activeSelf)
                return false;
            // A missing overlay counts as closed, so a menu without a credits overlay still shows
            // the panel.
            return menu.creditsOverlay == null || !menu.creditsOverlay.activeSelf;
        }
    }

    private void OnGUI()
    {
        if (!Visible)
            return;

        if (_window == null)
        {
            // The starting rect is 20 px from the bottom-right corner; on a 1920×1080 screen it is
            // placed at x 1600, y 948.
            _window = new SctWindow(378804,
                new Rect(Screen.width - Width - 20f, Screen.height - Height - 20f, Width, Height),
                () => "SCT", Draw, false);
        }
        // Keeps the window's position but resets its size to the fixed 300×112 every frame.
        _window.Rect = new Rect(_window.Rect.x, _window.Rect.y, Width, Height);
        _window.OnGUI();
    }

    [HideFromIl2Cpp]
    private void Draw(SctLayout ui)
    {
        MainMenuController menu = MenuCapturePatch.Menu;
        // The menu is read again because it may have gone null since Visible was checked.
        if (menu == null)
            return;

        string label = $"<size=17><b>{Lang.Pick("NOUVELLE PARTIE…", "NEW GAME…")}</b></size>\n"
            + $"<size=12><color=#AEB8C8>{Lang.Pick("Didacticiel · Normal · Speedrun · Hardcore…", "Tutorial · Normal · Speedrun · Hardcore…")}</color></size>";
        if (ui.Button(label, -1f, 58f))
            ModeSelectDialog.Open(menu);
    }
}
