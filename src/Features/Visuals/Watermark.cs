/*
 * Draws a one-line panel at the top-left through IMGUI, showing the name, version, local date and
 * time, and a smoothed FPS. OnTick samples FPS every tick but rebuilds the text only once per
 * second. OnRender measures that text and builds the panel, accent bar, highlight line and outline
 * from it. GetBottomEdge returns the panel's bottom y so other content can sit below it.
 */
using System;
using System.Globalization;
using UI = TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Visuals;

public class Watermark : Core.Feature
{
    private const float TextRefreshInterval = 1f;
    /// <summary>
    /// Each sample moves the average 8% toward the measured rate. Example: smoothed 60 and measured
    /// 30 give 57.6.
    /// </summary>
    private const float FpsSmoothing = 0.08f;

    private float _nextTextRefresh;
    private float _smoothedFps;
    private GUIStyle? _textStyle;
    private string _watermarkText = string.Empty;

    public Watermark()
    {
        Name = "Watermark";
        Description = "Show TelvaRen, version, date, time and FPS in a compact one-line watermark.";
    }

    /// <summary>
    /// Zeroed FPS lets the first sample seed the average directly, and a zero refresh time makes
    /// the next tick rebuild the text.
    /// </summary>
    protected override void OnEnable()
    {
        _smoothedFps = 0f;
        _nextTextRefresh = 0f;
        UpdateWatermarkText();
    }

    public override void OnTick()
    {
        UpdateFps();
        if (Time.unscaledTime < _nextTextRefresh)
            return;

        _nextTextRefresh = Time.unscaledTime + TextRefreshInterval;
        UpdateWatermarkText();
    }

    public override void OnRender()
    {
        EnsureStyles();

        // Not null here, since EnsureStyles has just run.
        GUIStyle textStyle = _textStyle!;
        Vector2 textSize = textStyle.CalcSize(new GUIContent(_watermarkText));
        const float accentWidth = 3f;
        const float horizontalPadding = 12f;
        const float verticalPadding = 6f;
        const float textGap = 8f;
        // Example: text 200×16 gives a panel of 200+24+3+8=235 wide and 16+12=28 high.
        Rect panelRect = new Rect(12f, 12f, textSize.x + horizontalPadding * 2f + accentWidth + textGap,
            textSize.y + verticalPadding * 2f);
        Rect accentRect = new Rect(panelRect.x, panelRect.y, accentWidth, panelRect.height);
        Rect textRect = new Rect(panelRect.x + accentWidth + textGap, panelRect.y + verticalPadding, textSize.x + 2f,
            textSize.y);
        Color panelColor = new Color(0.035f, 0.036f, 0.040f, 0.86f);
        Color borderColor = new Color(1f, 1f, 1f, 0.13f);
        Color highlightColor = new Color(1f, 1f, 1f, 0.07f);
        // Text color is written on the shared style before every draw.
        textStyle.normal.textColor = new Color(0.92f, 0.93f, 0.94f, 1f);

        UI.Theme.Fill(panelRect, panelColor);
        UI.Theme.Fill(accentRect, UI.Theme.Accent);
        // A one-pixel highlight sits just under the top edge, starting right of the accent and
        // stopping one pixel short of the right border.
        UI.Theme.Fill(new Rect(panelRect.x + accentWidth, panelRect.y + 1f,
            panelRect.width - accentWidth - 1f, 1f), highlightColor);
        DrawOutline(panelRect, borderColor, 1f);
        GUI.Label(textRect, _watermarkText, textStyle);
    }

    /// <summary>
    /// Repeats OnRender's 12-pixel top offset and 6-pixel padding, so changes to either must be
    /// made in both places.
    /// </summary>
    internal float GetBottomEdge()
    {
        EnsureStyles();
        float verticalPadding = 6f;
        return 12f + _textStyle!.CalcSize(new GUIContent(_watermarkText)).y + verticalPadding * 2f;
    }

    private void UpdateFps()
    {
        float deltaTime = Time.unscaledDeltaTime;
        // Skips near-zero deltas, which would otherwise produce a huge or infinite FPS sample.
        if (deltaTime <= 0.0001f)
            return;

        float measuredFps = 1f / deltaTime;
        _smoothedFps = _smoothedFps <= 0f ? measuredFps : Mathf.Lerp(_smoothedFps, measuredFps, FpsSmoothing);
    }

    private void UpdateWatermarkText()
    {
        // Uses local time; the invariant culture keeps the format the same on every locale.
        DateTime now = DateTime.Now;
        _watermarkText = "TelvaRen | v3.6.0"
                         + " | " + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                         + " | " + now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                         + " | " + _smoothedFps.ToString("F0", CultureInfo.InvariantCulture) + " FPS";
    }

    private void EnsureStyles()
    {
        // Built once on the first render or measurement, then reused.
        if (_textStyle != null)
            return;

        _textStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip,
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            padding = new RectOffset(0, 0, 0, 0)
        };
    }

    /// <summary>
    /// Four strips of the given thickness, overlapping at the corners.
    /// </summary>
    private static void DrawOutline(Rect rect, Color color, float thickness)
    {
        UI.Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
        UI.Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
        UI.Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
        UI.Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
    }
}
