// Stand-in for UnityEngine (IMGUI module + textures): GUI, GUIStyle, GUIContent, GUISkin, Event, Texture2D, Font.
// Nothing is drawn; texts drawn in a frame's Repaint pass are recorded in StandInEngine.DrawnText.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum TextAnchor { UpperLeft = 0, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic }
    public enum ScaleMode { StretchToFill }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public partial class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() => type = EventType.Used;
    }

    public partial class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) => this.text = text;
        public string text { get; set; } = "";
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            static GUIStyleState Copy(GUIStyleState s) => new() { textColor = s.textColor, background = s.background };
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            alignment = other.alignment; clipping = other.clipping; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            margin = new(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            richText = other.richText; wordWrap = other.wordWrap;
        }
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset margin { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        // Deterministic metrics: 7 px per character and 17 px per line at font size 14 (0 means 14).
        private float Size => fontSize > 0 ? fontSize : 14f;
        public float lineHeight => MathF.Ceiling(Size * 1.2f);
        private string[] Lines(GUIContent c) => (richText ? Regex.Replace(c?.text ?? "", "<[^>]*>", "") : c?.text ?? "").Split('\n');
        private float Width(string line) => line.Length * Size * 0.5f;
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            return new(lines.Max(Width) + padding.horizontal, lines.Length * lineHeight + padding.top + padding.bottom);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            var inner = Math.Max(1f, width - padding.horizontal);
            // Unlike Unity, no word is kept whole. Each line takes its width divided by the inner
            // width, rounded up, as rows. For example, 40 characters at size 14 are 280 px, so an
            // inner width of 100 gives 3 rows.
            var rows = Lines(content).Sum(l => wordWrap ? Math.Max(1, (int)MathF.Ceiling(Width(l) / inner)) : 1);
            return rows * lineHeight + padding.top + padding.bottom;
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; } = new() { wordWrap = true };
        public GUIStyle button { get; } = new() { alignment = TextAnchor.MiddleCenter };
    }

    public static partial class GUI
    {
        private static readonly Stack<Vector2> Groups = new();
        private static string _nextControlName, _focused = "";
        public static GUISkin skin { get; private set; } = new();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; }
        public static bool enabled { get; set; } = true;

        internal static void BeginPass() { Groups.Clear(); color = Color.white; matrix = Matrix4x4.identity; enabled = true; _nextControlName = null; }
        internal static void ResetState() { BeginPass(); skin = new(); depth = 0; _focused = ""; }
        private static void Record(string text) { if (Event.current?.type == EventType.Repaint) StandInEngine.DrawnText.Add(text ?? ""); }
        private static bool Hit(Rect r, Event e) => enabled && r.Contains(e.mousePosition - Groups.Aggregate(Vector2.zero, (a, b) => a + b));

        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(content?.text);
        /// <summary>A drawn texture shows in the frame's text by its name, when it has one; a render texture without one
        /// (a camera's picture) by its size.</summary>
        private static void Record(Texture image)
        {
            if (image && !string.IsNullOrEmpty(image.name)) Record("texture " + image.name);
            else if (image is RenderTexture picture && picture) Record($"render texture {picture.width}x{picture.height}");
        }
        public static void DrawTexture(Rect position, Texture image) => Record(image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record(image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Record(image);
        public static void BeginGroup(Rect position) => Groups.Push(position.position);
        public static void EndGroup() { if (Groups.Count > 0) Groups.Pop(); }

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(text);
            var offset = Groups.Aggregate(Vector2.zero, (a, b) => a + b);
            if (Event.current?.type == EventType.Repaint)
                StandInEngine.DrawnButtons.Add((text ?? "", new Rect(position.x + offset.x, position.y + offset.y, position.width, position.height)));
            var e = Event.current;
            // Unlike Unity, which answers true only when the press also began on this button, any
            // mouse-up inside the rect counts as a click. The rect is tested after subtracting the
            // summed group offsets.
            if (e == null || !Hit(position, e)) return false;
            if (e.type == EventType.MouseDown) e.Use(); // takes the press, like Unity's hot control
            return e.type == EventType.MouseUp;
        }

        public static void SetNextControlName(string name) => _nextControlName = name;
        public static void FocusControl(string name) => _focused = name ?? "";

        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, 0, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            var name = _nextControlName;
            _nextControlName = null;
            var e = Event.current;
            // Unlike Unity, a field takes keys only when it was named with SetNextControlName and
            // that name was passed to FocusControl, since clicking focuses nothing. There is no
            // cursor: typing only appends, and Backspace drops the last character.
            if (e?.type == EventType.KeyDown && !string.IsNullOrEmpty(name) && name == _focused)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text[..^1]; e.Use(); }
                else if (e.character >= ' ' && e.character != '\x7f' && !char.IsControl(e.character))
                {
                    if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Record(text);
            return text;
        }
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width; base.height = height;
            _pixels = new Color[width * height];
        }
        /// <summary>
        /// Its pixels stay at default Color, with all channels zero, unlike Unity's white texture.
        /// </summary>
        public static Texture2D whiteTexture => _white ? _white : _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public partial class Font : Object { }
}
