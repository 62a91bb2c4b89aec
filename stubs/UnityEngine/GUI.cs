// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI (GUI, GUIStyle, GUISkin,
// GUIContent). Nothing is drawn: each label/box/button text goes to the frame's screen
// text (Frame.ScreenText). A text drawn again at nearly the same place (a drop shadow) counts once.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIContent
    {
        public static GUIContent none => new("");
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new();
        public RectOffset border = new();
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
        }

        /// <summary>Size of the text in a fixed-pitch approximation: half the font size per character, 1.15 lines.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            string text = StripTags(content?.text ?? "");
            int longest = 0;
            string[] lines = text.Split('\n');
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * size * 0.5f, lines.Length * size * 1.15f);
        }

        internal static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    int j = s.IndexOf('>', i);
                    if (j > i) { i = j; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new() { fontSize = 13, wordWrap = true, normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        private static GUISkin s_skin;
        private static Rect s_lastRect;
        private static string s_lastText;

        public static GUISkin skin { get => s_skin ??= CreateSkin(); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        private static GUISkin CreateSkin() { var s = ScriptableObject.CreateInstance<GUISkin>(); s.name = "DefaultSkin"; return s; }

        internal static void BeginFrame()
        {
            s_lastText = null;
            matrix = Matrix4x4.identity;
            color = Color.white;
        }

        /// <summary>Puts the text on the screen unless it repeats the last text at nearly the same place.</summary>
        internal static void Draw(Rect position, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(position.x, position.y, 0f));
            var r = new Rect(p.x, p.y, position.width, position.height);
            // Only the position goes through the matrix; width and height are kept as given.
            // Example: "Hi" drawn at (10, 10) and then at (12, 11) reaches the frame text once,
            // but Unity would draw both.
            bool shadow = text == s_lastText && Mathf.Abs(r.x - s_lastRect.x) <= 4f && Mathf.Abs(r.y - s_lastRect.y) <= 4f;
            s_lastText = text; s_lastRect = r;
            if (!shadow) Frame.DrawText(text);
        }

        /// <summary>
        /// The style is ignored and nothing is rendered, while Unity draws the text with that
        /// style; this stub only hands the text to Draw.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Draw(position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Draw(position, content?.text);
        /// <summary>
        /// Empty body: Unity draws the texture into the rectangle, but this stub ignores every
        /// argument.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
    }
}
