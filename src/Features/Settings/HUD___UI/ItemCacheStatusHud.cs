/*
 * Draws an amber warning banner at the top centre of the screen whenever InventoryState reports a
 * pending item cache rebuild. The banner shows the current and cached game versions, the cached
 * item count and an optional hint. On each repaint the code formats these strings and measures
 * their one-line widths and wrapped heights with the styles. It then sizes the panel to its
 * content, capped by the screen and by 620px, and draws shadow, fill, accent, highlight, outline
 * and labels in that order. The brand text is dropped when keeping it would leave the title under
 * 130px. Styles are built once, and their colours and wordWrap are changed on the shared
 * instances.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.Features.Inventory;
using TelvaRen.UI;

namespace TelvaRen.Features.Settings.HUD___UI;

/// <summary>
/// Persistent banner shown while the spawn item cache needs rebuilding.
/// Hidden when the cache is current.
/// </summary>
public class ItemCacheStatusHud : Feature
{
    private const float PadX = 14f;
    private const float PadY = 10f;
    private const float AccentWidth = 4f;
    private const float IconGap = 8f;

    private const float LineGap = 3f;
    private const float BrandGap = 20f;
    private const float MinTitleWidth = 130f;
    private const float ScreenMargin = 12f;
    private const float MaxPanelContentWidth = 620f;
    /// <summary>
    /// Matches a version token followed by a dot and letters. Replacing with "$1$2" drops that dot,
    /// so "v1.2.beta" becomes "v1.2beta".
    /// </summary>
    private static readonly Regex HintVersionRegex = new(
        @"\b(v\d+(?:\.\d+)*)\.([A-Za-z]+)\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches only a dot followed by letters up to the end of the string. The lookahead keeps the
    /// letters when the dot is removed, so "1.2.a" becomes "1.2a".
    /// </summary>
    private static readonly Regex VersionSuffixRegex = new(
        @"\.(?=[A-Za-z]+$)", RegexOptions.CultureInvariant);
    private static readonly GUIContent TitleContent =
        new("⚠  Item Cache Rebuild Needed");

    private static readonly GUIContent BrandContent = new("TelvaRen");

    /// <summary>
    /// These GUIContent instances are reused, and their text is overwritten on every draw.
    /// </summary>
    private readonly GUIContent _hintContent = new();
    private readonly GUIContent _versionContent = new();

    private GUIStyle? _brandStyle;
    private GUIStyle? _detailStyle;
    private GUIStyle? _hintStyle;
    private GUIStyle? _titleStyle;

    public ItemCacheStatusHud()
    {
        Name = "Cache Alert";
        Description = "Shows an on-screen warning when the spawn item cache needs rebuilding after a game update. Hidden while the cache is up to date.";
        SetEnabledSilently(true);
    }

    public override string KeybindId => "TelvaRen.Features.Visuals.ItemCacheStatusHud";

    public override void OnRender()
    {
        if (!InventoryState.IsCacheRebuildPending)
        {
            return;
        }

        var current = Event.current;
        // Layout and input events are skipped whenever an event is present, so measuring and
        // drawing happen only on Repaint.
        if (current != null && current.type != EventType.Repaint)
        {
            return;
        }

        EnsureStyles();

        // A null from FormatVersion becomes "v?" for the game version and "none" for the cache
        // version.
        var currentVersion = FormatVersion(InventoryState.CurrentGameVersion) ?? "v?";
        var cachedVersion = FormatVersion(InventoryState.CacheGameVersion) ?? "none";
        var hint = FormatHint(InventoryState.CachePendingHint);
        var hasHint = !string.IsNullOrEmpty(hint);
        _versionContent.text = $"Game {currentVersion}   •   Cached {cachedVersion}   •   {InventoryState.CachedItemCount.ToString(CultureInfo.InvariantCulture)} items";
        _hintContent.text = hint;

        var titleNatural = NaturalWidth(_titleStyle!, TitleContent);
        var brandNatural = NaturalWidth(_brandStyle!, BrandContent);
        var versionNatural = NaturalWidth(_detailStyle!, _versionContent);
        // With no hint its width counts as 0, so it cannot widen the panel.
        var hintNatural = hasHint ? NaturalWidth(_hintStyle!, _hintContent) : 0f;
        // Width left for content after both screen margins, the accent, the icon gap and both
        // pads, at least 1 and at most 620. On an 800px screen, 800-24-4-8-28=736, which is capped
        // to 620.
        var maxContentWidth = Mathf.Min(
            Mathf.Max(1f, Screen.width - (ScreenMargin * 2f) - AccentWidth - IconGap - (PadX * 2f)),
            MaxPanelContentWidth);
        // The widest of title plus gap plus brand, the version line and the hint, limited to the
        // available width. Longer text wraps instead of widening the panel.
        var contentWidth = Mathf.Min(
            Mathf.Max(titleNatural + BrandGap + brandNatural, Mathf.Max(versionNatural, hintNatural)),
            maxContentWidth);
        // The brand is shown only if the title still gets at least MinTitleWidth after the gap and
        // the brand are taken out.
        var showBrand = contentWidth - BrandGap - brandNatural >= MinTitleWidth;
        var brandWidth = showBrand ? brandNatural : 0f;
        // The title takes whatever width is left, and WrappedHeight below grows if that is
        // narrower than its natural width.
        var titleWidth = brandWidth > 0f ? contentWidth - BrandGap - brandWidth : contentWidth;
        var titleHeight = WrappedHeight(_titleStyle!, TitleContent, titleWidth);
        var brandHeight = _brandStyle!.lineHeight;
        var headerHeight = Mathf.Max(titleHeight, brandHeight);
        var versionHeight = WrappedHeight(_detailStyle!, _versionContent, contentWidth);
        var hintHeight = hasHint ? WrappedHeight(_hintStyle!, _hintContent, contentWidth) : 0f;
        var contentHeight = headerHeight
                            + LineGap + versionHeight
                            + (hasHint ? LineGap + hintHeight : 0f);
        // The same terms subtracted in maxContentWidth are added back here, so a capped panel
        // still fits between the screen margins.
        var panelWidth = AccentWidth + IconGap + contentWidth + (PadX * 2f);
        var panelHeight = contentHeight + (PadY * 2f);
        var panelX = Mathf.Max(ScreenMargin, (Screen.width - panelWidth) * 0.5f);
        var panel = new Rect(panelX, PadX, panelWidth, panelHeight);

        // Accent alpha oscillates between 0.55 and 1.0. PingPong over time times 1.2 completes a
        // full cycle in about 1.67 seconds.
        var pulse = 0.55f + 0.45f * Mathf.PingPong(Time.unscaledTime * 1.2f, 1f);
        var amber = new Color(0.98f, 0.68f, 0.12f, 1f);
        var panelFill = new Color(0.06f, 0.045f, 0.02f, 0.94f);
        var panelStroke = new Color(amber.r, amber.g, amber.b, 0.35f);
        // The shadow is offset by (2, 3) and drawn first, so the panel fill covers all of it
        // except the lower-right edges.
        Theme.Fill(new Rect(panel.x + 2f, panel.y + 3f, panel.width, panel.height), new Color(0f, 0f, 0f, 0.35f));
        Theme.Fill(panel, panelFill);
        Theme.Fill(new Rect(panel.x, panel.y, AccentWidth, panel.height),
            new Color(amber.r, amber.g, amber.b, pulse));
        Theme.Fill(new Rect(panel.x + AccentWidth, panel.y + 1f, panel.width - AccentWidth - 1f, 1f),
            new Color(1f, 1f, 1f, 0.06f));
        DrawOutline(panel, panelStroke, 1f);

        // Text starts after the accent, the icon gap and the left pad, matching the width budget
        // used in the size calculation.
        var textX = panel.x + AccentWidth + IconGap + PadX;
        var y = panel.y + PadY;

        _titleStyle!.normal.textColor = amber;
        GUI.Label(new Rect(textX, y, titleWidth, titleHeight), TitleContent, _titleStyle);
        if (showBrand)
        {
            // The brand is centred against a single title line rather than the whole wrapped
            // title, and never placed above the title's top.
            var brandY = y + Mathf.Max(0f, (_titleStyle.lineHeight - brandHeight) * 0.5f);
            _brandStyle!.normal.textColor = Theme.Accent;
            // The brand is right-aligned to the content's right edge.
            GUI.Label(new Rect(textX + contentWidth - brandWidth, brandY, brandWidth, brandHeight), BrandContent, _brandStyle);
        }
        y += headerHeight + LineGap;
        GUI.Label(new Rect(textX, y, contentWidth, versionHeight), _versionContent, _detailStyle);
        y += versionHeight + LineGap;
        if (hasHint)
        {
            GUI.Label(new Rect(textX, y, contentWidth, hintHeight), _hintContent, _hintStyle);
        }
    }

    /// <summary>
    /// wordWrap is turned off so CalcSize returns the one-line width, then the previous setting is
    /// restored. The result is rounded up and one pixel is added.
    /// </summary>
    private static float NaturalWidth(GUIStyle style, GUIContent content)
    {
        var previousWrap = style.wordWrap;
        style.wordWrap = false;
        var width = style.CalcSize(content).x;
        style.wordWrap = previousWrap;
        return Mathf.Ceil(width) + 1f;
    }

    /// <summary>
    /// Wrapping is forced for the measurement, with the width floored at 1 before CalcHeight.
    /// </summary>
    private static float WrappedHeight(GUIStyle style, GUIContent content, float width)
    {
        var previousWrap = style.wordWrap;
        style.wordWrap = true;
        var height = style.CalcHeight(content, Mathf.Max(1f, width));
        style.wordWrap = previousWrap;
        return height;
    }

    /// <summary>
    /// Trims the text, folds dotted version suffixes and capitalises the first character. For
    /// example, "rebuild for v1.2.beta" becomes "Rebuild for v1.2beta". Blank input returns empty,
    /// which leaves hasHint false.
    /// </summary>
    private static string FormatHint(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var hint = HintVersionRegex.Replace(raw.Trim(), "$1$2");
        if (hint.Length == 0)
        {
            return string.Empty;
        }

        return char.ToUpperInvariant(hint[0]) + hint.Substring(1);
    }

    /// <summary>
    /// Normalises to a single "v" prefix. " V1.4.b " becomes "1.4.b", then "1.4b", then "v1.4b".
    /// TrimStart removes every leading v or V. If nothing remains, as with input "v", the result is
    /// null.
    /// </summary>
    private static string? FormatVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw!.Trim().TrimStart('v', 'V').Trim();
        trimmed = VersionSuffixRegex.Replace(trimmed, string.Empty);
        return string.IsNullOrEmpty(trimmed) ? null : "v" + trimmed;
    }

    /// <summary>
    /// All four styles are created together and keyed on _titleStyle. Zero margin and padding keep
    /// the measured sizes equal to the label rects. Title and brand text colours are set at draw
    /// time.
    /// </summary>
    private void EnsureStyles()
    {
        if (_titleStyle != null)
        {
            return;
        }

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
            wordWrap = true
        };
        _detailStyle.normal.textColor = new Color(0.95f, 0.94f, 0.9f, 1f);

        _hintStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.UpperLeft,
            clipping = TextClipping.Clip,
            fontSize = 12,
            fontStyle = FontStyle.Italic,
            margin = new RectOffset(0, 0, 0, 0),
            padding = new RectOffset(0, 0, 0, 0),
            wordWrap = true
        };
        _hintStyle.normal.textColor = new Color(0.86f, 0.84f, 0.78f, 1f);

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
    /// Four edge strips drawn inside the rect, each of the given thickness.
    /// </summary>
    private static void DrawOutline(Rect rect, Color color, float thickness)
    {
        Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
        Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
        Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
        Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
    }
}
