using System;
using UnityEngine;

namespace SCTCommon;

// Une fenêtre SCT : fond, barre de titre (déplaçable, bouton ×), puis le
// contenu écrit par `draw` dans un SctLayout. Le contenu est en coordonnées
// de la fenêtre (0,0 = son coin), comme GUI.Window.
internal class SctWindow
{
    public Rect Rect { get; set; }
    public bool Draggable { get; set; }

    public SctWindow(int id, Rect rect, Func<string> title, Action<SctLayout> draw, bool closable = true)
    {
        _id = id;
        Rect = rect;
        _title = title;
        _draw = draw;
        _closable = closable;
    }

    // Faux l'image où le × est cliqué : l'appelant ferme alors la fenêtre.
    public bool OnGUI()
    {
        Event e = Event.current;
        float closeSize = _closable ? TitleHeight - 8f : 0f;
        // Dragging is handled in screen coordinates, before the group: the pointer may leave the
        // window while it follows.
        if (Draggable && e != null) Drag(e, new Rect(Rect.x, Rect.y, Rect.width - closeSize - 8f, TitleHeight));

        Rect r = Rect;
        bool open = true;
        GUI.BeginGroup(r);
        try
        {
            var local = new Rect(0f, 0f, r.width, r.height);
            var bar = new Rect(0f, 0f, r.width, TitleHeight);
            GUI.Box(local, "", SctGui.RichBox);
            SctGui.DrawSection(bar);
            GUI.Label(new Rect(Margin, 0f, r.width - Margin * 2f - closeSize, TitleHeight), "<b>" + _title() + "</b>", SctGui.Label);

            if (_closable)
            {
                var close = new Rect(r.width - closeSize - 4f, 4f, closeSize, closeSize);
                if (e != null && e.type == EventType.MouseDown && SctGui.Contains(close, e.mousePosition))
                {
                    SctGui.NoteClick(_id, e.mousePosition);
                    SctGui.Use(e);
                    open = false;
                }
                SctGui.DrawButton(close, "×", false);
            }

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
        return open;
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
    private readonly bool _closable;
    // One layout per window keeps its widget keys (focus, scroll) stable across frames.
    private readonly SctLayout _layout = new SctLayout();
    private bool _dragging;
    private float _grabX, _grabY;
}
