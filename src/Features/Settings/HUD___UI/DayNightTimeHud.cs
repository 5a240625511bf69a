/*
 * Draws a small panel at the top centre of the screen with the in-game time, a DAY or NIGHT label,
 * a vertical progress meter and a two-layer sun/moon icon. Each OnRender first refreshes the
 * cached time and day bounds from a DayNightManager, at most every half second. It then builds
 * fixed-size rects and draws them through Theme.Fill and GUI.Label. The manager comes from its
 * static instance or, no more than every five seconds, a scene search. Without a manager the clock
 * drifts forward 0.02 hours per refresh and the time gets a " ?" suffix. Day and night tests use
 * wrap-around 24-hour arithmetic, so a day window may cross midnight.
 */
using System.Globalization;
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Settings.HUD___UI;

/// <summary>
/// Compact custom day/night HUD. The icon is drawn as the opposite icon
/// underneath and the active icon on top, clipped from the bottom by the
/// remaining progress of the current day or night.
/// </summary>
public class DayNightTimeHud : Feature
{
    private const float RefreshInterval = 0.5f;
    private const float ManagerLookupInterval = 5f;
    /// <summary>
    /// The 5 to 21 fallback bounds apply until a manager is read, and again whenever the manager
    /// reports equal start and end hours.
    /// </summary>
    private const float FallbackDayStart = 5f;
    private const float FallbackDayEnd = 21f;
    private GUIStyle? _bodyStyle;

    private float _dayEnd = FallbackDayEnd;
    private float _dayStart = FallbackDayStart;
    private bool _hasGameTime;
    private GUIStyle? _iconStyle;
    private DayNightManager _manager;

    /// <summary>
    /// Unscaled time before which GetManager will not repeat the costly FindFirstObjectByType scene
    /// search.
    /// </summary>
    private float _nextManagerLookupAt;
    private float _nextRefreshAt;
    private GUIStyle? _titleStyle;
    /// <summary>
    /// Starting hour shown, with the " ?" marker, until a manager is found.
    /// </summary>
    private float _timeOfDay = 9f;

    public DayNightTimeHud()
    {
        Name = "Day/Night Time";
        Description = "Draws a compact day/night icon with the current in-game day time.";
    }

    public override string KeybindId => "TelvaRen.Features.Visuals.DayNightTimeHud";

