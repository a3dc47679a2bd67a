using System;
using UnityEngine;

namespace SCTCommon;

// Le thème commun des fenêtres SCT : styles, fonds unis et primitives de
// dessin (bouton, case à cocher, champ, cadre) utilisés par SctLayout.
internal static class SctGui
{
    // Set to false when textures cannot be made: SctLayout then draws plain boxes.
    public static bool Themed { get; set; } = true;

    // Hauteur d'une ligne (bouton, case, champ, ligne de texte).
    public const float Row = 18f;

    public static GUIStyle Label => Make(ref _label, null, TextAnchor.MiddleLeft, new RectOffset(2, 2, 0, 0));
    public static GUIStyle RichBox => Make(ref _richBox, PanelColor, TextAnchor.UpperLeft, new RectOffset(8, 8, 6, 6), wrap: true);
    public static GUIStyle ScrollThumb => Make(ref _thumb, new Color(0.55f, 0.60f, 0.70f, 0.9f), TextAnchor.MiddleCenter, new RectOffset(0, 0, 0, 0));

    // Un nouveau style à chaque appel : l'appelant le garde et peut le modifier.
    public static GUIStyle BoxStyle(int fontSize, TextAnchor anchor)
    {
        GUIStyle style = null;
        return Make(ref style, PanelColor, anchor, new RectOffset(8, 8, 6, 6), fontSize, wrap: true);
    }

    public static GUIStyle TextureStyle(Texture2D texture)
    {
        var style = new GUIStyle();
        style.normal.background = texture;
        return style;
    }

    public static float TextHeight(string text)
    {
        int lines = 1;
        foreach (char c in text ?? "") if (c == '\n') lines++;
        return lines * Row;
    }

    // A click already taken this frame (NoteClick) no longer lands anywhere else, even when Use()
    // failed to mark the event, so a window never lets it through to what lies under it.
    public static bool Contains(Rect rect, Vector2 point)
    {
        if (point.x < rect.x || point.y < rect.y || point.x >= rect.x + rect.width || point.y >= rect.y + rect.height)
            return false;
        Event e = Event.current;
        return e == null || e.type != EventType.MouseDown || !ClickTaken(point);
    }

    public static void NoteClick(int owner, Vector2 pos)
    {
        _clickOwner = owner;
        _clickEvent = Event.current;
        _clickPos = pos;
        _clickTime = Time.unscaledTime;
    }

    // The same event object, frame and point: the click that was noted, not a later one.
    private static bool ClickTaken(Vector2 pos) =>
        _clickOwner != null && ReferenceEquals(_clickEvent, Event.current) && _clickTime == Time.unscaledTime
        && _clickPos.x == pos.x && _clickPos.y == pos.y;

    public static void Use(Event e)
    {
        // Unity refuses Use() on layout and repaint events.
        if (e == null || e.type == EventType.Repaint || e.type == EventType.Layout) return;
        try { e.Use(); }
        catch (Exception) { }
    }

    public static void DrawButton(Rect rect, string text, bool pressed)
    {
        if (!Repainting) return;
        GUIStyle style = pressed ? Make(ref _buttonOn, ButtonOnColor, TextAnchor.MiddleCenter, new RectOffset(4, 4, 2, 2))
                                 : Make(ref _button, ButtonColor, TextAnchor.MiddleCenter, new RectOffset(4, 4, 2, 2));
        style.Draw(rect, new GUIContent(text), false, pressed, pressed, false);
    }

    // Une case à gauche (cochée : un carré plein) puis le texte.
    public static void DrawCheck(Rect rect, string text, bool on)
    {
        if (!Repainting) return;
        const float size = 14f;
        var box = new Rect(rect.x + 2f, rect.y + (rect.height - size) / 2f, size, size);
        DrawField(box, false);
        if (on) DrawTexture(new Rect(box.x + 3f, box.y + 3f, size - 6f, size - 6f), Make(ref _mark, ButtonOnColor, TextAnchor.MiddleCenter, null));
        Make(ref _check, null, TextAnchor.MiddleLeft, new RectOffset(22, 2, 0, 0))
            .Draw(rect, new GUIContent(text), false, on, on, false);
    }

    public static void DrawField(Rect rect, bool focused)
    {
        GUIStyle style = focused ? Make(ref _fieldFocus, new Color(0.12f, 0.17f, 0.27f, 1f), TextAnchor.MiddleLeft, null)
                                 : Make(ref _field, new Color(0.05f, 0.06f, 0.08f, 0.95f), TextAnchor.MiddleLeft, null);
        if (Themed) GUI.Box(rect, "", style);
        else GUI.Box(rect, "");
    }

    public static void DrawSection(Rect rect)
    {
        if (Themed) GUI.Box(rect, "", Make(ref _section, new Color(0.15f, 0.17f, 0.22f, 0.95f), TextAnchor.UpperLeft, null));
        else GUI.Box(rect, "");
    }

    public static void DrawTexture(Rect rect, GUIStyle style)
    {
        Texture2D texture = style?.normal.background;
        if (texture != null) GUI.DrawTexture(rect, texture);
    }

    private static bool Repainting => Event.current == null || Event.current.type == EventType.Repaint;

    // A style is rebuilt when its texture is gone (destroyed objects compare equal to null).
    private static GUIStyle Make(ref GUIStyle cache, Color? background, TextAnchor anchor, RectOffset padding,
        int fontSize = 14, bool wrap = false)
    {
        if (cache != null && (background == null || !Themed || cache.normal.background != null)) return cache;
        var style = new GUIStyle { richText = true, wordWrap = wrap, fontSize = fontSize, alignment = anchor };
        if (padding != null) style.padding = padding;
        style.normal.textColor = Color.white;
        if (background.HasValue) style.normal.background = Solid(background.Value);
        return cache = style;
    }

    private static Texture2D Solid(Color color)
    {
        if (!Themed) return null;
        try
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixels(new[] { color });
            texture.Apply();
            // Survives scene loads, which would otherwise strip every window of its background.
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
        catch (Exception)
        {
            Themed = false;
            return null;
        }
    }

    private static readonly Color PanelColor = new Color(0.08f, 0.09f, 0.12f, 0.94f);
    private static readonly Color ButtonColor = new Color(0.22f, 0.25f, 0.32f, 1f);
    private static readonly Color ButtonOnColor = new Color(0.25f, 0.45f, 0.78f, 1f);

    private static GUIStyle _label, _richBox, _thumb, _button, _buttonOn, _check, _mark, _field, _fieldFocus, _section;
    private static int? _clickOwner;
    private static Event _clickEvent;
    private static Vector2 _clickPos;
    private static float _clickTime;
}
