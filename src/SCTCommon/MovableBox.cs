/*
 * A box the player drags with the mouse during layout mode, its place stored as "x;y" text in a
 * config entry. Each frame the caller gets the rectangle from Place and passes it to Edit in
 * OnGUI. Place prefers the live drag position, then the saved text, then the given default, and
 * always clamps the result onto the screen. Edit draws the outline and handles mouse down, drag
 * and up, writing the entry only on release.
 */
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace SCTCommon;

// Un cadre que le joueur déplace pendant la disposition (LayoutEdit). Sa
// position « x;y » est gardée dans une entrée de config, vide = place par défaut.
internal class MovableBox
{
    public MovableBox(ConfigFile config, string section, string key)
    {
        _config = config;
        _entry = config.Bind(section, key, "",
            "Position du cadre « x;y » en pixels (vide : place par défaut).");
    }

    public Rect Place(Rect defaultRect)
    {
        float x = defaultRect.x, y = defaultRect.y;
        // The drag position wins while grabbed, so the box follows the pointer before anything is
        // saved.
        if (_grabbed)
        {
            x = _dragX;
            y = _dragY;
        }
        else if (TryParse(_entry.Value, out float savedX, out float savedY))
        {
            x = savedX;
            y = savedY;
        }
        return OnScreen(x, y, defaultRect.width, defaultRect.height);
    }

    // Clamped each frame, so a place saved on a larger screen still shows the whole box.
    private static Rect OnScreen(float x, float y, float width, float height) => new Rect(
        Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - width)),
        Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - height)), width, height);

    public void Edit(Rect rect)
    {
        // Leaving layout mode mid-drag drops the grab without saving, so the box falls back to its
        // saved or default place.
        if (!LayoutEdit.Active)
        {
            _grabbed = false;
            return;
        }
        Outline(rect);

        Event e = Event.current;
        if (e == null) return;
        Vector2 pos = e.mousePosition;
        // Example: pressing at (130,60) on a box at (100,50) keeps the offset (30,10). Dragging to
        // (230,160) then puts the box at (200,150).
        if (e.type == EventType.MouseDown && SctGui.Contains(rect, pos))
        {
            _grabbed = true;
            _offsetX = pos.x - rect.x;
            _offsetY = pos.y - rect.y;
            _dragX = rect.x;
            _dragY = rect.y;
            SctGui.NoteClick(OwnerId, pos);
            SctGui.Use(e);
        }
        else if (_grabbed && e.type == EventType.MouseDrag)
        {
            _dragX = pos.x - _offsetX;
            _dragY = pos.y - _offsetY;
            SctGui.Use(e);
        }
        else if (_grabbed && e.type == EventType.MouseUp)
        {
            _grabbed = false;
            // The value is clamped before storing and rounded to whole pixels, so the text always
            // parses back into an on-screen place.
            Rect placed = OnScreen(pos.x - _offsetX, pos.y - _offsetY, rect.width, rect.height);
            _entry.Value = Mathf.RoundToInt(placed.x).ToString(CultureInfo.InvariantCulture) + ";" +
                           Mathf.RoundToInt(placed.y).ToString(CultureInfo.InvariantCulture);
            // When the config does not write itself on each set, it is saved here so the place
            // survives a restart.
            if (!_config.SaveOnConfigSet) _config.Save();
            SctGui.Use(e);
        }
    }

    // Un liseré de 2 px autour du cadre pendant la disposition.
    private static void Outline(Rect r)
    {
        Color previous = GUI.color;
        GUI.color = new Color(1f, 0.85f, 0.3f, 0.9f);
        Texture2D white = Texture2D.whiteTexture;
        GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, 2f), white);
        GUI.DrawTexture(new Rect(r.x - 2f, r.y + r.height, r.width + 4f, 2f), white);
        GUI.DrawTexture(new Rect(r.x - 2f, r.y, 2f, r.height), white);
        GUI.DrawTexture(new Rect(r.x + r.width, r.y, 2f, r.height), white);
        GUI.color = previous;
    }

    private static bool TryParse(string text, out float x, out float y)
    {
        x = y = 0f;
        // Text without exactly one ';', or with a part that is not a number, fails the parse, and
        // Place keeps the default.
        string[] parts = (text ?? "").Split(';');
        return parts.Length == 2
            && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
    }

    // Boxes are not SctWindows; they share one owner id for NoteClick.
    private const int OwnerId = -1;

    private readonly ConfigFile _config;
    private readonly ConfigEntry<string> _entry;
    private bool _grabbed;
    private float _offsetX, _offsetY, _dragX, _dragY;
}
