/*
 * Holds the menu palette, shared textures and GUIStyles as static state. Init builds the styles
 * once and then applies scale 1. ApplyScale rewrites each style's font size and padding from fixed
 * base values. Shutdown destroys the textures and clears the flags, so a later Init builds fresh
 * ones. Fill and DrawDiamond are immediate-mode helpers for OnGUI code; the diamond is a small
 * cube image rasterized on the CPU into a 100-by-100 texture.
 */
using UnityEngine;

namespace TelvaRen.UI
{
    /// <summary>
    /// Visual theme for the mod menu. Colors and GUIStyles computed once.
    /// </summary>
    public static class Theme
    {
        public static readonly Color MenuBg = Hex("#0A0A0Aff");
        public static readonly Color RowBg = Hex("#0E0E0Eff");
        public static readonly Color SelectedBg = Hex("#FFFFFFff");
        public static readonly Color SelectedFg = Hex("#000000ff");
        public static readonly Color Text = Hex("#F2F2F2ff");
        public static readonly Color TextDim = Hex("#9A9A9Aff");
        public static readonly Color Separator = Hex("#1B1B1Bff");
        public static readonly Color BarBg = Hex("#000000ff");
        public static readonly Color DescBg = Hex("#0A0A0Aff");

        /// <summary>
        /// The accent is read from MenuConfig on every access instead of being stored here.
        /// </summary>
        public static Color Accent => MenuConfig.AccentColor;

        /// <summary>
        /// These public statics stay null until Init runs; every style built in Init uses
        /// TexTransparent as its background.
        /// </summary>
        public static Texture2D TexTransparent;
        public static Texture2D TexCubeLogo;
        public static GUIStyle Breadcrumb;
        public static GUIStyle Counter;
        public static GUIStyle Row;
        public static GUIStyle RowSelected;
        public static GUIStyle RowRight;
        public static GUIStyle RowRightSelected;
        public static GUIStyle NumberInput;
        public static GUIStyle DescTitle;
        public static GUIStyle DescBody;
        public static GUIStyle FooterVersion;
        public static GUIStyle FooterArrow;

        /// <summary>
        /// _init guards against building twice, and an _appliedScale of -1 makes the next
        /// ApplyScale write every size.
        /// </summary>
        private static bool _init;
        private static float _appliedScale = -1f;

        public static void Shutdown()
        {
            // Unity's object truth test also treats already-destroyed textures as absent, so
            // Destroy is not called on them a second time.
            if (TexTransparent) Object.Destroy(TexTransparent);
            if (TexCubeLogo) Object.Destroy(TexCubeLogo);
            TexTransparent = null;
            TexCubeLogo = null;
            _init = false;
            _appliedScale = -1f;
            // The icon textures are torn down along with the theme's own.
            ClickGuiIcons.Shutdown();
        }

        public static void Init()
        {
            if (_init) return;
            // The flag is set before anything is built, so a nested or repeated call returns at
            // once.
            _init = true;

            TexTransparent = Solid(new Color(0, 0, 0, 0));
            TexCubeLogo = BuildCubeLogoTexture();

            // Every style is a new GUIStyle, not one copied from a GUI skin, so it carries only
            // the settings given here.
            Breadcrumb = new GUIStyle
            {
                normal = {textColor = Text, background = TexTransparent},
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };

            Counter = new GUIStyle
            {
                normal = {textColor = Text, background = TexTransparent},
                alignment = TextAnchor.MiddleRight,
                fontStyle = FontStyle.Bold
            };

            Row = new GUIStyle
            {
                normal = {textColor = Text, background = TexTransparent},
                alignment = TextAnchor.MiddleLeft
            };

            // Copying Row carries over its alignment, then replaces the normal state with
            // selected-text colors and bold.
            RowSelected = new GUIStyle(Row)
            {
                normal = {textColor = SelectedFg, background = TexTransparent},
                fontStyle = FontStyle.Bold
            };

            RowRight = new GUIStyle
            {
                normal = {textColor = Text, background = TexTransparent},
                alignment = TextAnchor.MiddleRight
            };

            RowRightSelected = new GUIStyle(RowRight)
            {
                normal = {textColor = SelectedFg, background = TexTransparent},
                fontStyle = FontStyle.Bold
            };

            // All four states use the same text color and background, so the input's look does not
            // change on hover, focus or press.
            NumberInput = new GUIStyle
            {
                normal = {textColor = SelectedFg, background = TexTransparent},
                focused = {textColor = SelectedFg, background = TexTransparent},
                active = {textColor = SelectedFg, background = TexTransparent},
                hover = {textColor = SelectedFg, background = TexTransparent},
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight
            };

            DescTitle = new GUIStyle
            {
                normal = {textColor = Text, background = TexTransparent},
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft
            };

            DescBody = new GUIStyle
            {
                normal = {textColor = Text, background = TexTransparent},
                alignment = TextAnchor.UpperLeft,
                wordWrap = true
            };

            FooterVersion = new GUIStyle
            {
                normal = {textColor = Text, background = TexTransparent},
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Bold
            };

            FooterArrow = new GUIStyle
            {
                normal = {textColor = Text, background = TexTransparent},
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };

            // _init was false until just above, so _appliedScale is -1 and this call always writes
            // the base sizes and paddings.
            ApplyScale(1f);
        }

