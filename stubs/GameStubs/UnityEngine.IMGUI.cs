// Stand-in for UnityEngine's immediate-mode GUI (IMGUI): styles, fonts, events, and a GUI that
// records the labels and filled rects of each OnGUI pass into Engine.Drawn.
namespace UnityEngine
{
    public static class GUI
    {
        public static int depth;
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        /// <summary>
        /// Only position, text and the style color tinted by GUI.color are recorded; font, size,
        /// alignment and wrapping have no effect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Color c = style.normal.textColor;
            Record(position, new Color(c.r * color.r, c.g * color.g, c.b * color.b, c.a * color.a), text ?? "");
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (image != null) Record(position, color, null);
        }

        private static void Record(Rect r, Color c, string text)
        {
            // Outside an OnGUI pass the call is dropped, where Unity throws ArgumentException.
            if (Event.current != null) Engine.Drawn.Add(new Drawn(r, c, text, Event.current.type));
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public int fontSize = 13;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public Font font;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            font = other.font;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>Size of the text in this style: CJK and other wide characters take a full em, the rest about half.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float w = 0f;
            foreach (char ch in content.text ?? "") w += ch >= '\u2E80' ? fontSize : fontSize * 0.55f;
            return new Vector2(w, fontSize * 1.3f);
        }
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class Font : Object
    {
        public string name;
        public int fontSize;

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname, fontSize = size };
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public enum TextAnchor { MiddleLeft, MiddleRight }

    public enum FontStyle { Normal, Bold }

    public enum EventType { Repaint, Layout }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
    }
}