    public override void OnRender()
    {
        RefreshTimeIfNeeded();
        EnsureStyles();

        // Splits the wrapped hour into whole hours and truncated minutes. For example, 13.75 gives
        // hours 13 and minutes 45, shown as "13:45".
        var time = Mathf.Repeat(_timeOfDay, 24f);
        var hours = Mathf.FloorToInt(time);
        var minutes = Mathf.FloorToInt((time - hours) * 60f);
        var isDay = IsDay(time);
        // Fraction of the current day or night still remaining: 1 at the phase start, falling to 0
        // at its end. The meter and the icon share this value.
        var cycleFill = GetCycleFill(time, isDay);
        var activeIcon = isDay ? "☀" : "☾";
        var baseIcon = isDay ? "☾" : "☀";
        var label = isDay ? "DAY" : "NIGHT";
        var timeText = hours.ToString("00", CultureInfo.InvariantCulture) + ":" +
                       minutes.ToString("00", CultureInfo.InvariantCulture);
        if (!_hasGameTime)
        {
            timeText += " ?";
        }

        var panelWidth = 148f;
        var panelHeight = 58f;
        // Centres the 148px panel horizontally but keeps it at least 12px from the left edge on
        // narrow screens.
        var x = Mathf.Max(12f, (Screen.width - panelWidth) * 0.5f);
        var y = 16f;
        var panel = new Rect(x, y, panelWidth, panelHeight);
        var icon = new Rect(panel.x + 9f, panel.y + 7f, 44f, 44f);
        var textLabel = new Rect(panel.x + 61f, panel.y + 8f, panel.width - 76f, 17f);
        var textValue = new Rect(panel.x + 61f, panel.y + 25f, panel.width - 76f, 22f);
        // A 4px-wide strip inset 12px from the panel's right edge, 9px shorter than the panel at
        // the top and at the bottom.
        var meter = new Rect(panel.xMax - 12f, panel.y + 9f, 4f, panel.height - 18f);
        var panelColor = new Color(0.035f, 0.036f, 0.04f, 0.86f);
        var panelStroke = new Color(1f, 1f, 1f, 0.14f);
        var panelHighlight = new Color(1f, 1f, 1f, 0.07f);
        var activeColor = isDay
            ? new Color(1f, 0.78f, 0.20f, 1f)
            : new Color(0.45f, 0.72f, 1f, 1f);
        var baseColor = isDay
            ? new Color(0.45f, 0.72f, 1f, 0.25f)
            : new Color(1f, 0.78f, 0.20f, 0.22f);

        Theme.Fill(panel, panelColor);
        Theme.Fill(new Rect(panel.x, panel.y, 4f, panel.height), activeColor);
        Theme.Fill(new Rect(panel.x + 4f, panel.y + 1f, panel.width - 5f, 1f), panelHighlight);
        DrawOutline(panel, panelStroke, 1f);

        Theme.Fill(meter, new Color(1f, 1f, 1f, 0.12f));
        // The fill is anchored at the meter's bottom (yMax), so as cycleFill drops its top edge
        // moves down. A value of 0.5 fills the lower half.
        Theme.Fill(new Rect(meter.x, meter.yMax - meter.height * cycleFill, meter.width, meter.height * cycleFill), activeColor);
        DrawFilledIcon(icon, baseIcon, baseColor, activeIcon, activeColor, cycleFill);
        GUI.Label(textLabel, label, _titleStyle);
        GUI.Label(textValue, timeText, _bodyStyle);
    }

    private void RefreshTimeIfNeeded()
    {
        // Throttling uses unscaled time, so the refresh rate does not change with Time.timeScale.
        if (Time.unscaledTime < _nextRefreshAt)
        {
            return;
        }

        _nextRefreshAt = Time.unscaledTime + RefreshInterval;
        var manager = GetManager();
        // The Unity object bool conversion is also false for a destroyed manager, which sends
        // control to the drifting-clock branch.
        if (manager)
        {
            _timeOfDay = Mathf.Repeat(manager.timeOfDay, 24f);
            _dayStart = NormalizeHour(manager.dayStart);
            _dayEnd = NormalizeHour(manager.dayEnd);
            // Equal bounds would make the day length (ClockDistance) zero, so IsDay could never be
            // true; the fallback window avoids a permanent night.
            if (Mathf.Approximately(_dayStart, _dayEnd))
            {
                _dayStart = FallbackDayStart;
                _dayEnd = FallbackDayEnd;
            }
            _hasGameTime = true;
        }
        else
        {
            // Simulated drift: 0.02 hours per 0.5s refresh works out to about 2.4 in-game hours
            // per real minute.
            _timeOfDay = Mathf.Repeat(_timeOfDay + 0.02f, 24f);
            _hasGameTime = false;
        }
    }

    /// <summary>
    /// The cached reference is used first, then the static instance, which is checked on every
    /// call. Only then comes a scene search, throttled to one per ManagerLookupInterval. Between
    /// searches the method returns null.
    /// </summary>
    private DayNightManager GetManager()
    {
        if (_manager)
        {
            return _manager;
        }

        _manager = DayNightManager.instance;
        if (_manager)
        {
            return _manager;
        }

        if (Time.unscaledTime < _nextManagerLookupAt)
        {
            return null;
        }

        _nextManagerLookupAt = Time.unscaledTime + ManagerLookupInterval;
        // A null result is stored too, so the next call falls through to the instance check and
        // the throttled search again.
        _manager = Object.FindFirstObjectByType<DayNightManager>();
        return _manager;
    }

