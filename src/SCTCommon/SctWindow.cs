using System;
using UnityEngine;

namespace SCTCommon;

// Une fenêtre SCT : fond, barre de titre (déplaçable), puis le contenu écrit
// par `draw` dans un SctLayout. Le contenu est en coordonnées de la fenêtre
// (0,0 = son coin), comme GUI.Window.
internal class SctWindow
{
    public Rect Rect { get; set; }
    public bool Draggable { get; set; }

    // The owner opens and closes the window (its Close button, Escape, its key): `closable` only
    // says whether the player can close it at all, which the owner's own controls already show.
    public SctWindow(int id, Rect rect, Func<string> title, Action<SctLayout> draw, bool closable = true)
    {
        _id = id;
        Rect = rect;
        _title = title;
        _draw = draw;
    }

    public void OnGUI()
    {
        Event e = Event.current;
        // Dragging is handled in screen coordinates, before the group: the pointer may leave the
        // window while it follows.
        if (Draggable && e != null) Drag(e, new Rect(Rect.x, Rect.y, Rect.width, TitleHeight));

        Rect r = Rect;
        GUI.BeginGroup(r);
        try
        {
            var local = new Rect(0f, 0f, r.width, r.height);
            var bar = new Rect(0f, 0f, r.width, TitleHeight);
            GUI.Box(local, "", SctGui.RichBox);
            SctGui.DrawSection(bar);
            GUI.Label(new Rect(Margin, 0f, r.width - Margin * 2f, TitleHeight), "<b>" + _title() + "</b>", SctGui.Label);

            _layout.Begin(new Rect(Margin, TitleHeight + 6f, r.width - Margin * 2f, r.height - TitleHeight - 6f - Margin), _id);
            _draw(_layout);
            _layout.End();

            // A click on the window's background is taken too, so nothing drawn after it (another
            // window, a box being laid out) reacts to it.
            if (e != null && e.type == EventType.MouseDown && SctGui.Contains(local, e.mousePosition))
            {
                SctGui.NoteClick(_id, e.mousePosition);
                SctGui.Use(e);
            }
        }
        finally
        {
            // A failing draw must not leave the group open, which would offset every later GUI call.
            GUI.EndGroup();
        }
    }

    private void Drag(Event e, Rect bar)
    {
        if (e.type == EventType.MouseDown && SctGui.Contains(bar, e.mousePosition))
        {
            _dragging = true;
            _grabX = e.mousePosition.x - Rect.x;
            _grabY = e.mousePosition.y - Rect.y;
            SctGui.NoteClick(_id, e.mousePosition);
            SctGui.Use(e);
        }
        else if (_dragging && e.type == EventType.MouseDrag)
        {
            // Follows the pointer from where it grabbed the bar: the same as adding each move.
            Rect = new Rect(e.mousePosition.x - _grabX, e.mousePosition.y - _grabY, Rect.width, Rect.height);
            SctGui.Use(e);
        }
        else if (_dragging && e.type == EventType.MouseUp)
        {
            _dragging = false;
        }
    }

    private const float TitleHeight = 30f;
    private const float Margin = 10f;

    private readonly int _id;
    private readonly Func<string> _title;
    private readonly Action<SctLayout> _draw;
    // One layout per window keeps its widget keys (focus, scroll) stable across frames.
    private readonly SctLayout _layout = new SctLayout();
    private bool _dragging;
    private float _grabX, _grabY;
}
