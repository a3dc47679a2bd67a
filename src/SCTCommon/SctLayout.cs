using System.Collections.Generic;
using System;
using UnityEngine;

namespace SCTCommon;

// Auto-layout GUI : l'appelant écrit ses éléments dans l'ordre et le layout
// calcule lui-même l'endroit où chacun est dessiné (en colonne, en ligne ou
// dans des colonnes côte à côte). Le dessin passe par GUI.Label / GUI.Box et
// les primitives de SctGui.
internal class SctLayout
{
    /// <summary>
    /// Y of the current frame. Inside a row this is still the row's top until EndHorizontal moves
    /// it down.
    /// </summary>
    public float Bottom => _f.Y;

    // Largeur restante sur la ligne courante (moins ce qui a déjà été posé).
    public float Width => _f.Horizontal ? _f.Width - (_f.RowX - _f.X) : _f.Width;

    /// <summary>
    /// Resetting the counter means each frame hands out the same keys, as long as widgets are
    /// called in the same order.
    /// </summary>
    public void Begin(Rect area, int owner = 0)
    {
        _frames.Clear();
        _owner = owner;
        _counter = 0;
        _f = new Frame { X = area.x, Y = area.y, Width = area.width };
    }

    public void End()
    {
        if (_f.Horizontal) EndHorizontal();
    }

    // Identité stable d'un widget d'une image à l'autre : un compteur commun à
    // tous les widgets, préfixé par le propriétaire.
    private string NextKey()
    {
        // The key depends only on call order. A widget added or skipped conditionally shifts the
        // keys of every later widget, which moves focus, box heights and scroll offsets onto the
        // wrong widget. The owner prefix keeps layouts apart in the static dictionaries.
        return _owner + ":" + _counter++;
    }

    // Réserve l'emplacement du prochain élément sans le dessiner.
    private Rect Next(float width, float height)
    {
        if (_f.Horizontal)
        {
            // A negative width fills what is left of the row.
            float w = width < 0 ? _f.Width - (_f.RowX - _f.X) : width;
            Rect rect = new Rect(_f.RowX, _f.Y, w, height);
            _f.RowX += w + Pad;
            _f.RowHeight = Math.Max(_f.RowHeight, height);
            return rect;
        }
        else
        {
            Rect rect = new Rect(_f.X, _f.Y, width < 0 ? _f.Width : width, height);
            _f.Y += height + Pad;
            return rect;
        }
    }

    public void Space(float height = 8f)
    {
        // Inside a row the space is horizontal, despite the parameter name.
        if (_f.Horizontal) _f.RowX += height;
        else _f.Y += height;
    }

    public void BeginHorizontal()
    {
        // Frame is a struct, so the push stores a copy and Pop restores the outer frame unchanged.
        _frames.Push(_f);
        _f.Horizontal = true;
        _f.RowX = _f.X;
        _f.RowHeight = 0;
    }

    public void EndHorizontal()
    {
        float height = _f.RowHeight;
        _f = _frames.Pop();
        // The row takes the height of its tallest element, plus Pad.
        _f.Y += height + Pad;
    }

    public void BeginColumn(float width = -1f)
    {
        // The column opens at the row's current X. By default it takes the rest of the row.
        float w = width < 0 ? _f.Width - (_f.RowX - _f.X) : width;
        _frames.Push(_f);
        _columnTops.Push(_f.Y);
        _f = new Frame { X = _f.RowX, Y = _f.Y, Width = w };
    }

    public void EndColumn()
    {
        // Column height is measured from the Y recorded at BeginColumn.
        float height = _f.Y - _columnTops.Pop();
        float width = _f.Width;
        _f = _frames.Pop();
        // The enclosing row advances past the column and grows to its height.
        _f.RowX += width + Pad;
        _f.RowHeight = Math.Max(_f.RowHeight, height);
    }

