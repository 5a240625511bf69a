/*
 * Keeps a bounded, newest-first list of toasts and draws them with Unity IMGUI, stacked down from
 * the top-right corner. Push either merges identical content into a live toast, restarting its
 * timer and counting the repeat, or inserts a new toast at the front; nothing is accepted until
 * MarkReady is called. Render advances the animation at most once per frame while holding the
 * lock, copies the list into a fixed snapshot array, and draws from that snapshot without the
 * lock. Styles are rebuilt when the UI scale or font size changes, which bumps a version that
 * invalidates cached text measurements. Shutdown clears everything and returns the system to the
 * not-ready state.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TelvaRen.UI;

/// <summary>
///     Minimal fixed-slot status toasts for TelvaRen.
/// </summary>
public static class NotificationSystem
{
    /// <summary>
    /// Upper bound on stored toasts. Push trims the oldest entries beyond it, and RenderSnapshot
    /// has the same size so CopyTo always fits.
    /// </summary>
    private const int MaxStored = 15;
    private const float PaddingX = 20f;
    private const float PaddingY = 20f;
    private const float MessageGap = 8f;
    private const float DefaultDismissTime = 7f;
    /// <summary>
    /// Push clamps this to 1–60 seconds for each new toast; Shutdown resets it to the default.
    /// </summary>
    internal static float DismissTimeSeconds { get; set; } = DefaultDismissTime;
    private const float Opacity = 0.88f;
    private const float MinWidth = 300f;
    private const float MaxWidth = 420f;
    private const float MinHeight = 50f;
    private const float TextPaddingX = 13f;
    private const float TextPaddingY = 10f;
    private const float TimerBarHeight = 3f;
    private const float AccentStripWidth = 3f;
    private const float BorderWidth = 1f;
    /// <summary>
    /// SlideInTime is also added to each toast's lifetime in HasOutlived and GetTimerPercent, so
    /// the countdown begins after the slide-in.
    /// </summary>
    private const float SlideInTime = 0.26f;
    private const float SlideOutTime = 0.20f;
    /// <summary>
    /// Rate of the exponential vertical easing in Advance. At a 1/60 s frame the blend is 1 -
    /// e^(-16/60) ≈ 0.23 of the remaining distance.
    /// </summary>
    private const float VerticalEaseRate = 16f;
    /// <summary>
    /// Within half a pixel a toast jumps to its target instead of approaching it forever.
    /// </summary>
    private const float SnapDistance = 0.5f;
    private const float FlashTime = 0.25f;
    /// <summary>
    /// Caps the frame delta so a hitch cannot finish a whole slide in one step.
    /// </summary>
    private const float MaxFrameStep = 0.05f;

    // Bump on cached style changes so text metrics are recomputed.
    private static int _styleVersion;
    /// <summary>
    /// Sync guards Items and RenderSnapshot. The style fields and _ready are read and written
    /// outside it.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly List<Notification> Items = new(MaxStored);
    private static readonly Notification[] RenderSnapshot = new Notification[MaxStored];
    private static GUIStyle _contentStyle;
    private static GUIStyle _countStyle;
    /// <summary>
    /// A value of -1 means the styles are not built yet; S uses the live UI scale while this is not
    /// positive.
    /// </summary>
    private static float _styleScale = -1f;
    private static int _styleFontSize = -1;
    /// <summary>
    /// Frame number of the last Advance, so repeated Render calls in one frame animate only once.
    /// </summary>
    private static int _lastAnimatedFrame = -1;
    private static bool _ready;
    /// <summary>
    /// Matches opening and closing color tags with any attributes, ignoring case.
    /// </summary>
    private static readonly Regex ColorTagPattern = new("</?color[^>]*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    public static void MarkReady() =>
        _ready = true;


    /// <summary>Pushes a dedupe-aware notification.</summary>
    public static void Push(string title, string description = "", NotificationKind kind = NotificationKind.Info)
    {
        // Pushes made before MarkReady or after Shutdown are dropped, not queued.
        if (!_ready)
            return;

        var content = BuildContent(title, description);
        var now = Time.unscaledTime;

        lock (Sync)
        {
            // Dedupe compares the full built text ordinally. A match takes the new kind and
            // restarts its lifetime and flash. Exiting toasts are skipped, so repeating a message
            // during its slide-out creates a fresh toast.
            foreach (var n in Items)
            {
                if (n.State == NotifyState.Exiting || !string.Equals(n.Content, content, StringComparison.Ordinal))
                    continue;
                n.Kind = kind;
                n.Refresh(now);
                return;
            }

            // The newest toast goes to index 0, the top slot. Trimming removes from the end, which
            // holds the oldest.
            Items.Insert(0, new Notification(content, kind, Mathf.Clamp(DismissTimeSeconds, 1f, 60f), now));
            while (Items.Count > MaxStored)
                Items.RemoveAt(Items.Count - 1);
        }
    }

    /// <summary>Synchronously releases queued toasts and style resources during menu shutdown.</summary>
    public static void Shutdown()
    {
        lock (Sync)
        {
            Items.Clear();
            // Clearing the snapshot drops its references to the released toasts.
            Array.Clear(RenderSnapshot, 0, RenderSnapshot.Length);
        }

        _ready = false;
        _lastAnimatedFrame = -1;
        _contentStyle = null;
        _countStyle = null;
        _styleScale = -1f;
        _styleFontSize = -1;
        DismissTimeSeconds = DefaultDismissTime;
    }
    /// <summary>Renders notifications in the top-right corner.</summary>
    public static void Render()
    {
        if (!_ready)
            return;

        lock (Sync)
        {
            // This early check avoids building styles when there is nothing to draw.
            if (Items.Count == 0)
                return;
        }

        EnsureStyles();

        float right = S(PaddingX);
        float top = S(PaddingY);
        float gap = S(MessageGap);
        // Width is about a fifth of the screen: 1920 / 5.5 ≈ 349, inside the 300–420 band at scale
        // 1. The next line caps it so the toast and both side paddings fit on screen.
        float width = Mathf.Clamp(Screen.width / 5.5f, S(MinWidth), S(MaxWidth));
        width = Mathf.Min(width, Mathf.Max(1f, Screen.width - right * 2f));
        var now = Time.unscaledTime;
        int count;

        lock (Sync)
        {
            // Several owner-GUI wrappers can call Render in one frame. Animation uses frame deltas, so only one
            // wrapper may advance it.
            if (_lastAnimatedFrame != Time.frameCount)
            {
                _lastAnimatedFrame = Time.frameCount;
                Advance(Mathf.Min(Time.unscaledDeltaTime, MaxFrameStep), now, width, top, gap);
            }

            // Advance may have just removed the last toast that finished sliding out.
            if (Items.Count == 0)
                return;

            count = Items.Count;
            // Copying under the lock lets drawing run without holding it. The unused tail is
            // cleared so that stale entries keep no references.
            Items.CopyTo(RenderSnapshot);
            Array.Clear(RenderSnapshot, count, RenderSnapshot.Length - count);
        }

        float targetX = Screen.width - right - width;
        // At Slide 0 the toast's left edge sits just past the right screen edge, so the toast is
        // fully hidden.
        float offscreenX = Screen.width + S(BorderWidth) * 2f;

        for (int i = 0; i < count; i++)
        {
            var notification = RenderSnapshot[i];
            // Toasts stack downward in list order, so once one starts below the screen, all later
            // ones do too.
            if (notification.CurrentY >= Screen.height)
                break;

            DrawToast(
                new Rect(Mathf.Lerp(offscreenX, targetX, EaseOut(notification.Slide)), notification.CurrentY, width, notification.Height),
                notification,
                now);
        }
    }

    /// <summary>
    /// Runs under Sync. It assigns target slots, eases current Y toward them, steps each toast's
    /// state, and then removes toasts that have fully slid out.
    /// </summary>
    private static void Advance(float deltaTime, float now, float width, float top, float gap)
    {
        if (Items.Count == 0)
            return;

        // The newest item owns the slot nearest the screen edge. Older items retain absolute expiry times but park below it.
        float nextY = top;
        foreach (var notification in Items)
        {
            // Heights are fetched on every pass, using the cache in CalculateHeight, so a change
            // of width or style restacks the toasts.
            notification.Height = CalculateHeight(notification, width);
            notification.TargetY = nextY;
            nextY += notification.Height + gap;
        }

        // This exponential blend covers the same share of the distance per unit time whatever the
        // frame rate.
        float verticalBlend = 1f - Mathf.Exp(-VerticalEaseRate * deltaTime);
        foreach (var notification in Items)
        {
            // On its first layout a toast is placed directly in its slot, so it moves only
            // horizontally.
            if (!notification.Placed)
            {
                notification.CurrentY = notification.TargetY;
                notification.Placed = true;
                continue;
            }

            notification.CurrentY = Mathf.Abs(notification.TargetY - notification.CurrentY) <= SnapDistance
                ? notification.TargetY
                : Mathf.Lerp(notification.CurrentY, notification.TargetY, verticalBlend);
        }

        for (int i = 0; i < Items.Count; i++)
        {
            var notification = Items[i];
            // Expiry is checked in every state, so a toast still entering can start exiting from a
            // partial slide.
            if (notification.State != NotifyState.Exiting && notification.HasOutlived(now))
                notification.State = NotifyState.Exiting;

            switch (notification.State)
            {
                case NotifyState.Entering:
                    // An entering toast waits until the toast below has moved clear, so it never
                    // slides in over it.
                    if (HasClearanceBelow(i))
                    {
                        notification.Slide = Mathf.Min(1f, notification.Slide + deltaTime / SlideInTime);
                        // At 60 fps each frame adds (1/60) / 0.26 ≈ 0.064 to Slide, so entry takes
                        // about 16 frames.
                        if (notification.Slide >= 1f)
                            notification.State = NotifyState.Active;
                    }
                    break;
                case NotifyState.Active:
                    notification.Slide = 1f;
                    break;
                case NotifyState.Exiting:
                    // Exit from any fractional enter progress, with no time reserved after the item has finished.
                    notification.Slide = Mathf.Max(0f, notification.Slide - deltaTime / SlideOutTime);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // The loop runs in reverse so removals don't shift indices it has yet to visit.
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            var notification = Items[i];
            if (notification.State == NotifyState.Exiting && notification.Slide <= 0f)
                Items.RemoveAt(i);
        }
    }

    private static bool HasClearanceBelow(int index)
    {
        // The bottom toast has nothing below it and may always enter.
        int belowIndex = index + 1;
        if (belowIndex >= Items.Count)
            return true;

        var notification = Items[index];
        // The lower of current and target Y is used, so the bottom edge counts where a toast is
        // heading as well as where it is.
        float bottom = Mathf.Max(notification.CurrentY, notification.TargetY) + notification.Height;
        return Items[belowIndex].CurrentY >= bottom;
    }


    /// <summary>
    /// Cubic ease-out: t = 0.5 gives 1 - 0.5³ = 0.875, so most of the movement happens early.
    /// </summary>
    private static float EaseOut(float t)
    {
        t = Mathf.Clamp01(t);
        float inverse = 1f - t;
        return 1f - inverse * inverse * inverse;
    }

    private enum NotifyState : byte
    {
        Entering,
        Active,
        Exiting
    }

    /// <summary>
    /// Per-toast state: text and cached labels, timing, animation position, and measurements cached
    /// by style version and repeat count.
    /// </summary>
    private sealed class Notification
    {
        private float _flashUntil;

        public Notification(string content, NotificationKind kind, float dismissTime, float createdAt)
        {
            Content = content;
            ContentLabel = new GUIContent(content);
            CountLabel = new GUIContent();
            // -1 never matches a built style version, so the first measurement always runs.
            CountStyleVersion = -1;
            MeasuredStyleVersion = -1;
            Kind = kind;
            DismissTime = dismissTime;
            CreatedAt = createdAt;
        }

        public string Content { get; }
        public GUIContent ContentLabel { get; }
        public GUIContent CountLabel { get; }
        public int CountStyleVersion { get; set; }
        public float CountWidth { get; set; }
        public int MeasuredStyleVersion { get; set; }
        public float MeasuredWidth { get; set; }
        /// <summary>
        /// The repeat count at the last measurement. A change invalidates the cached height,
        /// because the count label narrows the text column.
        /// </summary>
        public ushort MeasuredRepeats { get; set; }
        public NotificationKind Kind { get; set; }
        private float DismissTime { get; }
        private float CreatedAt { get; set; }
        public ushort Repeats { get; private set; }
        public NotifyState State { get; set; }
        public float Slide { get; set; }
        public float CurrentY { get; set; }
        public float TargetY { get; set; }
        public float Height { get; set; }
        public bool Placed { get; set; }

        /// <summary>
        /// Restarts the lifetime from now, starts a flash, and raises the repeat counter up to 999.
        /// The first repeat shows "(x1)", and the count width is remeasured.
        /// </summary>
        public void Refresh(float now)
        {
            CreatedAt = now;
            _flashUntil = now + FlashTime;
            if (Repeats < 999)
                Repeats++;
            CountLabel.text = "(x" + Repeats + ")";
            CountStyleVersion = -1;
        }

        public bool IsFlashing(float now) =>
            now < _flashUntil;

        /// <summary>
        /// Lifetime is the slide-in plus the dismiss time, counted from the last refresh. At the
        /// default 7 s, a toast starts exiting 7.26 s after its last push.
        /// </summary>
        public bool HasOutlived(float now) =>
            now - CreatedAt >= SlideInTime + DismissTime;

        public float GetTimerPercent(float now)
        {
            if (State == NotifyState.Exiting)
                return 0f;

            // The bar stays full through the slide-in window, then shrinks linearly: 3.5 s into a
            // 7 s dismissal it reads 0.5.
            float effectiveAge = now - CreatedAt - SlideInTime;
            if (effectiveAge <= 0f)
                return 1f;
            return Mathf.Clamp01(1f - effectiveAge / DismissTime);
        }
    }

    private static string BuildContent(string title, string description)
    {
        // A blank title becomes "Notification" and a null description counts as empty. A non-empty
        // description goes on a second line.
        title = StripColorTags(string.IsNullOrWhiteSpace(title) ? "Notification" : title.Trim());
        description = StripColorTags((description ?? string.Empty).Trim());
        if (!string.IsNullOrEmpty(description))
            return title + "\n" + description;
        return title;
    }

    // Titles/descriptions are shown through Unity IMGUI, so remove TMP color markup before text metrics or drawing.
    private static string StripColorTags(string value)
    {
        // The regex is skipped when the text has no '<' at all.
        if (string.IsNullOrEmpty(value) || value.IndexOf('<') < 0)
            return value;
        return ColorTagPattern.Replace(value, string.Empty);
    }

    private static float CalculateHeight(Notification notification, float width)
    {
        // IMGUI text metrics are expensive; toast content/width are stable between layout invalidations.
        if (Mathf.Approximately(notification.MeasuredWidth, width)
            && notification.MeasuredStyleVersion == _styleVersion
            && notification.MeasuredRepeats == notification.Repeats)
        {
            return notification.Height;
        }

        // The cached height is reused only when width, style version and repeat count all match.
        notification.MeasuredWidth = width;
        notification.MeasuredStyleVersion = _styleVersion;
        notification.MeasuredRepeats = notification.Repeats;
        // The text column excludes both paddings, the accent strip and any count label. It is
        // floored at 1 px for CalcHeight.
        float textWidth = Mathf.Max(1f, width - S(TextPaddingX) * 2f - S(AccentStripWidth) - GetCountWidth(notification));
        float textHeight = _contentStyle.CalcHeight(notification.ContentLabel, textWidth);
        // The height adds vertical padding and the timer bar, and is never less than the scaled
        // minimum.
        return Mathf.Max(S(MinHeight), textHeight + S(TextPaddingY) * 2f + S(TimerBarHeight));
    }

    private static void DrawToast(Rect rect, Notification notification, float now)
    {
        bool flashing = notification.IsFlashing(now);
        var accent = GetColor(notification.Kind);
        // The near-black background is tinted toward the kind's color, more strongly and more
        // opaquely while flashing.
        var background = Color.Lerp(new Color(0.034f, 0.034f, 0.039f, 1f), accent, flashing ? 0.16f : 0.03f);
        background.a = flashing ? 0.96f : Opacity;
        Theme.Fill(rect, background);
        DrawOutline(rect, WithAlpha(Color.white, 0.10f), S(BorderWidth));
        Theme.Fill(new Rect(rect.x, rect.y, S(AccentStripWidth), rect.height), WithAlpha(accent, 0.85f));

        // Text colors are set on every draw, since the same two styles serve all toasts.
        _contentStyle.normal.textColor = Color.white;
        _countStyle.normal.textColor = Color.white;

        float countWidth = GetCountWidth(notification);
        var content = new Rect(
            rect.x + S(AccentStripWidth) + S(TextPaddingX),
            rect.y + S(TextPaddingY),
            Mathf.Max(1f, rect.width - S(AccentStripWidth) - S(TextPaddingX) * 2f - countWidth),
            rect.height - S(TextPaddingY) * 2f - S(TimerBarHeight));
        GUI.Label(content, notification.ContentLabel, _contentStyle);

        if (notification.Repeats > 0)
        {
            // The count sits in the reserved right column, inset on its right by the text padding.
            var count = new Rect(rect.xMax - countWidth, rect.y + S(TextPaddingY), countWidth - S(TextPaddingX), rect.height - S(TextPaddingY) * 2f - S(TimerBarHeight));
            GUI.Label(count, notification.CountLabel, _countStyle);
        }

        // The timer bar spans the width after the accent strip, scaled by the share of time
        // remaining.
        float timerWidth = (rect.width - S(AccentStripWidth)) * notification.GetTimerPercent(now);
        if (timerWidth > 0f)
            Theme.Fill(new Rect(rect.x + S(AccentStripWidth), rect.yMax - S(TimerBarHeight), timerWidth, S(TimerBarHeight)), WithAlpha(accent, 0.95f));
    }

    private static void EnsureStyles()
    {
        float scale = MenuConfig.GetResolvedUIScale();
        // The font size follows Theme.Row when it exists, otherwise 14 times the UI scale, never
        // below 1.
        int contentFont = Theme.Row != null ? Theme.Row.fontSize : Mathf.Max(1, Mathf.RoundToInt(14f * scale));
        if (_contentStyle != null && Mathf.Approximately(_styleScale, scale) && _styleFontSize == contentFont)
            return;

        _styleScale = scale;
        _styleFontSize = contentFont;
        // The version bump invalidates every toast's cached height and count width.
        _styleVersion++;
        _contentStyle = new GUIStyle(Theme.Row ?? GUI.skin.label)
        {
            alignment = TextAnchor.UpperLeft,
            clipping = TextClipping.Clip,
            wordWrap = true,
            fontSize = contentFont,
            fontStyle = FontStyle.Normal,
            padding = new RectOffset(0, 0, 0, 0)
        };
        // The count style copies the content style but right-aligns and does not wrap.
        _countStyle = new GUIStyle(_contentStyle)
        {
            alignment = TextAnchor.UpperRight,
            wordWrap = false
        };
    }

    /// <summary>
    /// Info and any other kind use the theme accent.
    /// </summary>
    private static Color GetColor(NotificationKind kind) => kind switch
    {
        NotificationKind.Success => new Color(0.34f, 0.82f, 0.43f, 1f),
        NotificationKind.Warning => new Color(0.98f, 0.68f, 0.18f, 1f),
        NotificationKind.Error => new Color(0.94f, 0.26f, 0.26f, 1f),
        _ => Theme.Accent
    };

    private static float GetCountWidth(Notification notification)
    {
        if (notification.Repeats == 0)
            return 0f;
        if (notification.CountStyleVersion == _styleVersion)
            return notification.CountWidth;

        // The stored width includes one text padding as a gap between the count and the message.
        notification.CountWidth = _countStyle.CalcSize(notification.CountLabel).x + S(TextPaddingX);
        notification.CountStyleVersion = _styleVersion;
        return notification.CountWidth;
    }

    private static float S(float value)
    {
        // Fall back to the live UI scale until the styles have been built.
        float scale = Mathf.Clamp(_styleScale > 0f ? _styleScale : MenuConfig.GetResolvedUIScale(), 0.5f, 4f);
        // The scale is clamped to 0.5–4, and results are rounded to whole pixels, never below 1.
        // For example, 13 px padding at scale 2 becomes 26.
        return Mathf.Max(1f, Mathf.Round(value * scale));
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = Mathf.Clamp01(alpha);
        return color;
    }

    private static void DrawOutline(Rect rect, Color color, float thickness)
    {
        // Draws four edge strips, each at least 1 px thick.
        thickness = Mathf.Max(1f, thickness);
        Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
        Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
        Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
        Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
    }
}