        public static void ApplyScale(float scale)
        {
            // Before Init the styles are null, so the call is ignored and the requested scale is
            // not kept.
            if (!_init) return;
            // Scale is limited to 0.5 through 4; e.g. 5 becomes 4, which gives Row a 56-point
            // font.
            scale = Mathf.Clamp(scale, 0.5f, 4f);
            // A scale equal to the one already applied returns early, so per-frame calls cost
            // nothing.
            if (Mathf.Approximately(_appliedScale, scale)) return;
            _appliedScale = scale;

            Breadcrumb.fontSize = Font(13, scale);
            Counter.fontSize = Font(13, scale);
            Row.fontSize = Font(14, scale);
            RowSelected.fontSize = Font(14, scale);
            RowRight.fontSize = Font(13, scale);
            RowRightSelected.fontSize = Font(13, scale);
            NumberInput.fontSize = Font(13, scale);
            DescTitle.fontSize = Font(11, scale);
            DescBody.fontSize = Font(12, scale);
            FooterVersion.fontSize = Font(11, scale);
            FooterArrow.fontSize = Font(14, scale);

            Breadcrumb.padding = Pad(16, 16, 0, 0, scale);
            Counter.padding = Pad(0, 16, 0, 0, scale);
            Row.padding = Pad(16, 16, 0, 0, scale);
            RowSelected.padding = Pad(16, 16, 0, 0, scale);
            RowRight.padding = Pad(0, 16, 0, 0, scale);
            RowRightSelected.padding = Pad(0, 16, 0, 0, scale);
            NumberInput.padding = Pad(0, 16, 0, 0, scale);
            DescTitle.padding = Pad(16, 16, 10, 2, scale);
            DescBody.padding = Pad(16, 16, 12, 12, scale);
            FooterVersion.padding = Pad(14, 0, 0, 0, scale);
            FooterArrow.padding = Pad(0, 0, 0, 0, scale);
        }

        private static int Font(float baseSize, float scale)
        {
            // Sizes round to the nearest integer with a floor of 1; e.g. base 14 at scale 1.5
            // gives 21.
            return Mathf.Max(1, Mathf.RoundToInt(baseSize * scale));
        }

        private static RectOffset Pad(int left, int right, int top, int bottom, float scale)
        {
            // Each side is scaled and rounded on its own; e.g. Pad(16, 16, 10, 2) at scale 1.5
            // gives 24, 24, 15, 3.
            return new RectOffset(
                Mathf.RoundToInt(left * scale),
                Mathf.RoundToInt(right * scale),
                Mathf.RoundToInt(top * scale),
                Mathf.RoundToInt(bottom * scale));
        }