    // Le cadre est dessiné avant son contenu, avec la hauteur mesurée à l'image
    // précédente ; EndBox met cette hauteur à jour.
    public void BeginBox()
    {
        string key = NextKey();
        float height;
        BoxHeights.TryGetValue(key, out height);
        float pad = SctGui.Themed ? 10f : 6f;
        float inset = SctGui.Themed ? 8f : 4f;

        // On the first frame the height is unknown (0), so no frame is drawn. It appears from the
        // next frame, sized from this one.
        if (height > 0f)
        {
            if (SctGui.Themed)
                SctGui.DrawSection(new Rect(_f.X, _f.Y, _f.Width, height));
            else
                GUI.Box(new Rect(_f.X, _f.Y, _f.Width, height), "");
        }

        _frames.Push(_f);
        _f.X += pad;
        _f.Width -= pad * 2f;
        _f.Y += inset;
        // The stored start is the box top, before the inset.
        _boxKeys.Push((key, _f.Y - inset));
    }

    public void EndBox()
    {
        var key = _boxKeys.Pop();
        float childrenBottom = _f.Y + (SctGui.Themed ? 4f : 0f);
        _f = _frames.Pop();
        // Example, unthemed: the box starts at 100, children start at 104, and the final Y is 150,
        // so the height is 150 - 100 + 2 = 52. Themed adds 4 more.
        BoxHeights[key.Key] = childrenBottom - key.Start + 2f;
        _f.Y = childrenBottom + 2f + Pad;
    }

    public void Label(string text, float width = -1f)
    {
        // Only multi-line text is measured; a single line gets one row.
        float h = text.Contains("\n") ? SctGui.TextHeight(text) : SctGui.Row;
        GUI.Label(Next(width, h), text, SctGui.Label);
    }

    public void Header(string text, string hint = null)
    {
        GUI.Label(Next(-1, 28f), "<size=17><b>" + text + "</b></size>", SctGui.Label);
        if (hint != null)
        {
            string color = SctGui.Themed ? "AEB8C8" : "999999";
            Label("<color=#" + color + ">" + hint + "</color>");
        }
    }

    // Un clic compte à l'appui du bouton de la souris dans la zone.
    private bool Clicked(Rect rect)
    {
        // When the GUI is disabled, clicks are ignored.
        if (!GUI.enabled) return false;
        Event current = Event.current;
        if (current != null && current.type == EventType.MouseDown && SctGui.Contains(rect, current.mousePosition))
        {
            SctGui.NoteClick(_owner, current.mousePosition);
            // Consuming the event stops overlapping widgets from also reacting to it.
            SctGui.Use(current);
            return true;
        }
        return false;
    }

    // Une zone libre que l'appelant dessine lui-même ; AreaClick() rapporte un
    // clic dans cette zone (point local et bouton).
    public Rect Area(float width, float height)
    {
        return Next(width, height);
    }

    public bool AreaClick(Rect rect, out Vector2 local, out int button)
    {
        local = Vector2.zero;
        button = -1;
        if (!GUI.enabled) return false;
        Event current = Event.current;
        if (current == null || current.type != EventType.MouseDown || !SctGui.Contains(rect, current.mousePosition))
        {
            return false;
        }

        local = new Vector2(current.mousePosition.x - rect.x, current.mousePosition.y - rect.y);
        // If the button cannot be read, it counts as the main button (0).
        try { button = current.button; } catch (Exception) { button = 0; }
        SctGui.NoteClick(_owner, current.mousePosition);
        SctGui.Use(current);
        return true;
    }

    public bool Button(string text, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = SctGui.Row;
        Rect rect = Next(width, height);
        bool clicked = Clicked(rect);
        SctGui.DrawButton(rect, text, false);
        return clicked;
    }

    public bool Toggle(bool value, string text, float width = -1f)
    {
        Rect rect = Next(width, SctGui.Row);
        // The value flips on the press, not on release.
        if (Clicked(rect)) value = !value;
        SctGui.DrawCheck(rect, text, value);
        return value;
    }

    // Un bouton qui reste enfoncé tant que la valeur est vraie.
    public bool ToggleButton(bool value, string text, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = SctGui.Row;
        Rect rect = Next(width, height);
        if (Clicked(rect)) value = !value;
        SctGui.DrawButton(rect, text, value);
        return value;
    }

