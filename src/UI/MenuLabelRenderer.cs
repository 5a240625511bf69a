/*
 * Draws single-line menu labels whose font shrinks until the text fits a width, optionally
 * followed by a row of colored tag chips. Fitted font sizes are memoized in a bounded cache.
 * SetScale supplies the factor for every gap and for the tag font. A changed scale empties the
 * cache and drops the tag styles, which are rebuilt on next use. The drawing methods act only
 * during Repaint events and change the caller's GUIStyle font size only temporarily, restoring it
 * in finally blocks.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.UI
{
    internal sealed class MenuLabelRenderer
    {
        /// <summary>
        /// When the cache reaches this many entries it is emptied all at once rather than trimmed
        /// entry by entry.
        /// </summary>
        private const int FitFontCacheLimit = 2000;

        /// <summary>
        /// One GUIContent is reused for every measurement and draw; each use overwrites its text,
        /// so its contents are only valid until the next call.
        /// </summary>
        private readonly GUIContent SharedLabelContent = new GUIContent();
        /// <summary>
        /// The key holds every input that changes measured width: font, font style, base size,
        /// text, target width, minimum size, horizontal padding and the rich-text flag.
        /// </summary>
        private readonly Dictionary<(Font, FontStyle, int, string, float, int, int, bool), int> _fitFontCache =
            new Dictionary<(Font, FontStyle, int, string, float, int, int, bool), int>();
        private float _scale = -1f;
        private GUIStyle _tagTextStyleNormal;
        private GUIStyle _tagTextStyleSelected;

        internal void SetScale(float scale)
        {
            if (Mathf.Approximately(_scale, scale)) return;

            _scale = scale;
            // The tag styles bake the scale into their font size, so they are discarded here and
            // rebuilt by EnsureStyles with the new scale.
            _fitFontCache.Clear();
            _tagTextStyleNormal = null;
            _tagTextStyleSelected = null;
        }

        internal void Clear()
        {
            // Empties only the font-size cache; the scale and the tag styles stay as they are.
            _fitFontCache.Clear();
        }

        private float S(float value)
        {
            return value * _scale;
        }

        private void EnsureStyles()
        {
            // Both styles are always built and dropped together, so checking one is enough.
            if (_tagTextStyleNormal != null) return;
            _tagTextStyleNormal = BuildTagTextStyle(false);
            _tagTextStyleSelected = BuildTagTextStyle(true);
        }

        private GUIStyle BuildTagTextStyle(bool highlighted)
        {
            // Copies Theme.Row or Theme.RowSelected, so Theme must have been initialized first;
            // the 9-point font is scaled and floored at 1, e.g. scale 2 gives 18.
            return new GUIStyle(highlighted ? Theme.RowSelected : Theme.Row)
            {
                padding = new RectOffset(0, 0, 0, 0),
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                fontSize = Mathf.Max(1, Mathf.RoundToInt(9f * _scale)),
                clipping = TextClipping.Clip,
                normal = { textColor = Color.white },
                hover = { textColor = Color.white },
                active = { textColor = Color.white },
                focused = { textColor = Color.white }
            };
        }

        internal void DrawFittingLabel(Rect rect, string text, GUIStyle baseStyle, int minFontSize)
        {
            // Layout and input events are skipped, because measuring and drawing only matter
            // during Repaint.
            if (Event.current.type != EventType.Repaint) return;

            if (text == null) text = string.Empty;
            var fontSize = GetFittingFontSize(baseStyle, text, rect.width, minFontSize);
            DrawLabelAtSize(rect, text, baseStyle, fontSize);
        }

        internal void DrawLabelWithTags(Rect rect, string text, GUIStyle baseStyle, int minFontSize,
            List<MenuTag> tags, bool highlighted, bool alignTagsRight = false)
        {
            // With no tags this falls back to the plain fitted label, which does its own Repaint
            // check.
            if (tags == null || tags.Count <= 0)
            {
                DrawFittingLabel(rect, text, baseStyle, minFontSize);
                return;
            }

            if (Event.current.type != EventType.Repaint) return;

            if (text == null) text = string.Empty;
            var tagsWidth = GetTagGroupWidth(tags);
            var labelGap = S(8f);
            // The label gets whatever the tags and the gap leave, at least 1; e.g. a 300-wide rect
            // with 80 of tags at scale 1 leaves 300 - 80 - 8 = 212.
            var maxLabelWidth = Mathf.Max(1f, rect.width - tagsWidth - labelGap);
            var fontSize = GetFittingFontSize(baseStyle, text, maxLabelWidth, minFontSize);
            var labelRect = new Rect(rect.x, rect.y, maxLabelWidth, rect.height);
            var labelWidth = DrawLabelAtSize(labelRect, text, baseStyle, fontSize);

            // Right alignment pins the tags to the rect's right edge; otherwise they follow the
            // label's measured width, capped at the label area, plus the gap.
            var tagsX = alignTagsRight
                ? rect.xMax - tagsWidth
                : rect.x + Mathf.Min(labelWidth, maxLabelWidth) + labelGap;
            // Right-aligned tags get their group width plus 2 scaled pixels; left-aligned tags get
            // the rest of the rect to its right edge, at least 1.
            var tagsW = alignTagsRight ? tagsWidth + S(2f) : Mathf.Max(1f, rect.xMax - tagsX);
            DrawMenuTags(new Rect(tagsX, rect.y, tagsW, rect.height), tags, highlighted);
        }

        private float DrawLabelAtSize(Rect rect, string text, GUIStyle baseStyle, int fontSize)
        {
            SharedLabelContent.text = text;
            var oldFontSize = baseStyle.fontSize;
            // The size is put back in finally, so the caller's shared style keeps its own size
            // even if measuring or drawing throws.
            if (fontSize != oldFontSize) baseStyle.fontSize = fontSize;
            try
            {
                var measuredWidth = baseStyle.CalcSize(SharedLabelContent).x;
                GUI.Label(rect, SharedLabelContent, baseStyle);
                // This is the width of the text at the fitted size, which can still exceed the
                // rect when the minimum size was reached.
                return measuredWidth;
            }
            finally
            {
                baseStyle.fontSize = oldFontSize;
            }
        }

        private int GetFittingFontSize(GUIStyle style, string text, float width, int minFontSize)
        {
            // The key is taken before the loop changes style.fontSize, so it records the style's
            // own base size.
            var key = (style.font, style.fontStyle, style.fontSize, text, width, minFontSize,
                style.padding.horizontal, style.richText);
            if (_fitFontCache.TryGetValue(key, out var cachedFontSize)) return cachedFontSize;
            if (_fitFontCache.Count >= FitFontCacheLimit) _fitFontCache.Clear();

            SharedLabelContent.text = text;
            var oldFontSize = style.fontSize;
            var fontSize = oldFontSize;
            try
            {
                // Counts down from the style's own size and stops at the first size that fits, or
                // at minFontSize, which is returned unmeasured even if too wide. For example, from
                // 14 with minimum 10 and text that first fits at 12, it tries 14, 13 and 12 and
                // returns 12. A base size at or below the minimum is returned unchanged.
                while (fontSize > minFontSize)
                {
                    style.fontSize = fontSize;
                    if (style.CalcSize(SharedLabelContent).x <= width) break;
                    fontSize--;
                }
            }
            finally
            {
                style.fontSize = oldFontSize;
            }

            _fitFontCache[key] = fontSize;
            return fontSize;
        }

        private float GetTagGroupWidth(List<MenuTag> tags)
        {
            // Measures with the non-highlighted style; both tag styles share the same font size
            // and boldness, so the width does not depend on highlighting.
            if (tags == null || tags.Count <= 0) return 0f;
            var style = GetTagTextStyle(false);
            var width = 0f;
            for (var i = 0; i < tags.Count; i++)
            {
                // Adds 4 scaled pixels between neighbouring tags, but none before the first.
                if (i > 0) width += S(4f);
                width += GetTagWidth(tags[i], style);
            }
            return width;
        }

        private float GetTagWidth(MenuTag tag, GUIStyle style)
        {
            SharedLabelContent.text = tag != null ? tag.Text : string.Empty;
            // The width is the text width plus 12 scaled pixels; a null tag is measured as empty
            // text, giving just the 12.
            return style.CalcSize(SharedLabelContent).x + S(12f);
        }

        private void DrawMenuTags(Rect rect, List<MenuTag> tags, bool highlighted)
        {
            if (tags == null || tags.Count <= 0) return;
            var style = GetTagTextStyle(highlighted);
            var x = rect.x;
            // Chips are 18 scaled pixels tall, or less if the rect minus 4 scaled pixels is
            // shorter, and are centered vertically.
            var height = Mathf.Min(S(18f), rect.height - S(4f));
            var y = rect.y + (rect.height - height) * 0.5f;

            for (var i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                // Null or empty tags are skipped without moving x.
                if (tag == null || string.IsNullOrEmpty(tag.Text)) continue;

                var width = GetTagWidth(tag, style);
                // Drawing stops at the first chip that would pass the right edge by more than 1
                // scaled pixel; later chips are dropped, not wrapped.
                if (x + width > rect.xMax + S(1f)) break;

                var tagRect = new Rect(x, y, width, height);
                var color = tag.Color;
                // The tag's own alpha is replaced, so every chip has the same opacity for a given
                // highlight state.
                color.a = highlighted ? 0.95f : 0.82f;
                Theme.Fill(tagRect, color);
                MenuDrawing.DrawRectOutline(tagRect,
                    new Color(1f, 1f, 1f, highlighted ? 0.32f : 0.2f), Mathf.Max(1f, S(1f)));
                GUI.Label(tagRect, tag.Text, style);
                x += width + S(4f);
            }
        }

        private GUIStyle GetTagTextStyle(bool highlighted)
        {
            EnsureStyles();
            return highlighted ? _tagTextStyleSelected : _tagTextStyleNormal;
        }
    }
}
