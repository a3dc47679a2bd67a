// Stand-in for Unity's IMGUI (GUI, GUIStyle, GUIContent, GUIUtility): draws nothing, records what
// the Repaint pass drew (GUI.Drawn) so a host can print the screen and click a button by its text.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Records the IMGUI calls of the Repaint pass as DrawnElement entries. A rect is moved by the
    /// open groups' origins and cut to the innermost group's visible part. An element cut to
    /// nothing stays in the list but is marked Hidden. Calls made outside the Repaint pass record
    /// nothing.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    // One element of the last Repaint pass; Rect is in screen coordinates, clipped to its groups.
    public class DrawnElement
    {
        public string Kind { get; set; }
        public string Text { get; set; }
        public Rect Rect { get; set; }
        public bool On { get; set; }
        public bool Enabled { get; set; }
        public bool Hidden { get; set; }
        public override string ToString() => $"{Kind} \"{Text}\" {Rect}{(On ? " on" : "")}{(Enabled ? "" : " disabled")}{(Hidden ? " hidden" : "")}";
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        /// <summary>
        /// Unity's GUIStyle.Draw renders the style. This stub only records a "style" element,
        /// marked on when on or isActive, and ignores hover and keyboard focus.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("style", position, content?.text, on || isActive);
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static List<DrawnElement> Drawn { get; } = new List<DrawnElement>();

        // Each open group: its screen origin and its visible part (clipped by the enclosing groups).
        private static readonly Stack<(Vector2 Origin, Rect Clip)> _groups = new Stack<(Vector2, Rect)>();

        /// <summary>
        /// Unlike Unity, Label and Box ignore the style argument, so font, alignment and padding
        /// never change the recorded rect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text, false);
        public static void Box(Rect position, string text) => Record("box", position, text, false);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", position, text, false);
        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, "", false);

        public static void BeginGroup(Rect position)
        {
            Rect screen = ToScreen(position);
            _groups.Push((new Vector2(screen.x, screen.y), _groups.Count > 0 ? Intersect(screen, _groups.Peek().Clip) : screen));
        }

        public static void EndGroup()
        {
            if (_groups.Count > 0) _groups.Pop();
        }

        // Unity starts every OnGUI call from a clean state.
        internal static void BeginPass()
        {
            _groups.Clear();
            enabled = true;
            color = Color.white;
        }

        private static Vector2 Origin => _groups.Count > 0 ? _groups.Peek().Origin : Vector2.zero;

        private static Rect ToScreen(Rect r) => new Rect(r.x + Origin.x, r.y + Origin.y, r.width, r.height);

        // A point clipped away by the group cannot hit anything inside it.
        internal static Vector2 ToLocal(Vector2 screen)
        {
            if (_groups.Count > 0 && !_groups.Peek().Clip.Contains(screen)) return new Vector2(-100000f, -100000f);
            return screen - Origin;
        }

        internal static Vector2 ToScreen(Vector2 local) => local + Origin;

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.xMin, b.xMin), y = Mathf.Max(a.yMin, b.yMin);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }

        internal static void Record(string kind, Rect position, string text, bool on)
        {
            if (!Engine.Repainting && Event.current?.type != EventType.Repaint) return;
            Rect screen = ToScreen(position);
            bool hidden = false;
            if (_groups.Count > 0)
            {
                Rect visible = Intersect(screen, _groups.Peek().Clip);
                hidden = visible.width <= 0f || visible.height <= 0f;
                if (!hidden) screen = visible;
            }
            Drawn.Add(new DrawnElement { Kind = kind, Text = text ?? "", Rect = screen, On = on, Enabled = enabled, Hidden = hidden });
        }
    }
}