    /// <summary>
    /// An hour is day when its forward offset from dayStart is less than the day length. With start
    /// 20 and end 4 the length is 8: hour 2 has offset 6, which is day, and hour 12 has offset 16,
    /// which is night.
    /// </summary>
    private bool IsDay(float hour)
    {
        return ClockProgress(_dayStart, hour) < ClockDistance(_dayStart, _dayEnd);
    }

    /// <summary>
    /// Night runs from dayEnd to dayStart. With bounds 5 to 21, hour 9 (day) gives 4/16 elapsed and
    /// fill 0.75. Hour 23 (night) gives duration 8, 2 elapsed and also fill 0.75.
    /// </summary>
    private float GetCycleFill(float hour, bool isDay)
    {
        var start = isDay ? _dayStart : _dayEnd;
        var end = isDay ? _dayEnd : _dayStart;
        // The 0.001 floor keeps the division finite if the start and end ever coincide.
        var totalDuration = Mathf.Max(0.001f, ClockDistance(start, end));
        var elapsed = Mathf.Clamp01(ClockProgress(start, hour) / totalDuration);
        return 1f - elapsed;
    }

    private static float NormalizeHour(float hour)
    {
        return Mathf.Repeat(hour, 24f);
    }

    /// <summary>
    /// Forward distance around a 24-hour clock. Repeat turns negatives positive, so start 21 and
    /// end 5 gives -16, which becomes 8.
    /// </summary>
    private static float ClockDistance(float start, float end)
    {
        return Mathf.Repeat(end - start, 24f);
    }

    private static float ClockProgress(float start, float hour)
    {
        return Mathf.Repeat(hour - start, 24f);
    }

    /// <summary>
    /// Built on the first render because the styles copy GUI.skin.label. Only _iconStyle is
    /// checked, since all three styles are created together.
    /// </summary>
    private void EnsureStyles()
    {
        if (_iconStyle != null)
        {
            return;
        }

        _iconStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 30,
            fontStyle = FontStyle.Bold,
            padding = new RectOffset(0, 0, 0, 0)
        };

        _titleStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.72f, 0.74f, 0.78f, 1f) },
            padding = new RectOffset(0, 0, 0, 0)
        };

        _bodyStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 19,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white },
            padding = new RectOffset(0, 0, 0, 0)
        };
    }

    /// <summary>
    /// Draws the dimmed base glyph over the whole rect. The active glyph is then drawn inside a GUI
    /// group covering only the bottom fill fraction, which clips it. For a 44px rect at fill 0.25,
    /// only the bottom 11px of the active glyph shows.
    /// </summary>
    private void DrawFilledIcon(Rect rect, string baseIcon, Color baseColor, string activeIcon, Color activeColor, float fill)
    {
        Theme.Fill(rect, new Color(0f, 0f, 0f, 0.22f));
        DrawOutline(rect, new Color(1f, 1f, 1f, 0.12f), 1f);

        // The one shared style's colour is set before each label, so each glyph is drawn in the
        // colour assigned just before it.
        _iconStyle!.normal.textColor = baseColor;
        GUI.Label(rect, baseIcon, _iconStyle);

        fill = Mathf.Clamp01(fill);
        // Nearly empty fills return early instead of opening a zero-height group.
        if (fill <= 0.001f)
        {
            return;
        }

        var fillHeight = rect.height * fill;
        var fillArea = new Rect(rect.x, rect.yMax - fillHeight, rect.width, fillHeight);
        GUI.BeginGroup(fillArea);
        _iconStyle.normal.textColor = activeColor;
        // Group contents use group-local coordinates, so offsetting by the group origin puts the
        // active glyph exactly over the base glyph.
        GUI.Label(new Rect(rect.x - fillArea.x, rect.y - fillArea.y, rect.width, rect.height), activeIcon, _iconStyle);
        GUI.EndGroup();
    }

    /// <summary>
    /// Four strips of the given thickness laid along the inside of the rect's edges.
    /// </summary>
    private static void DrawOutline(Rect rect, Color color, float thickness)
    {
        Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
        Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
        Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
        Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
    }
}