    // Un seul bouton enfoncé à la fois ; la barre se partage la largeur donnée
    // ou, à défaut, la largeur restante.
    public int Toolbar(int selected, string[] labels, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = SctGui.Row;
        float total = width < 0 ? Width : width;
        // Next adds Pad after each button. Example: 300 wide with 3 labels gives (300 - 8) / 3 ≈
        // 97.3 each.
        float itemWidth = (total - Pad * (labels.Length - 1)) / labels.Length;
        bool wasHorizontal = _f.Horizontal;
        // Opens a temporary row when none is open, so the buttons sit side by side.
        if (!wasHorizontal) BeginHorizontal();
        int result = selected;
        for (int i = 0; i < labels.Length; i++)
        {
            Rect rect = Next(itemWidth, height);
            if (Clicked(rect)) result = i;
            SctGui.DrawButton(rect, labels[i], i == result);
        }
        if (!wasHorizontal) EndHorizontal();
        return result;
    }

    // Une poignée qu'on fait glisser le long d'une barre ; la barre et la
    // poignée sont dessinées à la main.
    public float Slider(float value, float min, float max, float width = -1f)
    {
        string key = NextKey();
        Rect rect = Next(width, SctGui.Row);
        Rect track = new Rect(rect.x, rect.y + rect.height / 2f - 3f, rect.width, 6f);
        // With max ≤ min the handle stays at the left.
        float ratio = max > min ? Mathf.Clamp01((value - min) / (max - min)) : 0f;
        // The 12 px handle travels over track.width - 12.
        Rect handle = new Rect(track.x + ratio * (track.width - 12f), rect.y + 2f, 12f, rect.height - 4f);
        if (SctGui.Themed) {
            SctGui.DrawField(track, false);
            SctGui.DrawButton(handle, "", _activeSlider == key);
        } else {
            GUI.Box(track, "");
            GUI.Box(handle, "");
        }

        Event current = Event.current;
        if (current.type == EventType.MouseDown && SctGui.Contains(rect, current.mousePosition))
        {
            // _activeSlider is static, so only one slider across all layouts is dragged at a time.
            _activeSlider = key;
            SctGui.Use(current);
        }
        else if (current.type == EventType.MouseUp && _activeSlider == key)
        {
            _activeSlider = null;
            SctGui.Use(current);
        }
        if (_activeSlider == key)
        {
            // Used is accepted so that the press consumed just above still sets the value on that
            // same frame.
            if (current.type == EventType.MouseDrag || current.type == EventType.MouseDown || current.type == EventType.Used)
            {
                // Max(1) avoids a division by zero on a zero-width track.
                float pointerRatio = Mathf.Clamp01((current.mousePosition.x - track.x) / Math.Max(1f, track.width));
                value = min + pointerRatio * (max - min);
            }
        }
        return value;
    }

    // Un champ de texte saisi au clavier (jusqu'à maxLength caractères). Un seul
    // champ a le clavier à la fois : celui qu'on vient de cliquer ; Entrée ou
    // Échap le relâchent.
    public string TextField(string value, int maxLength, float width = -1f)
    {
        string key = NextKey();
        Rect rect = Next(width, SctGui.Row);
        bool hasFocus = _focusedField == key;
        Event current = Event.current;
        if (current.type == EventType.MouseDown)
        {
            if (SctGui.Contains(rect, current.mousePosition))
            {
                _focusedField = key;
                hasFocus = true;
                SctGui.Use(current);
            }
            else if (hasFocus)
            {
                // A click outside drops focus without consuming the event, so the widget under the
                // pointer still gets it.
                _focusedField = null;
                hasFocus = false;
            }
        }

        value = value ?? "";
        if (hasFocus && current.type == EventType.KeyDown)
        {
            if (current.keyCode == KeyCode.Backspace)
            {
                if (value.Length > 0) value = value.Substring(0, value.Length - 1);
                SctGui.Use(current);
            }
            else if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter || current.keyCode == KeyCode.Escape)
            {
                _focusedField = null;
                SctGui.Use(current);
            }
            else if (current.character != 0 && !char.IsControl(current.character))
            {
                if (value.Length < maxLength) value += current.character;
                SctGui.Use(current);
            }
        }

