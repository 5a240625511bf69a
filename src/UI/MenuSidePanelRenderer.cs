/*
 * Draws a side panel beside an anchor rectangle using Unity's immediate-mode GUI calls, so Render
 * has to run during a GUI pass. Every measurement is multiplied by the scale passed in, and the
 * cached GUIStyles are rebuilt only when that scale changes. The panel height is the sum of the
 * parts present: a fixed header, a preview band if there is a texture, and one row per info entry
 * if the info panel is shown. A live player preview replaces the panel's own texture when the
 * panel asks for it and a preview exists; otherwise the live preview is told to hide.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.UI
{
    /// <summary>
    /// Draws a row provider's MenuSidePanel to the right of the menu window: header, tags, a
    /// preview image (the live player preview when the panel asks for it) and the info rows.
    /// </summary>
    internal sealed class MenuSidePanelRenderer
    {
        private const float PanelW = 300f;
        private const float PanelGap = 8f;
        private const float HeaderH = 58f;
        private const float PreviewH = 180f;
        private const float InfoRowH = 24f;

        private readonly MenuLabelRenderer _labels;
        /// <summary>
        /// EnsureStyles sets this at the start of each Render, and S multiplies by it.
        /// </summary>
        private float _scale = -1f;
        private GUIStyle? _titleStyle;
        private GUIStyle? _subtitleStyle;
        private GUIStyle? _rowNameStyle;
        private GUIStyle? _rowValueStyle;

        public MenuSidePanelRenderer(MenuLabelRenderer labels)
        {
            _labels = labels;
        }

        /// <summary>
        /// For example, at scale 1.5 the 300 panel width becomes 450.
        /// </summary>
        private float S(float value) => value * _scale;

        public void Render(MenuSidePanel panel, Rect anchor, float scale, ISelectedPlayerPreviewPanel? playerPreview)
        {
            if (panel == null)
                return;

            EnsureStyles(scale);
            _labels.SetScale(scale);
            var preview = panel.PreviewTexture;
            // When the panel asks for the player preview but HasPreview is false, the else branch
            // still hides it and the panel's own texture is used.
            if (panel.ShowPlayerPreview && playerPreview != null && playerPreview.HasPreview)
                preview = playerPreview.GetTexture();
            else
                playerPreview?.SetVisible(false);

            // At scale 1 with three rows, this gives 24 × 3 + 12 = 84. The extra 12 covers the 6
            // added before the rows plus 6 below the last row. With a preview as well, the panel
            // is 58 + 180 + 84 = 322 tall.
            var rowsH = panel.ShowInfoPanel ? S(InfoRowH) * panel.Rows.Count + S(12f) : 0f;
            // A Unity Texture converts to false when null or destroyed, so no preview band is
            // reserved in that case.
            var previewH = preview ? S(PreviewH) : 0f;
            var rect = new Rect(anchor.xMax + S(PanelGap), anchor.y, S(PanelW), S(HeaderH) + previewH + rowsH);
            Theme.Fill(rect, Theme.MenuBg);
            // The accent stripe is at least 1 tall, so it stays visible when 2 × scale drops below
            // 1.
            Theme.Fill(new Rect(rect.x, rect.y, rect.width, Mathf.Max(1f, S(2f))), Theme.Accent);

            var x = rect.x + S(14f);
            // This leaves 14 of padding on each side. An icon spans from xMax − 34 to xMax − 14,
            // so the text width shrinks by 24 to keep the title clear of it.
            var width = rect.width - S(28f);
            if (panel.PlatformIcon)
            {
                GUI.DrawTexture(new Rect(rect.xMax - S(34f), rect.y + S(10f), S(20f), S(20f)), panel.PlatformIcon);
                width -= S(24f);
            }

            GUI.Label(new Rect(x, rect.y + S(8f), width, S(18f)), panel.Title, _titleStyle);
            // The tag size is 10 at scale 1 and never below 8, so at scale 0.5 it is 8 rather than
            // 5.
            _labels.DrawLabelWithTags(new Rect(x, rect.y + S(26f), width, S(26f)), panel.Subtitle, _subtitleStyle!,
                Mathf.Max(8, Mathf.RoundToInt(10f * scale)), panel.Tags, false);

            var y = rect.y + S(HeaderH);
            if (preview)
            {
                var previewRect = MenuDrawing.Inset(new Rect(rect.x, y, rect.width, previewH), S(10f));
                var uv = panel.PreviewTextureUv ?? new Rect(0f, 0f, 1f, 1f);
                if (panel.FlipPreviewVertically)
                    uv = new Rect(uv.x, uv.yMax, uv.width, -uv.height);
                GUI.DrawTextureWithTexCoords(previewRect, preview, uv);
                y += previewH;
            }

            // Without the info panel, rowsH was 0, so the panel ends right after the preview.
            if (!panel.ShowInfoPanel)
                return;

            y += S(6f);
            foreach (var row in panel.Rows)
            {
                var rowRect = new Rect(x, y, width, S(InfoRowH));
                // The name and the value are drawn into the same rect, so the two styles alone
                // keep them apart.
                GUI.Label(rowRect, row.Name, _rowNameStyle);
                GUI.Label(rowRect, row.ValueText, _rowValueStyle);
                y += S(InfoRowH);
            }
        }

        private void EnsureStyles(float scale)
        {
            // Styles are rebuilt only when the scale changes, or after Dispose has cleared them.
            if (_titleStyle != null && Mathf.Approximately(_scale, scale))
                return;

            _scale = scale;
            // Each style is a copy of a Theme style with padding removed, so the text sits inside
            // the rectangles computed with S.
            _titleStyle = new GUIStyle(Theme.DescTitle) { padding = new RectOffset(0, 0, 0, 0), normal = { textColor = Theme.TextDim } };
            _subtitleStyle = new GUIStyle(Theme.Row) { padding = new RectOffset(0, 0, 0, 0), fontStyle = FontStyle.Bold };
            _rowNameStyle = new GUIStyle(Theme.Row) { padding = new RectOffset(0, 0, 0, 0), normal = { textColor = Theme.TextDim } };
            _rowValueStyle = new GUIStyle(Theme.RowRight) { padding = new RectOffset(0, 0, 0, 0) };
        }

        /// <summary>
        /// Only the cached styles are dropped; a later Render rebuilds them because _titleStyle is
        /// null.
        /// </summary>
        public void Dispose()
        {
            _titleStyle = null;
            _subtitleStyle = null;
            _rowNameStyle = null;
            _rowValueStyle = null;
        }
    }
}
