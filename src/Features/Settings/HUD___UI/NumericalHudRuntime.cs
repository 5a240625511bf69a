/*
 * Overlays numeric labels on the game's stamina bar, extra-stamina bar, affliction segments and,
 * optionally, an altitude readout. Each Tick checks the GUI manager's bar and HUD canvas. It
 * rebuilds the labels when a cached input changes or a label loses its target, then repositions
 * every label and refreshes its text. Build creates one TextBinding per label. A binding pairs a
 * created TextMeshPro object with the RectTransform it follows, a delegate that produces its text
 * and a delegate that lays it out. All state is static and shared: the cached references, toggles
 * and scale, the Bindings list, and a reflection cache used to read bar and thorn values by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelvaRen.Features.Settings.HUD___UI
{
    /// <summary>
    /// Only Tick moves labels and changes their text, so the labels stay still and unchanged
    /// between calls.
    /// </summary>
    internal static class NumericalHudRuntime
    {
        /// <summary>
        /// Every created object's name starts with this prefix, and EnsureOrphanCleanup destroys
        /// objects by it, so changing it stops the sweep from finding objects named with the old
        /// one.
        /// </summary>
        private const string Prefix = "TelvaRen_NumericalHud_";
        /// <summary>
        /// Padding added to the target bar's width and height, multiplied by scale, when sizing a
        /// bar label.
        /// </summary>
        private const float TextHorizontalPadding = 28f;
        private const float TextVerticalPadding = 12f;
        /// <summary>
        /// About 0.033 s, so label text is recomputed at most 30 times per second. Layout is not
        /// throttled and runs on every Update.
        /// </summary>
        private const float TextRefreshInterval = 1f / 30f;
        /// <summary>
        /// After a build that produced no labels, Tick waits this long in unscaled time before
        /// building again, rather than rebuilding every frame.
        /// </summary>
        private const float EmptyBuildRetryDelay = 0.5f;
        /// <summary>
        /// A squared distance, so position or size changes smaller than 0.01 units are not written.
        /// </summary>
        private const float RectChangeEpsilonSqr = 0.0001f;
        /// <summary>
        /// IgnoreCase lets a name match a field or property spelled with different letter case, and
        /// NonPublic reaches private members.
        /// </summary>
        private const BindingFlags ReflectionFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
        /// <summary>
        /// Keyed by runtime type and member name. A failed lookup is stored as null too, so it is
        /// not repeated and later reads return 0.
        /// </summary>
        private static readonly Dictionary<(Type, string), MemberInfo> MemberCache = new();
        private static readonly List<TextBinding> Bindings = new();
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, which fills bottom-left, top-left, top-right
        /// and bottom-right in that order. Each caller reads its corners before the next fill
        /// overwrites them.
        /// </summary>
        private static readonly Vector3[] WorldCorners = new Vector3[4];

        /// <summary>
        /// These three references and the toggles below are snapshots taken by Build. Tick compares
        /// them against live values to decide whether to rebuild.
        /// </summary>
        private static GUIManager _manager;
        private static StaminaBar _staminaBar;
        private static Canvas _canvas;
        /// <summary>
        /// Starts true so the first Tick with a valid HUD builds.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// -1 lies outside the clamped 0.7 to 1.6 range, so it always differs from a real scale and
        /// forces a build.
        /// </summary>
        private static float _scale = -1f;
        private static bool _showAfflictions;
        private static bool _showAltitude;
        /// <summary>
        /// Rounded altitudes are never negative, so this sentinel never matches and the first valid
        /// reading is always formatted.
        /// </summary>
        private static int _lastAltitudeMeters = int.MinValue;
        private static string _lastAltitudeText = string.Empty;
        /// <summary>
        /// Clear does not reset this, so the prefix sweep runs once per static lifetime.
        /// </summary>
        private static bool _orphanCleanupPerformed;
        private static float _nextEmptyBuildRetryTime;

        /// <summary>
        /// Only sets the flag. The rebuild happens in the next Tick that finds the feature enabled
        /// and the HUD present.
        /// </summary>
        public static void Rebuild()
        {
            _dirty = true;
        }

        /// <summary>
        /// Destroys all label objects and forgets every snapshot, leaving _dirty set so a later
        /// Tick builds from scratch.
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
        /// Must run once per frame for labels to track their bars. The order is: validate the HUD,
        /// run the one-time sweep, rebuild if needed, then update every binding with one shared
        /// camera.
        /// </summary>
        public static void Tick()
        {
            if (!MenuFeatures.NumericalHud)
            {
                // When the feature is off, Clear runs only if labels exist, so a disabled feature
                // costs nothing per frame after the first.
                if (Bindings.Count > 0)
                {
                    Clear();
                }
                return;
            }

            GUIManager manager = GUIManager.instance;
            StaminaBar staminaBar = manager ? manager.bar : null;
            Canvas canvas = manager ? manager.hudCanvas : null;
            // Unity's bool conversion also treats destroyed objects as missing, so a torn-down HUD
            // lands here.
            if (!manager || !staminaBar || !canvas)
            {
                ClearActiveState();
                return;
            }
            EnsureOrphanCleanup();

            float now = Time.unscaledTime;
            // Out-of-range settings are pinned to the range. For example, 2.0 becomes 1.6 and 0.5
            // becomes 0.7.
            float scale = Mathf.Clamp(Visuals.NumericalHudSettings.Scale, 0.7f, 1.6f);
            // The last clause only applies after an empty build. After a build that made labels,
            // the retry time is +Infinity, so only the other conditions can trigger a rebuild. A
            // destroyed affliction target makes HasDeadBinding true and rebuilds the whole set.
            bool refreshLayout = _dirty ||
                                 _manager != manager ||
                                 _staminaBar != staminaBar ||
                                 _canvas != canvas ||
                                 _showAfflictions != MenuFeatures.NumericalHudAfflictions ||
                                 _showAltitude != MenuFeatures.NumericalHudAltitude ||
                                 Mathf.Abs(_scale - scale) > 0.001f ||
                                 HasDeadBinding() ||
                                 (Bindings.Count == 0 && now >= _nextEmptyBuildRetryTime);
            if (refreshLayout)
            {
                Build(manager, staminaBar, canvas, scale, now);
            }

            if (Bindings.Count == 0)
            {
                return;
            }

            // Resolved once and passed to every binding, because all labels share the same canvas.
            Camera camera = ResolveCanvasCamera(canvas);
            for (int i = 0; i < Bindings.Count; i++)
            {
                Bindings[i].Update(camera, now);
            }
        }

        /// <summary>
        /// Destroys the previous labels before taking the new snapshot and clearing _dirty, so the
        /// next Tick sees no change. Labels are created in this order: altitude, stamina, extra
        /// stamina, then afflictions. Each new object is moved to the last sibling, so later labels
        /// draw over earlier ones.
        /// </summary>
        private static void Build(GUIManager manager, StaminaBar staminaBar, Canvas canvas, float scale, float now)
        {
            DestroyBindings();
            _manager = manager;
            _staminaBar = staminaBar;
            _canvas = canvas;
            _showAfflictions = MenuFeatures.NumericalHudAfflictions;
            _showAltitude = MenuFeatures.NumericalHudAltitude;
            _scale = scale;
            _dirty = false;

            // Falls back from one HUD text's font to the other. When neither text exists, the
            // labels get a null font.
            TMP_FontAsset font = manager.heroDayText
                ? manager.heroDayText.font
                : manager.interactPromptText
                    ? manager.interactPromptText.font
                    : null;

            if (_showAltitude)
            {
                // The altitude label follows the full bar when there is one, otherwise the stamina
                // bar itself.
                RectTransform altitudeTarget = staminaBar.fullBar ? staminaBar.fullBar : staminaBar.staminaBar;
                CreateAltitudeText(canvas, altitudeTarget, font, scale);
            }

            // The lambda captures this StaminaBar and reads its desired size by reflection on each
            // text refresh. The outline rect serves as horizontal bounds that keep the label
            // inside the bar frame.
            CreateText(canvas, staminaBar.staminaBar, "Stamina", font, scale,
                () => FormatBarValue(GetFloat(staminaBar, "desiredStaminaSize"), true),
                staminaBar.staminaBarOutline);
            CreateText(canvas, staminaBar.extraBarStamina, "ExtraStamina", font, scale,
                () => FormatBarValue(GetFloat(staminaBar, "desiredExtraStaminaSize"), true),
                staminaBar.extraBarOutline);

            if (_showAfflictions && staminaBar.afflictions != null)
            {
                foreach (BarAffliction affliction in staminaBar.afflictions)
                {
                    if (!affliction)
                    {
                        continue;
                    }

                    // When the affliction has neither an rtf nor a RectTransform, the target is
                    // null and CreateText makes no label for it.
                    CreateText(canvas, affliction.rtf ? affliction.rtf : affliction.transform as RectTransform,
                        "Affliction_" + affliction.afflictionType, font, scale,
                        () => FormatAfflictionText(affliction));
                }
            }

            // An empty result schedules a retry in 0.5 s. Any label disables the timed retry.
            _nextEmptyBuildRetryTime = Bindings.Count == 0
                ? now + EmptyBuildRetryDelay
                : float.PositiveInfinity;
        }

        /// <summary>
        /// Returns without creating anything when the canvas, target or delegate is missing, or
        /// when the canvas transform is not a RectTransform. The initial 120 by 48 size is replaced
        /// by the first layout pass.
        /// </summary>
        private static void CreateText(Canvas canvas, RectTransform target, string name, TMP_FontAsset font, float scale, Func<string> update, RectTransform horizontalBounds = null)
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
            ConfigureRect(rect, new Vector2(0.5f, 0.5f), new Vector2(120f * scale, 48f * scale));

            TextMeshProUGUI tmp = CreateTextComponent(go, font, scale);
            // The layout closure captures the canvas rect, target, scale and bounds, so each
            // binding lays itself out without looking anything up again.
            Bindings.Add(new TextBinding(go, target, tmp, update, camera => UpdateOverlayTextPosition(canvasRect, camera, target, rect, scale, horizontalBounds)));
        }

        /// <summary>
        /// The pivot sits at the bottom centre, so the anchored position marks the label's lower
        /// edge and the text rises above the point. Its 340 by 44 scaled size is never changed by
        /// layout.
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
            ConfigureRect(rect, new Vector2(0.5f, 0f), new Vector2(340f * scale, 44f * scale));

            TextMeshProUGUI tmp = CreateTextComponent(go, font, scale);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.verticalAlignment = VerticalAlignmentOptions.Capline;

            // The gap above the bar's top edge grows with scale. For example, scale 1.2 gives 12
            // units.
            float yOffset = 10f * scale;
            Bindings.Add(new TextBinding(go, target, tmp, FormatAltitudeText,
                camera => UpdateAltitudePosition(canvasRect, camera, target, rect, yOffset)));
        }

        /// <summary>
        /// HideAndDontSave keeps the object out of the hierarchy view and out of saves. Parenting
        /// with worldPositionStays false keeps the new RectTransform's local values as created.
        /// </summary>
        private static GameObject CreateTextObject(string name, Transform parent)
        {
            var go = new GameObject(
                Prefix + name,
                typeof(RectTransform));
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(parent, false);
            go.transform.SetAsLastSibling();
            return go;
        }

        /// <summary>
        /// Both anchors sit at the parent's centre, so anchoredPosition is an offset from the
        /// canvas centre. This lines up with the canvas-local points computed below when the canvas
        /// pivot is at its centre.
        /// </summary>
        private static void ConfigureRect(RectTransform rect, Vector2 pivot, Vector2 size)
        {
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
            // The base font size is 40 at scale 1 and 64 at the 1.6 maximum.
            // UpdateOverlayTextPosition's minimum box is derived from the same 40 times scale.
            text.fontSize = 40f * scale;
            text.enableAutoSizing = false;
            text.alignment = TextAlignmentOptions.Center;
            text.verticalAlignment = VerticalAlignmentOptions.Middle;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.color = Color.white;
            text.outlineColor = new Color32(0, 0, 0, 220);
            text.outlineWidth = 0.08f;
            // Disabling raycastTarget keeps the labels out of UI raycasts, so clicks on HUD
            // elements beneath them are not blocked.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Takes the midpoint of the top edge (top-left and top-right corners) and converts it from
        /// world to screen to canvas-local space. If the conversion fails, the label keeps its last
        /// position.
        /// </summary>
        private static void UpdateAltitudePosition(RectTransform canvasRect, Camera camera, RectTransform target, RectTransform rect, float yOffset)
        {
            if (!canvasRect || !target || !rect)
            {
                return;
            }

            target.GetWorldCorners(WorldCorners);
            Vector3 worldPoint = (WorldCorners[1] + WorldCorners[2]) * 0.5f;
            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(camera, worldPoint);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, camera, out Vector2 localPoint))
            {
                return;
            }

            SetAnchoredPositionIfChanged(rect, localPoint + new Vector2(0f, yOffset));
        }

        /// <summary>
        /// Centres the label on the target bar and sizes it to the bar plus padding, with a minimum
        /// box for short bars. When bounds are given, it keeps the label within them. Using the
        /// bottom-left and top-right corners with Min and Max gives correct edges even if the bar
        /// is mirrored.
        /// </summary>
        private static void UpdateOverlayTextPosition(RectTransform canvasRect, Camera camera, RectTransform target,
            RectTransform rect, float scale, RectTransform horizontalBounds)
        {
            if (!canvasRect || !target || !rect)
            {
                return;
            }

            target.GetWorldCorners(WorldCorners);
            Vector2 bottomScreen = RectTransformUtility.WorldToScreenPoint(camera, WorldCorners[0]);
            Vector2 topScreen = RectTransformUtility.WorldToScreenPoint(camera, WorldCorners[2]);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, bottomScreen, camera, out Vector2 localBottom) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, topScreen, camera, out Vector2 localTop))
            {
                return;
            }

            float barLeft = Mathf.Min(localBottom.x, localTop.x);
            float barRight = Mathf.Max(localBottom.x, localTop.x);
            float minX = barLeft;
            float maxX = barRight;
            bool hasOuterBounds = false;
            if (horizontalBounds)
            {
                // Overwrites the shared corner buffer. This is fine because the target's corners
                // were already converted to screen points above.
                horizontalBounds.GetWorldCorners(WorldCorners);
                Vector2 outerBottomScreen = RectTransformUtility.WorldToScreenPoint(camera, WorldCorners[0]);
                Vector2 outerTopScreen = RectTransformUtility.WorldToScreenPoint(camera, WorldCorners[2]);
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, outerBottomScreen, camera, out Vector2 outerBottom) &&
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, outerTopScreen, camera, out Vector2 outerTop))
                {
                    hasOuterBounds = true;
                    minX = Mathf.Min(outerBottom.x, outerTop.x);
                    maxX = Mathf.Max(outerBottom.x, outerTop.x);
                    // Clamping the bar edges to the outline keeps an overflowing fill from
                    // widening or shifting the label past the frame.
                    barLeft = Mathf.Clamp(barLeft, minX, maxX);
                    barRight = Mathf.Clamp(barRight, minX, maxX);
                }
            }

            float barWidth = barRight - barLeft;
            float barHeight = Mathf.Abs(localTop.y - localBottom.y);
            float minCharacterSide = 40f * scale;
            Vector2 anchoredPosition = new Vector2((barLeft + barRight) * 0.5f, (localBottom.y + localTop.y) * 0.5f);
            // Worked example at scale 1, with a bar from x -100 to -100 (empty), height 20, and
            // outline from -100 to 100. The width is max(0 + 28, 88) = 88 and the height is
            // max(32, 52) = 52. The centre x of -100 is then clamped to -100 + 44 = -56.
            Vector2 sizeDelta = new Vector2(
                Mathf.Max(barWidth + TextHorizontalPadding * scale, minCharacterSide * 2.2f),
                Mathf.Max(barHeight + TextVerticalPadding * scale, minCharacterSide + TextVerticalPadding * scale));
            if (hasOuterBounds)
            {
                // Capping the width to the bounds keeps the clamp range non-empty, because min +
                // half can then never exceed max - half.
                sizeDelta.x = Mathf.Min(sizeDelta.x, maxX - minX);
                anchoredPosition.x = Mathf.Clamp(anchoredPosition.x, minX + sizeDelta.x * 0.5f, maxX - sizeDelta.x * 0.5f);
            }

            SetAnchoredPositionIfChanged(rect, anchoredPosition);
            SetSizeDeltaIfChanged(rect, sizeDelta);
        }

        /// <summary>
        /// Skips assignments below the threshold, so a still label is not rewritten every frame.
        /// </summary>
        private static void SetAnchoredPositionIfChanged(RectTransform rect, Vector2 value)
        {
            Vector2 delta = rect.anchoredPosition - value;
            if (delta.sqrMagnitude > RectChangeEpsilonSqr)
            {
                rect.anchoredPosition = value;
            }
        }

        private static void SetSizeDeltaIfChanged(RectTransform rect, Vector2 value)
        {
            Vector2 delta = rect.sizeDelta - value;
            if (delta.sqrMagnitude > RectChangeEpsilonSqr)
            {
                rect.sizeDelta = value;
            }
        }

        /// <summary>
        /// Returns null for overlay canvases, which RectTransformUtility treats as plain screen
        /// space. Otherwise it uses the canvas camera, falling back to Camera.main, which may
        /// itself be null.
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
        /// Rounds to whole metres after clamping negatives to zero. The string is cached per metre,
        /// so a new string is built only when the metre changes. For example, a height of 123.6
        /// gives "altitude: 124m", and -3 gives "altitude: 0m".
        /// </summary>
        private static string FormatAltitudeText()
        {
            if (!TryGetLocalAltitude(out float altitude))
            {
                // Resetting the cache means the first valid reading after a gap is formatted
                // fresh. The label shows nothing meanwhile.
                ResetAltitudeCache();
                return string.Empty;
            }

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
        /// Tries the character's virtual centre, then the hip, then the head, then the character
        /// transform. The first finite position wins. Any exception in one source moves on to the
        /// next. It fails with altitude 0 only when every source fails.
        /// </summary>
        private static bool TryGetLocalAltitude(out float altitude)
        {
            altitude = 0f;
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

        /// <summary>
        /// Rejects NaN and both infinities on every axis, so a broken position falls through to the
        /// next source.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
                   !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }

        private static void ResetAltitudeCache()
        {
            _lastAltitudeMeters = int.MinValue;
            _lastAltitudeText = string.Empty;
        }

        /// <summary>
        /// Sizes below 15 hide the label. Otherwise the size is divided by 6. Below 30, or when
        /// roundWhole is set, the result is rounded to an integer; otherwise it keeps one decimal.
        /// For example, 20 gives "3", 40 gives "6.7" when not rounding, and 45 gives "7.5".
        /// Mathf.RoundToInt sends exact halves to the even integer.
        /// </summary>
        private static string FormatBarValue(float size, bool roundWhole)
        {
            if (size < 15f)
            {
                return string.Empty;
            }

            float bars = size / 6f;
            return size < 30f || roundWhole
                ? Mathf.RoundToInt(bars).ToString(CultureInfo.InvariantCulture)
                : bars.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For example, a size of 40 with 75 s remaining reads "6.7(1:15)". No time is appended
        /// when the remaining time is zero or less.
        /// </summary>
        private static string FormatAfflictionText(BarAffliction affliction)
        {
            if (!affliction || affliction.size <= 0f)
            {
                return string.Empty;
            }

            string text = FormatBarValue(affliction.size, false);
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            if (ShouldShowReductionTime(affliction.afflictionType))
            {
                float remainingTime = GetReductionTimeRemaining(affliction.afflictionType);
                if (remainingTime > 0f)
                {
                    text += "(" + FormatTime(remainingTime) + ")";
                }
            }

            return text;
        }

        /// <summary>
        /// Injury, Curse and Weight never show a timer. Every other status type queries
        /// GetReductionTimeRemaining.
        /// </summary>
        private static bool ShouldShowReductionTime(CharacterAfflictions.STATUSTYPE statusType)
        {
            switch (statusType)
            {
                case CharacterAfflictions.STATUSTYPE.Injury:
                case CharacterAfflictions.STATUSTYPE.Curse:
                case CharacterAfflictions.STATUSTYPE.Weight:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Reads the observed character, while altitude uses the local character. The result is any
        /// cooldown left since the last addition plus the time to drain the current status at its
        /// rate. For example, with status 0.3, rate 0.01/s, cooldown 5 and the last addition 2 s
        /// ago, the result is 3 + 30 = 33 s.
        /// </summary>
        private static float GetReductionTimeRemaining(CharacterAfflictions.STATUSTYPE statusType)
        {
            Character character = Character.observedCharacter;
            CharacterAfflictions afflictions = character ? character.refs?.afflictions : null;
            if (!afflictions)
            {
                return 0f;
            }

            if (statusType == CharacterAfflictions.STATUSTYPE.Thorns)
            {
                return GetAverageThornTime(afflictions);
            }

            float currentStatus = afflictions.GetCurrentStatus(statusType);
            if (currentStatus <= 0f)
            {
                return 0f;
            }

            float reductionRate = GetReductionRate(afflictions, statusType);
            // Statuses without a rate in GetReductionRate get 0 here, so they show no timer.
            if (reductionRate <= 0f)
            {
                return 0f;
            }

            float reductionCooldown = GetCooldown(afflictions, statusType);
            if (reductionCooldown <= 0f)
            {
                return currentStatus / reductionRate;
            }

            float timeSinceLastAdded = Time.time - afflictions.LastAddedStatus(statusType);
            if (timeSinceLastAdded < reductionCooldown)
            {
                return (reductionCooldown - timeSinceLastAdded) + currentStatus / reductionRate;
            }

            return currentStatus / reductionRate;
        }

        /// <summary>
        /// Sums now minus each stuck thorn's popOutTime, read by reflection and 0 if missing, then
        /// takes the absolute value of the total and divides by the count. For example, two thorns
        /// due to pop out in 4 s and 8 s give |-12| / 2 = 6.
        /// </summary>
        private static float GetAverageThornTime(CharacterAfflictions afflictions)
        {
            int stuckCount = 0;
            float totalStuckTime = 0f;
            if (afflictions.physicalThorns != null)
            {
                float now = Time.time;
                foreach (ThornOnMe thorn in afflictions.physicalThorns)
                {
                    if (!thorn.stuckIn)
                    {
                        continue;
                    }
                    stuckCount++;
                    totalStuckTime += now - GetFloat(thorn, "popOutTime");
                }
            }

            return stuckCount > 0 ? Mathf.Abs(totalStuckTime) / stuckCount : 0f;
        }

        /// <summary>
        /// Only Poison, Drowsy, Hot and Spores have rates. Every other type returns 0, which
        /// suppresses the timer.
        /// </summary>
        private static float GetReductionRate(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE statusType)
        {
            switch (statusType)
            {
                case CharacterAfflictions.STATUSTYPE.Poison:
                    return afflictions.poisonReductionPerSecond;
                case CharacterAfflictions.STATUSTYPE.Drowsy:
                    return afflictions.drowsyReductionPerSecond;
                case CharacterAfflictions.STATUSTYPE.Hot:
                    return afflictions.hotReductionPerSecond;
                case CharacterAfflictions.STATUSTYPE.Spores:
                    return afflictions.sporesReductionPerSecond;
                default:
                    return 0f;
            }
        }

        private static float GetCooldown(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE statusType)
        {
            switch (statusType)
            {
                case CharacterAfflictions.STATUSTYPE.Poison:
                    return afflictions.poisonReductionCooldown;
                case CharacterAfflictions.STATUSTYPE.Drowsy:
                    return afflictions.drowsyReductionCooldown;
                case CharacterAfflictions.STATUSTYPE.Hot:
                    return afflictions.hotReductionCooldown;
                case CharacterAfflictions.STATUSTYPE.Spores:
                    return afflictions.sporesReductionCooldown;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Rounds up, so 0.2 s shows "1". Under a minute it shows seconds, and 75 shows "1:15".
        /// From an hour up it shows hours and minutes only, so 3725 shows "1:02".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            int totalSeconds = Mathf.Max(0, Mathf.CeilToInt(seconds));
            if (totalSeconds < 60)
            {
                return totalSeconds.ToString(CultureInfo.InvariantCulture);
            }

            if (totalSeconds < 3600)
            {
                int minutes = totalSeconds / 60;
                int remainingSeconds = totalSeconds % 60;
                return minutes.ToString(CultureInfo.InvariantCulture) + ":" +
                       remainingSeconds.ToString("D2", CultureInfo.InvariantCulture);
            }

            int hours = totalSeconds / 3600;
            int mins = (totalSeconds % 3600) / 60;
            return hours.ToString(CultureInfo.InvariantCulture) + ":" + mins.ToString("D2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True if any binding's object, target or text has been destroyed, which makes Tick
        /// rebuild every label.
        /// </summary>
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
        /// Checks for a field before a property and caches the result per type and name. An indexed
        /// or missing member reads as 0. Float, double and int values are converted directly, and
        /// anything else goes through Convert.ToSingle. Any exception yields 0.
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
                if (!MemberCache.TryGetValue((type, name), out MemberInfo member))
                {
                    member = type.GetField(name, ReflectionFlags) ?? (MemberInfo)type.GetProperty(name, ReflectionFlags);
                    MemberCache[(type, name)] = member;
                }

                object value = member is FieldInfo field
                    ? field.GetValue(target)
                    : member is PropertyInfo property && property.GetIndexParameters().Length == 0
                        ? property.GetValue(target, null)
                        : null;
                return value is float f ? f : value is double d ? (float)d : value is int i ? i : value == null ? 0f : Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Unity's Destroy takes effect later in the frame, so old objects briefly coexist with new
        /// ones during a rebuild. The altitude cache is reset so the next altitude label starts
        /// from fresh text.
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
        /// When nothing is held, this only marks the state dirty. That avoids running Clear every
        /// frame while the HUD is missing.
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
        /// FindObjectsOfTypeAll also returns inactive and hidden objects, which the HideAndDontSave
        /// labels are. Tick calls this before any Build, so only prefixed objects that already
        /// exist are swept.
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

        private sealed class TextBinding
        {
            private readonly GameObject gameObject;
            private readonly RectTransform target;
            private readonly TextMeshProUGUI text;
            private readonly Func<string> update;
            private readonly Action<Camera> layout;
            /// <summary>
            /// Starts null, so even an empty first value is assigned once.
            /// </summary>
            private string _lastText;
            /// <summary>
            /// Starts at 0, so the first Update refreshes the text immediately.
            /// </summary>
            private float _nextTextUpdateTime;

            public TextBinding(GameObject gameObject, RectTransform target, TextMeshProUGUI text, Func<string> update, Action<Camera> layout = null)
            {
                this.gameObject = gameObject;
                this.target = target;
                this.text = text;
                this.update = update;
                this.layout = layout;
            }

            public bool IsAlive => gameObject && target && text;

            /// <summary>
            /// Runs layout on every call so labels follow moving bars. The text delegate runs only
            /// once the refresh interval has passed, and TMP is written only when the string
            /// changes.
            /// </summary>
            public void Update(Camera camera, float now)
            {
                if (!IsAlive)
                {
                    return;
                }

                layout?.Invoke(camera);
                if (now < _nextTextUpdateTime)
                {
                    return;
                }
                _nextTextUpdateTime = now + TextRefreshInterval;

                // A null result from the delegate is treated as an empty label.
                string value = update() ?? string.Empty;
                if (string.Equals(_lastText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _lastText = value;
                text.text = value;
            }

            public void Destroy()
            {
                if (gameObject)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }
    }
}
