/*
 * Places number labels over the HUD: stamina, extra stamina, one label per status ailment with its
 * recovery time, and the player's altitude. Each Tick checks that the HUD manager, stamina bar and
 * canvas exist. It rebuilds every label when any of them, the settings or the scale have changed,
 * or when a label has died. Then each TextBinding moves its label over its target and refreshes
 * the text at a capped rate. All state is static and shared. Build records what it used so Tick
 * can spot changes, and Clear forgets it. Values the game does not expose publicly are read
 * through a cached reflection lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelvaRen.Features.Visuals;

/// <summary>
/// Everything is static, so there is one set of labels per process, and every caller shares the
/// same fields.
/// </summary>
internal static class NumericalHudRuntime
{
    /// <summary>
    /// Every created object's name starts with this, and EnsureOrphanCleanup matches on it, so
    /// changing it stops leftovers from earlier runs being found.
    /// </summary>
    private const string Prefix = "TelvaRen_NumericalHud_";
    private const float TextHorizontalPadding = 28f;
    private const float TextVerticalPadding = 12f;
    /// <summary>
    /// Text is recomputed at most about 30 times per second per label, but layout still runs on
    /// every Tick.
    /// </summary>
    private const float TextRefreshInterval = 1f / 30f;
    /// <summary>
    /// After a build that produced no labels, the next try waits half a second instead of
    /// rebuilding on every Tick.
    /// </summary>
    private const float EmptyBuildRetryDelay = 0.5f;
    /// <summary>
    /// This is a squared distance, so 0.0001 ignores moves or resizes smaller than 0.01 units and
    /// leaves the RectTransform untouched.
    /// </summary>
    private const float RectChangeEpsilonSqr = 0.0001f;
    /// <summary>
    /// IgnoreCase lets the reflected names match members of any casing; only instance members are
    /// searched.
    /// </summary>
    private const BindingFlags ReflectionFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
    /// <summary>
    /// Keyed by runtime type and member name. A failed lookup is stored as null, so it is not
    /// searched for again.
    /// </summary>
    private static readonly Dictionary<(Type Type, string Name), MemberInfo> MemberCache = new Dictionary<(Type Type, string Name), MemberInfo>();
    private static readonly List<TextBinding> Bindings = new List<TextBinding>();
    /// <summary>
    /// Scratch buffer for GetWorldCorners, reused by both layout methods to avoid a new array per
    /// call. The corners come as bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    private static readonly Vector3[] WorldCorners = new Vector3[4];
    private static GUIManager _manager;
    private static StaminaBar _staminaBar;
    private static Canvas _canvas;
    /// <summary>
    /// Starts true so the first active Tick builds.
    /// </summary>
    private static bool _dirty = true;
    private static bool _showAfflictions;
    private static bool _showAltitude;
    /// <summary>
    /// -1 lies outside the clamped range 0.7–1.6, so any real scale differs and forces a build.
    /// </summary>
    private static float _scale = -1f;
    /// <summary>
    /// Altitudes are clamped to 0 or more, so no real value equals this sentinel, and the next
    /// format always rebuilds the string.
    /// </summary>
    private static int _lastAltitudeMeters = int.MinValue;
    private static string _lastAltitudeText = string.Empty;
    /// <summary>
    /// Clear never resets this, so the orphan sweep runs at most once for the life of the static
    /// class.
    /// </summary>
    private static bool _orphanCleanupPerformed;
    /// <summary>
    /// Zero lets the first empty retry happen at once. Build sets it to infinity whenever labels
    /// exist.
    /// </summary>
    private static float _nextEmptyBuildRetryTime;

    /// <summary>
    /// When false, Tick tears down any existing labels and does nothing else.
    /// </summary>
    public static bool Enabled;

    /// <summary>
    /// Only flags the state; the build itself happens on the next Tick that finds a HUD.
    /// </summary>
    public static void Rebuild()
    {
        _dirty = true;
    }

    /// <summary>
    /// Destroys the labels and forgets the recorded HUD objects and settings, so the next active
    /// Tick rebuilds from scratch.
    /// </summary>
    public static void Clear()
    {
        DestroyBindings();
        _manager = null;
        _staminaBar = null;
        _canvas = null;
        _showAfflictions = false;
        _showAltitude = false;
        _scale = -1f;
        _nextEmptyBuildRetryTime = 0f;
        _dirty = true;
    }

    /// <summary>
    /// The per-frame entry point. The order matters: check the enable flag, check the HUD, run the
    /// orphan sweep, rebuild if needed, then update each binding.
    /// </summary>
    public static void Tick()
    {
        if (!Enabled)
        {
            if (Bindings.Count != 0)
            {
                Clear();
            }

            return;
        }

        GUIManager manager = GUIManager.instance;
        // Unity's bool conversion treats destroyed objects as false, so a destroyed manager, bar
        // or canvas also counts as missing.
        StaminaBar staminaBar = manager ? manager.bar : null;
        Canvas canvas = manager ? manager.hudCanvas : null;
        if (!manager || !staminaBar || !canvas)
        {
            ClearActiveState();
            return;
        }

        EnsureOrphanCleanup();

        float now = Time.unscaledTime;
        // An out-of-range setting is pinned, e.g. 2.0 becomes 1.6, so moving it further above the
        // top causes no rebuild.
        float scale = Mathf.Clamp(NumericalHudSettings.Scale, 0.7f, 1.6f);
        // Any change of HUD objects, toggles or scale (tolerance 0.001), or a dead label, rebuilds
        // everything. An empty result is retried only once the retry time has passed.
        if (_dirty
            || _manager != manager
            || _staminaBar != staminaBar
            || _canvas != canvas
            || _showAfflictions != NumericalHudSettings.ShowAfflictions
            || _showAltitude != NumericalHudSettings.ShowAltitude
            || Mathf.Abs(_scale - scale) > 0.001f
            || HasDeadBinding()
            || (Bindings.Count == 0 && now >= _nextEmptyBuildRetryTime))
        {
            Build(manager, staminaBar, canvas, scale, now);
        }

        if (Bindings.Count == 0)
        {
            return;
        }

        // Resolved once per Tick and shared by every binding.
        Camera canvasCamera = ResolveCanvasCamera(canvas);
        foreach (TextBinding binding in Bindings)
        {
            binding.Update(canvasCamera, now);
        }
    }

    /// <summary>
    /// Rebuilds from nothing. It destroys the old labels, records the inputs Tick compares against,
    /// and clears the dirty flag. It then creates the altitude, stamina, extra stamina and
    /// affliction labels, and sets the retry time from how many were made.
    /// </summary>
    private static void Build(GUIManager manager, StaminaBar staminaBar, Canvas canvas, float scale, float now)
    {
        DestroyBindings();
        _manager = manager;
        _staminaBar = staminaBar;
        _canvas = canvas;
        _showAfflictions = NumericalHudSettings.ShowAfflictions;
        _showAltitude = NumericalHudSettings.ShowAltitude;
        _scale = scale;
        _dirty = false;

        // The font is borrowed from existing HUD text so the labels match it. If neither text
        // object exists, it is null.
        TMP_FontAsset font = manager.heroDayText
            ? manager.heroDayText.font
            : manager.interactPromptText
                ? manager.interactPromptText.font
                : null;

        if (_showAltitude)
        {
            // Prefers fullBar as the altitude anchor and falls back to staminaBar.
            RectTransform altitudeTarget = staminaBar.fullBar ? staminaBar.fullBar : staminaBar.staminaBar;
            CreateAltitudeText(canvas, altitudeTarget, font, scale);
        }

        // The lambda keeps the current staminaBar and reads its private size field by reflection
        // on each refresh. Passing true always shows whole numbers.
        CreateText(canvas, staminaBar.staminaBar, "Stamina", font, scale, () => FormatBarValue(GetFloat(staminaBar, "desiredStaminaSize"), true));
        CreateText(canvas, staminaBar.extraBarStamina, "ExtraStamina", font, scale, () => FormatBarValue(GetFloat(staminaBar, "desiredExtraStaminaSize"), true));

        if (_showAfflictions && staminaBar.afflictions != null)
        {
            foreach (BarAffliction affliction in staminaBar.afflictions)
            {
                if (!affliction)
                {
                    continue;
                }

                // Falls back to the affliction's own transform. If that is not a RectTransform,
                // CreateText gets null and skips it.
                RectTransform anchor = affliction.rtf ? affliction.rtf : affliction.transform as RectTransform;
                // A foreach variable is fresh on each pass, so each lambda keeps its own
                // affliction.
                CreateText(canvas, anchor, "Affliction_" + affliction.afflictionType, font, scale, () => FormatAfflictionText(affliction));
            }
        }

        // Infinity turns off the empty-build retry clause in Tick until labels are gone again.
        _nextEmptyBuildRetryTime = Bindings.Count == 0 ? now + EmptyBuildRetryDelay : float.PositiveInfinity;
    }

    /// <summary>
    /// Adds a label centred over target and sized to cover it. With no canvas, target or update
    /// function, it adds nothing.
    /// </summary>
    private static void CreateText(Canvas canvas, RectTransform target, string name, TMP_FontAsset font, float scale, Func<string> update)
    {
        if (!canvas || !target || update == null)
        {
            return;
        }

        RectTransform canvasRect = canvas.transform as RectTransform;
        if (!canvasRect)
        {
            return;
        }

        GameObject go = CreateTextObject(name, canvas.transform);
        RectTransform rect = go.GetComponent<RectTransform>();
        // This size is only a starting value; UpdateOverlayTextPosition replaces it on the first
        // layout.
        ConfigureRect(rect, new Vector2(0.5f, 0.5f), new Vector2(120f * scale, 48f * scale));

        TextMeshProUGUI text = CreateTextComponent(go, font, scale);
        // The layout closure keeps canvasRect, target, rect and scale, so each binding lays itself
        // out with no shared state except WorldCorners.
        Bindings.Add(new TextBinding(go, target, text, update, camera => UpdateOverlayTextPosition(canvasRect, camera, target, rect, scale)));
    }

    /// <summary>
    /// Adds the altitude label, whose bottom edge sits a little above the top edge of target. Its
    /// size is fixed and never resized.
    /// </summary>
    private static void CreateAltitudeText(Canvas canvas, RectTransform target, TMP_FontAsset font, float scale)
    {
        if (!canvas || !target)
        {
            return;
        }

        RectTransform canvasRect = canvas.transform as RectTransform;
        if (!canvasRect)
        {
            return;
        }

        GameObject go = CreateTextObject("Altitude", canvas.transform);
        RectTransform rect = go.GetComponent<RectTransform>();
        // A bottom-centre pivot makes the placed point the label's bottom edge, so the text grows
        // upward away from the bar.
        ConfigureRect(rect, new Vector2(0.5f, 0.0f), new Vector2(340f * scale, 44f * scale));

        TextMeshProUGUI text = CreateTextComponent(go, font, scale);
        text.alignment = TextAlignmentOptions.Center;
        text.verticalAlignment = VerticalAlignmentOptions.Bottom;
        // 10 units at scale 1, and 16 at the largest scale of 1.6.
        float yOffset = 10f * scale;
        Bindings.Add(new TextBinding(
            go,
            target,
            text,
            FormatAltitudeText,
            camera => UpdateAltitudePosition(canvasRect, camera, target, rect, yOffset)));
    }

    /// <summary>
    /// HideAndDontSave keeps the object out of the hierarchy and out of saves, which is why the
    /// name prefix is the way to find it again.
    /// </summary>
    private static GameObject CreateTextObject(string name, Transform parent)
    {
        GameObject go = new GameObject(Prefix + name, typeof(RectTransform))
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // Passing false keeps local values, so position and size are set in canvas space rather
        // than kept from world space.
        go.transform.SetParent(parent, false);
        // Last sibling draws after the canvas's existing children, so the label sits on top.
        go.transform.SetAsLastSibling();
        return go;
    }

    private static void ConfigureRect(RectTransform rect, Vector2 pivot, Vector2 size)
    {
        // With a single centre anchor, anchoredPosition is an offset from the parent's centre, and
        // the layout methods position labels through it.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = pivot;
        rect.sizeDelta = size;
    }

    private static TextMeshProUGUI CreateTextComponent(GameObject gameObject, TMP_FontAsset font, float scale)
    {
        TextMeshProUGUI text = gameObject.AddComponent<TextMeshProUGUI>();
        text.text = string.Empty;
        text.font = font;
        // 40 points at scale 1, and 28 at the smallest scale of 0.7.
        text.fontSize = 40f * scale;
        text.enableAutoSizing = false;
        text.alignment = TextAlignmentOptions.Center;
        text.verticalAlignment = VerticalAlignmentOptions.Middle;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.color = Color.white;
        text.outlineColor = new Color32(0, 0, 0, 220);
        text.outlineWidth = 0.08f;
        // Raycasts are off so the labels never block clicks on the HUD beneath them.
        text.raycastTarget = false;
        return text;
    }

    private static void UpdateAltitudePosition(RectTransform canvasRect, Camera camera, RectTransform target, RectTransform rect, float yOffset)
    {
        if (!canvasRect || !target || !rect)
        {
            return;
        }

        target.GetWorldCorners(WorldCorners);
        // Corners 1 and 2 are top-left and top-right, so their midpoint is the top centre of the
        // target.
        Vector3 topCenter = (WorldCorners[1] + WorldCorners[2]) * 0.5f;
        Vector2 screenPosition = RectTransformUtility.WorldToScreenPoint(camera, topCenter);
        // If the point can't be mapped into the canvas, the label keeps its last position.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPosition, camera, out Vector2 localPosition))
        {
            return;
        }

        SetAnchoredPositionIfChanged(rect, localPosition + new Vector2(0f, yOffset));
    }

    private static void UpdateOverlayTextPosition(RectTransform canvasRect, Camera camera, RectTransform target, RectTransform rect, float scale)
    {
        if (!canvasRect || !target || !rect)
        {
            return;
        }

        target.GetWorldCorners(WorldCorners);
        Vector2 screenBottomLeft = RectTransformUtility.WorldToScreenPoint(camera, WorldCorners[0]);
        Vector2 screenTopRight = RectTransformUtility.WorldToScreenPoint(camera, WorldCorners[2]);

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenBottomLeft, camera, out Vector2 localBottomLeft)
            || !RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenTopRight, camera, out Vector2 localTopRight))
        {
            return;
        }

        // Abs keeps the size positive even if the mapped corners come out flipped.
        float targetWidth = Mathf.Abs(localTopRight.x - localBottomLeft.x);
        float targetHeight = Mathf.Abs(localTopRight.y - localBottomLeft.y);
        float minHeight = 40f * scale;
        Vector2 position = (localBottomLeft + localTopRight) * 0.5f;
        // Example at scale 1 with a 200×20 target: minHeight is 40, width is max(228, 88) = 228
        // and height is max(32, 52) = 52.
        Vector2 size = new Vector2(
            Mathf.Max(targetWidth + TextHorizontalPadding * scale, minHeight * 2.2f),
            Mathf.Max(targetHeight + TextVerticalPadding * scale, minHeight + TextVerticalPadding * scale));

        SetAnchoredPositionIfChanged(rect, position);
        SetSizeDeltaIfChanged(rect, size);
    }

    private static void SetAnchoredPositionIfChanged(RectTransform rect, Vector2 value)
    {
        if ((rect.anchoredPosition - value).sqrMagnitude > RectChangeEpsilonSqr)
        {
            rect.anchoredPosition = value;
        }
    }

    private static void SetSizeDeltaIfChanged(RectTransform rect, Vector2 value)
    {
        if ((rect.sizeDelta - value).sqrMagnitude > RectChangeEpsilonSqr)
        {
            rect.sizeDelta = value;
        }
    }

    /// <summary>
    /// Screen-space overlay canvases need a null camera for RectTransformUtility. Otherwise it uses
    /// the canvas's camera, or Camera.main if none is set.
    /// </summary>
    private static Camera ResolveCanvasCamera(Canvas canvas)
    {
        if (!canvas || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return canvas.worldCamera ? canvas.worldCamera : Camera.main;
    }

    /// <summary>
    /// Caches by whole metre, so a new string is built only when the rounded altitude changes.
    /// </summary>
    private static string FormatAltitudeText()
    {
        if (!TryGetLocalAltitude(out float altitude))
        {
            // Reset so that when altitude returns, the text is rebuilt even if the metre matches
            // the old one.
            ResetAltitudeCache();
            return string.Empty;
        }

        // Negative heights show as 0. For example -3.2 gives 0 and 104.6 gives 105.
        int meters = Mathf.RoundToInt(Mathf.Max(0f, altitude));
        if (meters == _lastAltitudeMeters)
        {
            return _lastAltitudeText;
        }

        _lastAltitudeMeters = meters;
        _lastAltitudeText = "altitude: " + meters.ToString(CultureInfo.InvariantCulture) + "m";
        return _lastAltitudeText;
    }

    /// <summary>
    /// Tries VirtualCenter, then hip, then head, then the root transform. Each is in its own try,
    /// so an exception or a non-finite value moves on to the next source.
    /// </summary>
    private static bool TryGetLocalAltitude(out float altitude)
    {
        altitude = 0f;
        // Altitude uses the local character, while recovery times use Character.observedCharacter,
        // which can be a different one.
        Character character = Character.localCharacter;
        if (!character)
        {
            return false;
        }

        try
        {
            Vector3 center = character.VirtualCenter;
            if (IsFinite(center))
            {
                altitude = center.y;
                return true;
            }
        }
        catch
        {
        }

        try
        {
            Bodypart hip = character.refs?.hip;
            if (hip)
            {
                Vector3 position = hip.transform.position;
                if (IsFinite(position))
                {
                    altitude = position.y;
                    return true;
                }
            }
        }
        catch
        {
        }

        try
        {
            Bodypart head = character.refs?.head;
            if (head)
            {
                Vector3 position = head.transform.position;
                if (IsFinite(position))
                {
                    altitude = position.y;
                    return true;
                }
            }
        }
        catch
        {
        }

        try
        {
            Vector3 position = character.transform.position;
            if (IsFinite(position))
            {
                altitude = position.y;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool IsFinite(Vector3 value)
    {
        return !float.IsNaN(value.x)
            && !float.IsNaN(value.y)
            && !float.IsNaN(value.z)
            && !float.IsInfinity(value.x)
            && !float.IsInfinity(value.y)
            && !float.IsInfinity(value.z);
    }

    private static void ResetAltitudeCache()
    {
        _lastAltitudeMeters = int.MinValue;
        _lastAltitudeText = string.Empty;
    }

    /// <summary>
    /// Sizes below 15 give an empty string; otherwise the value shown is size / 6. For example 20
    /// gives "3", 40 gives "6.7", and 40 with roundWhole gives "7".
    /// </summary>
    private static string FormatBarValue(float size, bool roundWhole)
    {
        if (size < 15f)
        {
            return string.Empty;
        }

        float number = size / 6f;
        return size < 30f || roundWhole
            ? Mathf.RoundToInt(number).ToString(CultureInfo.InvariantCulture)
            : number.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private static string FormatAfflictionText(BarAffliction affliction)
    {
        if (!affliction || affliction.size <= 0f)
        {
            return string.Empty;
        }

        // Passing false lets sizes of 30 or more show one decimal.
        string value = FormatBarValue(affliction.size, false);
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (ShouldShowReductionTime(affliction.afflictionType))
        {
            float time = GetReductionTimeRemaining(affliction.afflictionType);
            if (time > 0f)
            {
                value += "(" + FormatTime(time) + ")";
            }
        }

        return value;
    }

    private static bool ShouldShowReductionTime(CharacterAfflictions.STATUSTYPE statusType)
    {
        // Injury, Curse and Weight never get a time suffix.
        return statusType is not (CharacterAfflictions.STATUSTYPE.Injury or CharacterAfflictions.STATUSTYPE.Curse or CharacterAfflictions.STATUSTYPE.Weight);
    }

    /// <summary>
    /// Remaining time is current / rate, plus what is left of the cooldown. Example: current 0.3,
    /// rate 0.05, cooldown 2 and elapsed 0.5 give 1.5 + 6 = 7.5, which FormatTime shows as "8".
    /// Missing afflictions, an empty status or a rate of zero or less give 0, and then no suffix is
    /// shown.
    /// </summary>
    private static float GetReductionTimeRemaining(CharacterAfflictions.STATUSTYPE statusType)
    {
        Character observed = Character.observedCharacter;
        CharacterAfflictions afflictions = observed ? observed.refs?.afflictions : null;
        if (!afflictions)
        {
            return 0f;
        }

        if (statusType == CharacterAfflictions.STATUSTYPE.Thorns)
        {
            return GetAverageThornTime(afflictions);
        }

        float current = afflictions.GetCurrentStatus(statusType);
        if (current <= 0f)
        {
            return 0f;
        }

        float rate = GetReductionRate(afflictions, statusType);
        if (rate <= 0f)
        {
            return 0f;
        }

        float cooldown = GetCooldown(afflictions, statusType);
        if (cooldown <= 0f)
        {
            return current / rate;
        }

        // The value from LastAddedStatus is used as a Time.time timestamp.
        float elapsed = Time.time - afflictions.LastAddedStatus(statusType);
        if (elapsed < cooldown)
        {
            return (cooldown - elapsed) + current / rate;
        }

        return current / rate;
    }

    /// <summary>
    /// Averages now − popOutTime over thorns that are stuck in. Example: popOutTimes of now+4 and
    /// now+6 sum to −10, whose absolute value over 2 gives 5. A popOutTime that can't be read
    /// counts as 0.
    /// </summary>
    private static float GetAverageThornTime(CharacterAfflictions afflictions)
    {
        if (afflictions.physicalThorns == null)
        {
            return 0f;
        }

        float sum = 0f;
        int count = 0;
        float now = Time.time;
        foreach (ThornOnMe thorn in afflictions.physicalThorns)
        {
            if (!thorn.stuckIn)
            {
                continue;
            }

            count++;
            sum += now - GetFloat(thorn, "popOutTime");
        }

        return count == 0 ? 0f : Mathf.Abs(sum) / count;
    }

    /// <summary>
    /// Types not listed get a rate of 0, so GetReductionTimeRemaining returns 0 for them.
    /// </summary>
    private static float GetReductionRate(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE statusType)
    {
        return statusType switch
        {
            CharacterAfflictions.STATUSTYPE.Poison => afflictions.poisonReductionPerSecond,
            CharacterAfflictions.STATUSTYPE.Drowsy => afflictions.drowsyReductionPerSecond,
            CharacterAfflictions.STATUSTYPE.Hot => afflictions.hotReductionPerSecond,
            CharacterAfflictions.STATUSTYPE.Spores => afflictions.sporesReductionPerSecond,
            _ => 0f
        };
    }

    private static float GetCooldown(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE statusType)
    {
        return statusType switch
        {
            CharacterAfflictions.STATUSTYPE.Poison => afflictions.poisonReductionCooldown,
            CharacterAfflictions.STATUSTYPE.Drowsy => afflictions.drowsyReductionCooldown,
            CharacterAfflictions.STATUSTYPE.Hot => afflictions.hotReductionCooldown,
            CharacterAfflictions.STATUSTYPE.Spores => afflictions.sporesReductionCooldown,
            _ => 0f
        };
    }

    /// <summary>
    /// Rounds up, shows whole seconds below a minute, m:ss below an hour, and h:mm from an hour on.
    /// For example 59.2 gives "1:00" and 3725 gives "1:02".
    /// </summary>
    private static string FormatTime(float seconds)
    {
        int safe = Mathf.Max(0, Mathf.CeilToInt(seconds));
        if (safe < 60)
        {
            return safe.ToString(CultureInfo.InvariantCulture);
        }

        if (safe < 3600)
        {
            int minutes = safe / 60;
            int secondsOnly = safe % 60;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":" + secondsOnly.ToString("D2", CultureInfo.InvariantCulture);
        }

        int hours = safe / 3600;
        int hourMinutes = (safe % 3600) / 60;
        return hours.ToString(CultureInfo.InvariantCulture) + ":" + hourMinutes.ToString("D2", CultureInfo.InvariantCulture);
    }

    private static bool HasDeadBinding()
    {
        for (int i = 0; i < Bindings.Count; i++)
        {
            if (!Bindings[i].IsAlive)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns 0 for a null target, a missing member, an indexed property, a value that can't be
    /// converted, or any exception.
    /// </summary>
    private static float GetFloat(object target, string name)
    {
        if (target == null || string.IsNullOrEmpty(name))
        {
            return 0f;
        }

        try
        {
            Type type = target.GetType();
            var key = (type, name);
            if (!MemberCache.TryGetValue(key, out MemberInfo member))
            {
                // Fields are checked before properties.
                member = type.GetField(name, ReflectionFlags) as MemberInfo ?? type.GetProperty(name, ReflectionFlags);
                MemberCache[key] = member;
            }

            object value = member switch
            {
                FieldInfo field => field.GetValue(target),
                PropertyInfo property when property.GetIndexParameters().Length == 0 => property.GetValue(target, null),
                _ => null
            };

            // Common numeric types are unboxed directly. Anything else goes through Convert, and a
            // failure there ends in the catch.
            return value switch
            {
                float floatValue => floatValue,
                double doubleValue => (float)doubleValue,
                int intValue => intValue,
                null => 0f,
                _ => Convert.ToSingle(value, CultureInfo.InvariantCulture)
            };
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Also resets the altitude cache, so a new altitude label never shows text left from before.
    /// </summary>
    private static void DestroyBindings()
    {
        for (int i = 0; i < Bindings.Count; i++)
        {
            Bindings[i].Destroy();
        }

        Bindings.Clear();
        ResetAltitudeCache();
    }

    /// <summary>
    /// When nothing is held, it only marks dirty, so a missing HUD does not run Clear again on
    /// every frame.
    /// </summary>
    private static void ClearActiveState()
    {
        if (Bindings.Count == 0 && !_manager && !_staminaBar && !_canvas)
        {
            _dirty = true;
            return;
        }

        Clear();
    }

    /// <summary>
    /// The first active Tick sweeps every RectTransform, inactive ones included, and destroys any
    /// whose name carries the prefix. This removes labels left from earlier runs. It runs before
    /// Build, so it never finds labels made in the same Tick.
    /// </summary>
    private static void EnsureOrphanCleanup()
    {
        if (_orphanCleanupPerformed)
        {
            return;
        }

        _orphanCleanupPerformed = true;
        RectTransform[] rects = Resources.FindObjectsOfTypeAll<RectTransform>();
        for (int i = 0; i < rects.Length; i++)
        {
            RectTransform rect = rects[i];
            if (rect && rect.gameObject.name.StartsWith(Prefix, StringComparison.Ordinal))
            {
                UnityEngine.Object.Destroy(rect.gameObject);
            }
        }
    }

    /// <summary>
    /// Ties one label to its target, a text producer and a layout step. Layout runs every Update,
    /// while text is throttled and assigned only when it changes.
    /// </summary>
    private sealed class TextBinding
    {
        private readonly GameObject _gameObject;
        private readonly RectTransform _target;
        private readonly TextMeshProUGUI _text;
        private readonly Func<string> _update;
        private readonly Action<Camera> _layout;
        private string _lastText;
        /// <summary>
        /// Starts at 0 so the first Update always produces text.
        /// </summary>
        private float _nextTextUpdateTime;

        public TextBinding(GameObject gameObject, RectTransform target, TextMeshProUGUI text, Func<string> update, Action<Camera> layout = null)
        {
            _gameObject = gameObject;
            _target = target;
            _text = text;
            _update = update;
            _layout = layout;
        }

        /// <summary>
        /// The binding is dead once its label, target or text component is destroyed. Tick then
        /// rebuilds all labels.
        /// </summary>
        public bool IsAlive => _gameObject && _target && _text;

        public void Update(Camera camera, float now)
        {
            if (!IsAlive)
            {
                return;
            }

            // Layout runs before the throttle check, so labels follow moving targets every frame
            // even between text refreshes.
            _layout?.Invoke(camera);

            if (now < _nextTextUpdateTime)
            {
                return;
            }

            _nextTextUpdateTime = now + TextRefreshInterval;
            string next = _update() ?? string.Empty;
            // Unchanged text is not assigned again, so TextMeshPro is not asked to regenerate the
            // same string.
            if (string.Equals(_lastText, next, StringComparison.Ordinal))
            {
                return;
            }

            _lastText = next;
            _text.text = next;
        }

        public void Destroy()
        {
            if (_gameObject)
            {
                UnityEngine.Object.Destroy(_gameObject);
            }
        }
    }
}
