/*
 * Draws a warning panel at the top centre of the screen while InventoryState reports a pending
 * cache rebuild. The panel holds a title, an optional brand mark, a line with the current and
 * cached game versions and the item count, and an optional hint. On each repaint it formats the
 * versions and hint, then sizes the panel from each line's unwrapped width, capped by the screen
 * and MaxPanelContentWidth. It then measures wrapped heights at that width and stacks the lines
 * downward. Styles are built once on the first draw, and the feature is switched on at
 * construction through SetEnabledSilently.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TelvaRen.Core;
using TelvaRen.Features.Inventory;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Visuals
{
    /// <summary>
    /// On-screen alert that the spawn item cache needs rebuilding after a game
    /// update - the same status the Inventory tab shows, surfaced over the game
    /// so it is visible outside the mod menu. Drawn only while a rebuild is
    /// pending; disable this feature to hide it permanently.
    /// </summary>
    public class ItemCacheStatusHud : Feature
    {
        /// <summary>
        /// Padding in pixels. The panel width adds up as PadX + AccentWidth + IconGap + content +
        /// PadX.
        /// </summary>
        private const float PadX = 14f;
        private const float PadY = 10f;
        private const float AccentWidth = 4f;
        private const float IconGap = 8f;
        private const float LineGap = 3f;

        // Gap between the title and the right-aligned brand mark, so the two
        // do not read as one string.
        private const float BrandGap = 20f;

        // If the title and brand mark cannot both fit on one line without the
        // title dropping below this width, the brand mark is hidden and the
        // panel is left to the title alone - the title always wins the space.
        private const float MinTitleWidth = 130f;

        /// <summary>
        /// ScreenMargin is the least gap kept at the left edge, and it is removed from both sides
        /// when capping the content width.
        /// </summary>
        private const float ScreenMargin = 12f;
        private const float MaxPanelContentWidth = 620f;

        // Matches a "v"-prefixed version followed by a dot and a word-shaped
        // tag, e.g. "v1.0.14.ObsidianRush"; a plain decimal version such as
        // "1.2" is left alone.
        private static readonly Regex HintVersionRegex = new Regex(
            @"\b(v\d+(?:\.\d+)*)\.([A-Za-z]+)\b",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a dot only when letters alone follow it to the end of the string, so
        /// FormatVersion turns "1.2.beta" into "1.2beta" and leaves "1.2" as it is.
        /// </summary>
        private static readonly Regex VersionSuffixRegex = new Regex(
            @"\.(?=[A-Za-z]+$)",
            RegexOptions.CultureInvariant);

        private static readonly GUIContent TitleContent =
            new GUIContent("⚠  Item Cache Rebuild Needed");

        private static readonly GUIContent BrandContent =
            new GUIContent("TelvaRen");

        /// <summary>
        /// All four stay null until EnsureStyles runs on the first draw.
        /// </summary>
        private GUIStyle _brandStyle;
        private GUIStyle _detailStyle;
        private GUIStyle _hintStyle;
        private GUIStyle _titleStyle;
        /// <summary>
        /// Reused each frame with only their text replaced, so drawing allocates no new GUIContent.
        /// </summary>
        private readonly GUIContent _hintContent = new GUIContent();
        private readonly GUIContent _versionContent = new GUIContent();

        public ItemCacheStatusHud()
        {
            Name = "Cache Alert";
            Description = "Shows an on-screen warning when the spawn item cache needs rebuilding after a game update. Hidden while the cache is up to date.";
            SetEnabledSilently(true);
        }

        public override void OnRender()
        {
            // While no rebuild is pending, nothing is measured or drawn.
            if (!InventoryState.IsCacheRebuildPending) return;

            Event evt = Event.current;
            // Only Repaint draws, because these labels take no input. A null event still draws.
            if (evt != null && evt.type != EventType.Repaint) return;

            EnsureStyles();

            // FormatVersion returns null for blank input, which shows as "v?" for the game and
            // "none" for the cache.
            string currentGame = FormatVersion(InventoryState.CurrentGameVersion) ?? "v?";
            string cachedGame = FormatVersion(InventoryState.CacheGameVersion) ?? "none";
            string hint = FormatHint(InventoryState.CachePendingHint);
            bool hasHint = !string.IsNullOrEmpty(hint);

            _versionContent.text =
                $"Game {currentGame}   •   Cached {cachedGame}   •   {InventoryState.CachedItemCount.ToString(CultureInfo.InvariantCulture)} items";
            _hintContent.text = hint;

            // Measure the panel around its widest line, capped to the screen
            // with room for the accent bar. The title wins the space outright:
            // if it cannot keep MinTitleWidth once the brand mark is beside it,
            // the mark is hidden.
            const float stripWidth = AccentWidth + IconGap;
            float screenWidth = Screen.width;

            float titleNatural = NaturalWidth(_titleStyle, TitleContent);
            float brandNatural = NaturalWidth(_brandStyle, BrandContent);
            float detailNatural = NaturalWidth(_detailStyle, _versionContent);
            float hintNatural = hasHint
                ? NaturalWidth(_hintStyle, _hintContent)
                : 0f;

            // Worked example: a screen 800 wide gives 800 − 24 − 12 − 28 = 736, which is capped to
            // 620. A very narrow screen goes negative and is held at 1.
            float screenCap = Mathf.Min(
                Mathf.Max(
                    1f,
                    screenWidth - ScreenMargin * 2f - stripWidth - PadX * 2f),
                MaxPanelContentWidth);

            // The widest line wins and is then capped. A title of 220 plus gap 20 plus brand 50
            // gives 290, and a detail line of 310 makes the width 310.
            float panelContentWidth = Mathf.Min(
                Mathf.Max(
                    titleNatural + BrandGap + brandNatural,
                    Mathf.Max(detailNatural, hintNatural)),
                screenCap);

            // With width 310 and brand 50, the title keeps 240, which is at least 130, so the
            // brand shows. If the cap gives 160, only 90 is left, so the brand is hidden and the
            // title gets all 160.
            float remainingTitleWidth = panelContentWidth - BrandGap - brandNatural;
            bool showBrand = remainingTitleWidth >= MinTitleWidth;
            float titleWidth = showBrand
                ? panelContentWidth - BrandGap - brandNatural
                : panelContentWidth;

            // The title wraps inside its own width, and the first row takes the taller of the
            // title and the brand's single line.
            float titleHeight = WrappedHeight(_titleStyle, TitleContent, titleWidth);
            float brandHeight = _brandStyle.lineHeight;
            float firstLineHeight = Mathf.Max(titleHeight, brandHeight);
            float detailHeight = WrappedHeight(_detailStyle, _versionContent, panelContentWidth);
            float hintHeight = hasHint
                ? WrappedHeight(_hintStyle, _hintContent, panelContentWidth)
                : 0f;

            float contentHeight = firstLineHeight + LineGap + detailHeight +
                (hasHint ? LineGap + hintHeight : 0f);

            float boxWidth = PadX + AccentWidth + IconGap + panelContentWidth + PadX;
            float boxHeight = PadY + contentHeight + PadY;

            // Centred, but never nearer the left edge than ScreenMargin. A panel wider than the
            // screen runs off the right side.
            float x = Mathf.Max(ScreenMargin, (screenWidth - boxWidth) * 0.5f);
            var rect = new Rect(x, 14f, boxWidth, boxHeight);

            // PingPong keeps the accent alpha between 0.55 and 1.0, rising and falling over about
            // 1.67 s per cycle.
            float pulse = 0.55f + 0.45f * Mathf.PingPong(Time.unscaledTime * 1.2f, 1f);
            var accent = new Color(0.98f, 0.68f, 0.12f, 1f);
            var background = new Color(0.06f, 0.045f, 0.02f, 0.94f);
            var border = new Color(accent.r, accent.g, accent.b, 0.35f);

            // Fills paint over each other in order. The shadow, offset by 2 and 3 pixels, goes
            // first, so only its bottom and right edges stay visible.
            Theme.Fill(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.35f));
            Theme.Fill(rect, background);
            Theme.Fill(new Rect(rect.x, rect.y, AccentWidth, rect.height), new Color(accent.r, accent.g, accent.b, pulse));
            // One-pixel highlight along the top, starting just right of the accent bar.
            Theme.Fill(new Rect(rect.x + AccentWidth, rect.y + 1f, rect.width - AccentWidth - 1f, 1f), new Color(1f, 1f, 1f, 0.06f));
            DrawOutline(rect, border, 1f);

            float contentX = rect.x + AccentWidth + IconGap + PadX;
            float pen = rect.y + PadY;

            // The colour is set on every draw because styles keep their state between frames.
            _titleStyle.normal.textColor = accent;
            GUI.Label(new Rect(contentX, pen, titleWidth, titleHeight), TitleContent, _titleStyle);
            if (showBrand)
            {
                // Centred against one title line, not the wrapped title, and Max keeps the brand
                // from rising above the row.
                float brandY = pen + Mathf.Max(0f, (_titleStyle.lineHeight - brandHeight) * 0.5f);
                _brandStyle.normal.textColor = Theme.Accent;
                GUI.Label(
                    new Rect(contentX + panelContentWidth - brandNatural, brandY, brandNatural, brandHeight),
                    BrandContent,
                    _brandStyle);
            }
            pen += firstLineHeight + LineGap;

            GUI.Label(new Rect(contentX, pen, panelContentWidth, detailHeight), _versionContent, _detailStyle);
            pen += detailHeight + LineGap;

            if (hasHint)
            {
                GUI.Label(new Rect(contentX, pen, panelContentWidth, hintHeight), _hintContent, _hintStyle);
            }
        }

        /// <summary>
        /// Turns wrapping off just to read the single-line width, then restores the shared style's
        /// flag. Ceil plus 1 leaves room so the text does not wrap at that width from rounding:
        /// 87.3 becomes 89.
        /// </summary>
        private static float NaturalWidth(GUIStyle style, GUIContent content)
        {
            bool wasWrapping = style.wordWrap;
            style.wordWrap = false;
            float width = style.CalcSize(content).x;
            style.wordWrap = wasWrapping;
            return Mathf.Ceil(width) + 1f;
        }

        private static float WrappedHeight(
            GUIStyle style,
            GUIContent content,
            float width)
        {
            bool wasWrapping = style.wordWrap;
            style.wordWrap = true;
            // The width is floored at 1 so CalcHeight is never given zero or a negative width.
            float height = style.CalcHeight(content, Mathf.Max(1f, width));
            style.wordWrap = wasWrapping;
            return height;
        }

        /// <summary>
        /// Removes the dot between a version and a trailing word-shaped tag
        /// ("v1.0.14.ObsidianRush") and capitalizes the first letter of the
        /// hint. A hint without such a tag is otherwise left untouched.
        /// </summary>
        private static string FormatHint(string raw)
        {
            // A blank hint becomes empty, which sets hasHint to false and leaves out the hint line
            // and its gap.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            string trimmed = HintVersionRegex.Replace(raw.Trim(), "$1$2");
            if (trimmed.Length == 0)
            {
                return string.Empty;
            }

            // Only the first character changes case, so "rebuild soon" becomes "Rebuild soon".
            return char.ToUpperInvariant(trimmed[0]) + trimmed.Substring(1);
        }

        /// <summary>
        /// Normalizes a raw game version string to a compact "vX.Y.Z" form for
        /// display. Strips a leading "v" and the dot before a trailing
        /// letters-only tag.
        /// </summary>
        private static string FormatVersion(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // TrimStart removes every leading v or V, and one "v" is added back at the end. " V1.2
            // " becomes "v1.2", and "vv1.2" becomes "v1.2".
            string trimmed = raw.Trim().TrimStart('v', 'V').Trim();
            trimmed = VersionSuffixRegex.Replace(trimmed, string.Empty);

            // Input made only of v's trims to empty and returns null, so the caller shows its
            // fallback.
            return string.IsNullOrEmpty(trimmed)
                ? null
                : $"v{trimmed}";
        }

        // Sizing rules:
        //   - wordWrap on every line but the brand mark, so a long line can
        //     only grow downward inside the panel instead of escaping it
        //     sideways;
        //   - text is clipped to its own rect.
        private void EnsureStyles()
        {
            // Only the title style is checked because all four are built together.
            if (_titleStyle != null) return;

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                wordWrap = true
            };
            _detailStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip,
                fontSize = 12,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                wordWrap = true,
                normal = { textColor = new Color(0.95f, 0.94f, 0.9f, 1f) }
            };
            _hintStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip,
                fontSize = 12,
                fontStyle = FontStyle.Italic,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                wordWrap = true,
                normal = { textColor = new Color(0.86f, 0.84f, 0.78f, 1f) }
            };
            // The brand is the one line that never wraps, and it is placed by its measured natural
            // width.
            _brandStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperRight,
                clipping = TextClipping.Clip,
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                wordWrap = false
            };
        }

        /// <summary>
        /// Four strips drawn inside the rect's edges, so the outline does not widen the panel.
        /// </summary>
        private static void DrawOutline(Rect rect, Color color, float thickness)
        {
            Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }
    }
}
