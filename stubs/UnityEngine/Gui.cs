// Stand-in for Unity's immediate mode GUI (UnityEngine.GUI, GUIStyle, GUIStyleState, GUIContent, GUISkin, GUIUtility,
// Font, FontStyle, TextAnchor, TextClipping, ScaleMode, Event, EventType): nothing is drawn; GUI.Label records each text
// with its screen rectangle (UnityEngine.StandIn.Engine.Texts), and styles measure text plainly from the font size.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { Repaint }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerRight }

    public enum TextClipping { Clip }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font { name = fontNames.FirstOrDefault() ?? "" };
    }

    public class GUIContent
    {
        internal string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        const float CharWidth = 0.55f, LineHeight = 1.15f, DefaultSize = 13f;

        internal GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
        }

        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor };

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        float Size => fontSize > 0 ? fontSize : DefaultSize;

        // The text as shown: without the rich text tags when they are on.
        internal string Shown(string text) =>
            richText ? Regex.Replace(text ?? "", "</?(b|i|size|color|material|quad)(=[^>]*)?>", "") : text ?? "";

        // Each character is 0.55 of the font size wide, each line 1.15 of it high.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Shown(content.text).Split('\n');
            return new Vector2(lines.Max(l => l.Length) * CharWidth * Size + padding.left + padding.right,
                lines.Length * LineHeight * Size + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            string[] lines = Shown(content.text).Split('\n');
            int perLine = Mathf.Max(1, Mathf.FloorToInt((width - padding.left - padding.right) / (CharWidth * Size)));
            int count = wordWrap ? lines.Sum(l => Wrapped(l, perLine)) : lines.Length;
            return count * LineHeight * Size + padding.top + padding.bottom;
        }

        // Lines that one paragraph takes, broken between words (inside a word longer than a line).
        static int Wrapped(string paragraph, int perLine)
        {
            int lines = 1, used = 0;
            foreach (string word in paragraph.Split(' '))
            {
                if (used > 0 && used + 1 + word.Length > perLine) { lines++; used = 0; }
                used += (used > 0 ? 1 : 0) + word.Length;
                while (used > perLine) { lines++; used -= perLine; }
            }
            return lines;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, richText = true };
    }

    public static class GUIUtility
    {
        // Turns what is drawn next by angle degrees (clockwise on the screen) about pivot.
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float a = angle * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            var turn = Matrix4x4.identity;
            turn.m00 = c; turn.m01 = -s; turn.m10 = s; turn.m11 = c;
            turn.m03 = pivot.x - c * pivot.x + s * pivot.y;
            turn.m13 = pivot.y - s * pivot.x - c * pivot.y;
            GUI.matrix = Matrix4x4.Mul(turn, GUI.matrix);
        }
    }

    public static class GUI
    {
        static readonly Stack<Vector2> clips = new Stack<Vector2>();
        internal static readonly List<(Rect Rect, string Text)> texts = new List<(Rect, string)>();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            string shown = style.Shown(text);
            if (shown.Length > 0) texts.Add((OnScreen(position), shown));
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        // Until EndClip, positions are from the top left corner of r.
        public static void BeginClip(Rect r) => clips.Push(Offset + new Vector2(r.x, r.y));

        public static void EndClip()
        {
            if (clips.Count > 0) clips.Pop();
        }

        static Vector2 Offset => clips.Count > 0 ? clips.Peek() : Vector2.zero;

        // Where r is on the screen, through the clip offset and GUI.matrix (the box around it when turned).
        static Rect OnScreen(Rect r)
        {
            Vector2 o = Offset;
            Matrix4x4 m = matrix;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax) })
            {
                float x = p.x + o.x, y = p.y + o.y;
                float sx = m.m00 * x + m.m01 * y + m.m03, sy = m.m10 * x + m.m11 * y + m.m13;
                minX = Mathf.Min(minX, sx); maxX = Mathf.Max(maxX, sx); minY = Mathf.Min(minY, sy); maxY = Mathf.Max(maxY, sy);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        // Before each OnGUI call, as Unity does.
        internal static void Reset()
        {
            matrix = Matrix4x4.identity;
            clips.Clear();
        }
    }
}