        private static Texture2D Solid(Color c)
        {
            // HideAndDontSave keeps the texture out of scene saves and automatic unloading, so it
            // lives until destroyed explicitly, as Shutdown does.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) {hideFlags = HideFlags.HideAndDontSave};
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private static Color Hex(string h)
        {
            ColorUtility.TryParseHtmlString(h, out var c);
            return c;
        }

        public static void Fill(Rect r, Color c)
        {
            // Tints the built-in white texture with GUI.color, then restores the previous color so
            // later GUI calls are not tinted.
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        public static void DrawDiamond(Vector2 center, float size)
        {
            // The logo is rebuilt here if missing, so this works before Init and after Shutdown.
            if (!TexCubeLogo) TexCubeLogo = BuildCubeLogoTexture();
            // The rect is snapped to whole pixels around the center and drawn with alpha blending.
            GUI.DrawTexture(
                new Rect(
                    Mathf.Round(center.x - size * 0.5f),
                    Mathf.Round(center.y - size * 0.5f),
                    Mathf.Round(size),
                    Mathf.Round(size)),
                TexCubeLogo,
                ScaleMode.StretchToFill,
                true);
        }

        private static Texture2D BuildCubeLogoTexture()
        {
            const int size = 100;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            var transparent = new Color(0, 0, 0, 0);
            // Every pixel is cleared to transparent first, so only the six triangles below show.
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                    t.SetPixel(x, y, transparent);

            // Points are in top-down pixel coordinates with the center slightly below the middle;
            // radius is 30 and sideY 17.4, so the shape spans x 20..80 and y 18.2..87.8.
            var center = new Vector2(size * 0.5f, size * 0.53f);
            var radius = size * 0.30f;
            var sideY = radius * 0.58f;
            var top = Hex("#F4F4F4ff");
            var left = Hex("#C4C4C8ff");
            var right = Hex("#9A9AA0ff");

            // The top face is two triangles from the top vertex through the upper-left and
            // upper-right corners to the center; the next four form the left and right faces the
            // same way.
            FillTri(t,
                center + new Vector2(0, -sideY * 2f),
                center + new Vector2(-radius, -sideY),
                center + new Vector2(0, 0),
                top);
            FillTri(t,
                center + new Vector2(0, -sideY * 2f),
                center + new Vector2(radius, -sideY),
                center + new Vector2(0, 0),
                top);
            FillTri(t,
                center + new Vector2(-radius, -sideY),
                center + new Vector2(-radius, sideY),
                center + new Vector2(0, 0),
                left);
            FillTri(t,
                center + new Vector2(-radius, sideY),
                center + new Vector2(0, sideY * 2f),
                center + new Vector2(0, 0),
                left);
            FillTri(t,
                center + new Vector2(radius, -sideY),
                center + new Vector2(radius, sideY),
                center + new Vector2(0, 0),
                right);
            FillTri(t,
                center + new Vector2(radius, sideY),
                center + new Vector2(0, sideY * 2f),
                center + new Vector2(0, 0),
                right);

            t.Apply(false, false);
            return t;
        }

        private static void FillTri(Texture2D tex, Vector2 a, Vector2 b, Vector2 c, Color col)
        {
            // The bounding box is clamped to the texture, so parts of a triangle outside it are
            // simply not drawn.
            var minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0,
                tex.width - 1);
            var maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, tex.width - 1);
            var minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0,
                tex.height - 1);
            var maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, tex.height - 1);
            // Edge(a, b, c) is twice the triangle's signed area; a degenerate triangle with no
            // area draws nothing.
            var area = Edge(a, b, c);
            if (Mathf.Approximately(area, 0f)) return;

            for (var y = minY; y <= maxY; y++)
            {
                for (var x = minX; x <= maxX; x++)
                {
                    // Each pixel is tested at its center, half a pixel in from its corner.
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    var w0 = Edge(b, c, p);
                    var w1 = Edge(c, a, p);
                    var w2 = Edge(a, b, p);
                    // The sign of the area picks the winding, so a triangle is filled whichever
                    // way round its corners are listed.
                    var inside = area > 0
                        ? w0 >= 0 && w1 >= 0 && w2 >= 0
                        : w0 <= 0 && w1 <= 0 && w2 <= 0;
                    if (inside) SetLogoPixel(tex, x, y, col);
                }
            }
        }

        private static float Edge(Vector2 a, Vector2 b, Vector2 p)
        {
            // This is the 2D cross product of (p - a) and (b - a); its sign tells which side of
            // the line through a and b the point p lies on.
            return (p.x - a.x) * (b.y - a.y) - (p.y - a.y) * (b.x - a.x);
        }

        private static void SetLogoPixel(Texture2D tex, int x, int topDownY, Color col)
        {
            // Texture rows count from the bottom, while the logo points are given top-down, so y
            // is flipped here.
            tex.SetPixel(x, tex.height - 1 - topDownY, col);
        }
    }
}