        // The caret shows during the first half of every second.
        bool showCaret = hasFocus && Time.realtimeSinceStartup % 1.0f < 0.5f;
        if (SctGui.Themed)
            SctGui.DrawField(rect, hasFocus);
        else
            GUI.Box(rect, "");
        GUI.Label(new Rect(rect.x + 6f, rect.y, rect.width - 12f, rect.height), value + (showCaret ? "|" : ""), SctGui.Label);
        return value;
    }

    /// <summary>
    /// True as long as any field, in any layout, has the keyboard.
    /// </summary>
    public static bool IsTyping => _focusedField != null;

    // Un conteneur à défilement construit avec un GUI.BeginGroup (qui découpe son
    // contenu et le décale de son offset), la molette pour le défilement et un
    // GUI.Box pour le repère. Appels BeginScroll() / EndScroll() imbriqués comme
    // BeginHorizontal() / EndHorizontal().
    public void BeginScroll(float height, string id = null)
    {
        // An explicit id keeps the offset independent of call order.
        string key = id ?? NextKey();
        Rect rect = Next(-1, height);
        float offset;
        ScrollOffsets.TryGetValue(key, out offset);
        float contentHeight;
        ContentHeights.TryGetValue(key, out contentHeight);

        Event current = Event.current;
        if (current.type == EventType.ScrollWheel && SctGui.Contains(rect, current.mousePosition))
        {
            // 20 px per wheel step.
            offset += current.delta.y * 20f;
            SctGui.Use(current);
        }
        // The clamp uses the content height measured on the previous frame. Example: content 500
        // and view 200 give a maximum offset of 300.
        offset = Mathf.Clamp(offset, 0f, Math.Max(0f, contentHeight - height));
        ScrollOffsets[key] = offset;

        if (contentHeight > height)
        {
            // The thumb is proportional to the visible fraction, at least 20. Example: height 200
            // and content 500 give 80. At offset 150 it sits at rect.y + 120 * 0.5 = rect.y + 60.
            float barHeight = Math.Max(20f, height * height / contentHeight);
            float barY = rect.y + (height - barHeight) * (offset / (contentHeight - height));
            GUI.Box(new Rect(rect.x + rect.width - 6f, barY, 6f, barHeight), "", SctGui.ScrollThumb);
        }

        // 8 px on the right are kept for the thumb. Group coordinates are local, so the frame
        // restarts at X = 0.
        GUI.BeginGroup(new Rect(rect.x, rect.y, rect.width - 8f, height));
        _frames.Push(_f);
        _scrollKeys.Push((key, height));
        _f = new Frame { X = 0, Y = -offset, Width = rect.width - 8f };
    }

    public void EndScroll()
    {
        string key = _scrollKeys.Pop().Key;
        float offset;
        ScrollOffsets.TryGetValue(key, out offset);
        // Y started at -offset, so adding the offset back gives the full content height, including
        // the last Pad.
        ContentHeights[key] = _f.Y + offset;
        GUI.EndGroup();
        _f = _frames.Pop();
    }

    private struct Frame
    {
        public float X;
        public float Y;
        public float Width;
        public bool Horizontal;
        public float RowX;
        public float RowHeight;
    }

    /// <summary>
    /// Gap added after every element, row and column.
    /// </summary>
    private const float Pad = 4f;

    private Frame _f;
    private int _owner;
    private int _counter;
    private static string _activeSlider;
    private static string _focusedField;
    private readonly Stack<Frame> _frames = new Stack<Frame>();
    private readonly Stack<float> _columnTops = new Stack<float>();
    private static readonly Dictionary<string, float> ScrollOffsets = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> ContentHeights = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> BoxHeights = new Dictionary<string, float>();
    private readonly Stack<(string Key, float Start)> _boxKeys = new Stack<(string Key, float Start)>();
    private readonly Stack<(string Key, float Height)> _scrollKeys = new Stack<(string Key, float Height)>();
}
