/*
 * Draws a stamina bar and wrapping affliction badges for a character with Unity's immediate-mode
 * GUI, and supplies the per-character affliction list that both draw calls take.
 * GetActiveAfflictions reads each status value from the character's affliction component and keeps
 * those above 0.001. It caches that list per instance for 0.2 seconds of unscaled time and prunes
 * entries for destroyed characters every 2 seconds. The bar splits its width into a stamina region
 * and affliction segments. GetAfflictionBadgeHeight repeats the badge wrapping arithmetic so a
 * caller can reserve space before DrawAfflictionBadges runs, and styles and the stripe texture are
 * shared static state built on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Visuals;

internal static class PlayerVitalsRenderer
{
    /// <summary>
    /// Every status is enumerated once, in declaration order, and that order carries into the
    /// returned list, so it sets badge order and segment order on the bar.
    /// </summary>
    private static readonly CharacterAfflictions.STATUSTYPE[] StatusTypes =
        (CharacterAfflictions.STATUSTYPE[])Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE));
    /// <summary>
    /// Keyed by Unity instance ID; each entry's list is reused across refreshes, so callers of
    /// GetActiveAfflictions get the same list object back each time.
    /// </summary>
    private static readonly Dictionary<int, AfflictionCacheEntry> AfflictionCache = new Dictionary<int, AfflictionCacheEntry>();
    /// <summary>
    /// Scratch list for pruning, kept static so a prune allocates nothing.
    /// </summary>
    private static readonly List<int> StaleAfflictionKeys = new List<int>();
    private const float AfflictionRefreshInterval = 0.2f;
    private const float AfflictionPruneInterval = 2f;

    private static Texture2D _stripeTexture;
    private static GUIStyle _valueStyle;
    private static GUIStyle _badgeStyle;
    /// <summary>
    /// -1 lies outside the clamped 0.55–2 range, so it never matches a real scale.
    /// </summary>
    private static float _styleScale = -1f;
    /// <summary>
    /// Unscaled-time moment of the next prune; it starts at 0, so the first refresh prunes.
    /// </summary>
    private static float _nextAfflictionPruneAt;

    /// <summary>
    /// One visible status: display name, status, value clamped to 0–1 and the colour used for both
    /// its badge and its bar segment.
    /// </summary>
    internal readonly struct AfflictionValue
    {
        public readonly string Name;
        public readonly CharacterAfflictions.STATUSTYPE Status;
        public readonly float Value;
        public readonly Color Color;

        public AfflictionValue(string name, CharacterAfflictions.STATUSTYPE status, float value, Color color)
        {
            // A null name becomes empty so badge text building and width measuring never see null.
            Name = name ?? string.Empty;
            Status = status;
            Value = Mathf.Clamp01(value);
            Color = color;
        }
    }

    /// <summary>
    /// Cached afflictions for one character, with the time they go stale.
    /// </summary>
    private sealed class AfflictionCacheEntry
    {
        public Character Character;
        public float RefreshAt;
        public readonly List<AfflictionValue> Values = new List<AfflictionValue>();
    }

    /// <summary>
    /// Returns the character's statuses above 0.001, clamped to 0–1 and refreshed at most every 0.2
    /// seconds. The returned list is the cache's own list and is cleared and refilled on the next
    /// refresh, so read it in the current frame rather than keep it. A null or destroyed character
    /// gets a new empty list that is not cached.
    /// </summary>
    public static List<AfflictionValue> GetActiveAfflictions(Character character)
    {
        if (!character)
            return new List<AfflictionValue>();

        var characterKey = character.GetInstanceID();
        var now = Time.unscaledTime;
        // The entry is reused only while it still points at this same object and has not expired;
        // unscaled time keeps the refresh going when the time scale is 0.
        if (AfflictionCache.TryGetValue(characterKey, out var cached) &&
            cached.Character == character &&
            now < cached.RefreshAt)
        {
            return cached.Values;
        }

        // TryGetValue leaves cached null on a miss; an expired entry, or one left for a different
        // object, is refilled in place.
        if (cached == null)
        {
            cached = new AfflictionCacheEntry();
            AfflictionCache[characterKey] = cached;
        }

        cached.Character = character;
        // E.g. a refresh at 10.0 s serves the same list until 10.2 s.
        cached.RefreshAt = now + AfflictionRefreshInterval;

        var values = cached.Values;
        values.Clear();
        // With no affliction component found, the entry stays cached as empty until it expires.
        var afflictions = GetAfflictions(character);
        if (!afflictions)
        {
            PruneAfflictionCacheIfNeeded(now);
            return values;
        }

        for (var i = 0; i < StatusTypes.Length; i++)
        {
            var status = StatusTypes[i];
            var value = GetStatusValue(afflictions, status);
            // Skips statuses that are zero or only rounding noise, so a healthy character yields
            // an empty list and no badges.
            if (value <= 0.001f)
                continue;

            values.Add(new AfflictionValue(GetDisplayName(status), status, Mathf.Clamp01(value), GetAfflictionColor(afflictions, status)));
        }

        PruneAfflictionCacheIfNeeded(now);
        return values;
    }

    /// <summary>
    /// Runs at most once every 2 seconds, and only from the refresh path of GetActiveAfflictions,
    /// never on a cache hit.
    /// </summary>
    private static void PruneAfflictionCacheIfNeeded(float now)
    {
        if (now < _nextAfflictionPruneAt)
            return;

        _nextAfflictionPruneAt = now + AfflictionPruneInterval;
        StaleAfflictionKeys.Clear();
        // Keys are gathered first because removing from a Dictionary while enumerating it throws;
        // a destroyed Unity object tests false here.
        foreach (var pair in AfflictionCache)
        {
            if (!pair.Value.Character)
                StaleAfflictionKeys.Add(pair.Key);
        }

        for (var i = 0; i < StaleAfflictionKeys.Count; i++)
            AfflictionCache.Remove(StaleAfflictionKeys[i]);
    }

    /// <summary>
    /// Draws a dark frame, then the remaining stamina in green, striped affliction segments, a thin
    /// extra-stamina strip along the bottom, a light outline and the optional percent label; later
    /// fills paint over earlier ones. Nothing is drawn when the character or its data is missing.
    /// </summary>
    public static void DrawStaminaBar(
        Rect rect,
        Character character,
        IReadOnlyList<AfflictionValue> afflictions,
        float scale,
        Color accent,
        bool showValue)
    {
        if (!character || !character.data)
            return;

        // GUI functions can only run inside OnGUI, so this and the other drawing methods are meant
        // to be called from there.
        EnsureStyles(scale);

        // The border is 2 px at scale 1 and never thinner than 1 px.
        var border = Mathf.Max(1f, 2f * scale);
        Theme.Fill(rect, new Color(0.015f, 0.017f, 0.013f, 1f));
        DrawOutline(rect, new Color(0f, 0f, 0f, 0.9f), border);

        var inner = Inset(rect, border);
        Theme.Fill(inner, new Color(0.08f, 0.09f, 0.07f, 0.95f));

        var afflictionTotal = GetAfflictionTotal(afflictions);
        var clampedAfflictionTotal = Mathf.Clamp01(afflictionTotal);
        // Afflictions claim the right end of the bar and stamina fills only what is left. With
        // afflictions 0.1 and 0.2 the stamina region is the left 70%, and at 80% stamina the green
        // fill covers 56% of the inner width; totals of 1 or more leave no room for green.
        var safeStaminaPercent = Mathf.Clamp01(1f - clampedAfflictionTotal);
        var drawableStaminaWidth = inner.width * safeStaminaPercent;
        var healthyStaminaWidth = drawableStaminaWidth * GetStaminaPercent(character);
        DrawClippedFill(inner, inner.x, healthyStaminaWidth, new Color(0.28f, 0.72f, 0.08f, 1f), false, scale);

        // Segments start at the stamina region's edge, not at the end of the green fill, so spent
        // stamina shows as inner background between the two.
        DrawAfflictionSegments(inner, afflictions, afflictionTotal, safeStaminaPercent, scale);
        DrawExtraStamina(inner, character, scale);

        // The light outline goes on after the fills so they cannot cover it.
        DrawOutline(rect, new Color(1f, 1f, 1f, 0.36f), Mathf.Max(1f, scale));

        if (showValue)
            GUI.Label(rect, FormatStaminaText(character), _valueStyle);
    }

    /// <summary>
    /// Lays badges out left to right and wraps to a new row when a badge would pass the right edge.
    /// It stops at the first badge that no longer fits vertically or would be 8*scale px wide or
    /// less. The wrapping must stay in step with GetAfflictionBadgeHeight, which callers use to
    /// size rect.
    /// </summary>
    public static void DrawAfflictionBadges(Rect rect, IReadOnlyList<AfflictionValue> afflictions, float scale)
    {
        if (afflictions == null || afflictions.Count == 0 || rect.width <= 1f || rect.height <= 1f)
            return;

        EnsureStyles(scale);

        var x = rect.x;
        var y = rect.y;
        var gap = GetBadgeGap(scale);
        var rowGap = GetBadgeRowGap(scale);
        var rowHeight = GetBadgeRowHeight(scale);

        for (var i = 0; i < afflictions.Count; i++)
        {
            var affliction = afflictions[i];
            var text = GetBadgeText(affliction);
            var badgeWidth = GetBadgeWidth(text, rect.width, scale);
            // A badge wraps only when it is not first in its row, so a badge wider than the rect
            // still sits on its own row, capped to the rect width by GetBadgeWidth.
            if (x > rect.x && x + badgeWidth > rect.xMax)
            {
                x = rect.x;
                y += rowHeight + rowGap;
            }

            if (y + rowHeight > rect.yMax)
                break;

            // Width is clipped to the space left in the row.
            var badgeRect = new Rect(x, y, Mathf.Min(badgeWidth, rect.xMax - x), rowHeight);
            if (badgeRect.width <= 8f * scale)
                break;

            var color = affliction.Color;
            Theme.Fill(badgeRect, new Color(color.r, color.g, color.b, 0.28f));
            // A solid accent bar on the badge's left edge, over a 28% alpha tint of the same
            // colour.
            Theme.Fill(new Rect(badgeRect.x, badgeRect.y, Mathf.Max(2f, 3f * scale), badgeRect.height), color);
            DrawOutline(badgeRect, new Color(1f, 1f, 1f, 0.12f), Mathf.Max(1f, scale));
            // Text starts 7*scale px in and leaves 10*scale px of the badge unused, which the
            // 13*scale padding in GetBadgeWidth covers.
            GUI.Label(new Rect(badgeRect.x + 7f * scale, badgeRect.y, badgeRect.width - 10f * scale, badgeRect.height), text, _badgeStyle);
            x += badgeRect.width + gap;
        }
    }

    /// <summary>
    /// Returns the height DrawAfflictionBadges needs for this width, using the same badge widths
    /// and wrap test; a maxRows above 0 caps the row count and 0 means no cap. At scale 1 rows are
    /// 18 px with a 1 px gap, so two rows need 2*18 + 1 = 37 px. Empty input or a width of 1 px or
    /// less gives 0.
    /// </summary>
    public static float GetAfflictionBadgeHeight(IReadOnlyList<AfflictionValue> afflictions, float width, float scale, int maxRows = 0)
    {
        if (afflictions == null || afflictions.Count == 0 || width <= 1f)
            return 0f;

        EnsureStyles(scale);
        var x = 0f;
        var rows = 1;
        var gap = GetBadgeGap(scale);
        var rowGap = GetBadgeRowGap(scale);
        var rowHeight = GetBadgeRowHeight(scale);

        for (var i = 0; i < afflictions.Count; i++)
        {
            var badgeWidth = GetBadgeWidth(GetBadgeText(afflictions[i]), width, scale);
            if (x > 0f && x + badgeWidth > width)
            {
                rows++;
                if (maxRows > 0 && rows > maxRows)
                {
                    rows = maxRows;
                    break;
                }

                x = 0f;
            }

            x += badgeWidth + gap;
        }

        rows = Mathf.Max(1, rows);
        return rows * rowHeight + Mathf.Max(0, rows - 1) * rowGap;
    }

    /// <summary>
    /// Returns the character's customization colour, or fallback when the character, its refs or
    /// its customization is missing or reading them throws.
    /// </summary>
    public static Color GetPlayerColor(Character character, Color fallback)
    {
        try
        {
            if (character && character.refs?.customization)
                return character.refs.customization.PlayerColor;
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Lays segments side by side from the end of the stamina region. When the total is above 1
    /// each value is scaled by 1/total so all of them fit: values 0.5 and 0.75 (total 1.25) get 40%
    /// and 60% of the track. Otherwise each gets its own fraction, and together they end at the
    /// right edge.
    /// </summary>
    private static void DrawAfflictionSegments(Rect track, IReadOnlyList<AfflictionValue> afflictions, float afflictionTotal, float safeStaminaPercent, float scale)
    {
        if (afflictions == null || afflictions.Count == 0)
            return;

        var scaleToTrack = afflictionTotal > 1f ? 1f / afflictionTotal : 1f;
        var xCursor = track.x + track.width * safeStaminaPercent;

        for (var i = 0; i < afflictions.Count; i++)
        {
            var affliction = afflictions[i];
            if (affliction.Value <= 0.001f)
                continue;

            var width = track.width * Mathf.Clamp01(affliction.Value * scaleToTrack);
            // Stops once the cursor reaches the edge; the last segment is trimmed to what remains.
            if (xCursor >= track.xMax)
                break;

            width = Mathf.Min(width, track.xMax - xCursor);
            var color = affliction.Color;
            DrawClippedFill(track, xCursor, width, new Color(color.r, color.g, color.b, 0.9f), true, scale);
            xCursor += width;
        }
    }

    /// <summary>
    /// Draws bonus stamina as a strip along the bottom of the track, max(2, 3*scale) px tall. Its
    /// width has a floor of max(4, 5*scale) px so a tiny bonus still shows: 0.01 on a 200 px track
    /// would be 2 px and is drawn at 5 px at scale 1.
    /// </summary>
    private static void DrawExtraStamina(Rect track, Character character, float scale)
    {
        var extra = character.data ? Mathf.Clamp01(character.data.extraStamina) : 0f;
        if (extra <= 0.001f)
            return;

        var extraHeight = Mathf.Max(2f, 3f * scale);
        var width = Mathf.Clamp(track.width * extra, Mathf.Max(4f, 5f * scale), track.width);
        Theme.Fill(new Rect(track.x, track.yMax - extraHeight, width, extraHeight), new Color(0.7f, 1f, 0.32f, 0.95f));
    }

    private static float GetStaminaPercent(Character character)
    {
        if (!character || !character.data)
            return 0f;

        var max = 1f;
        // The max is floored at 0.01 so the division cannot be by zero, and falls back to 1 when
        // GetMaxStamina throws.
        try { max = Mathf.Max(0.01f, character.GetMaxStamina()); }
        catch { max = 1f; }

        return Mathf.Clamp01(character.data.currentStamina / max);
    }

    /// <summary>
    /// Sums the clamped values without capping the total; DrawAfflictionSegments needs totals above
    /// 1 to scale the segments down.
    /// </summary>
    private static float GetAfflictionTotal(IReadOnlyList<AfflictionValue> afflictions)
    {
        if (afflictions == null || afflictions.Count == 0)
            return 0f;

        var total = 0f;
        for (var i = 0; i < afflictions.Count; i++)
            total += Mathf.Clamp01(afflictions[i].Value);
        return total;
    }

    /// <summary>
    /// Prefers the component held in the character's refs; if that is missing or reading it throws,
    /// it searches the character's own object and then its children.
    /// </summary>
    private static CharacterAfflictions GetAfflictions(Character character)
    {
        if (!character)
            return null;

        try
        {
            var afflictions = character.refs?.afflictions;
            if (afflictions)
                return afflictions;
        }
        catch
        {
        }

        var direct = character.GetComponent<CharacterAfflictions>();
        return direct ? direct : character.GetComponentInChildren<CharacterAfflictions>();
    }

    private static float GetStatusValue(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE status)
    {
        if (!afflictions)
            return 0f;

        // A throwing lookup counts as 0, which drops the status from the list.
        try { return Mathf.Clamp01(afflictions.GetCurrentStatus(status)); }
        catch { return 0f; }
    }

    /// <summary>
    /// Formats as "80%", or as "80% +40" when there is 0.4 extra stamina; invariant culture keeps
    /// the digits the same in every locale.
    /// </summary>
    private static string FormatStaminaText(Character character)
    {
        var percent = Mathf.RoundToInt(GetStaminaPercent(character) * 100f);
        if (!character || !character.data || character.data.extraStamina <= 0.001f)
            return percent.ToString(CultureInfo.InvariantCulture) + "%";

        var extra = Mathf.RoundToInt(Mathf.Clamp01(character.data.extraStamina) * 100f);
        return percent.ToString(CultureInfo.InvariantCulture) + "% +" + extra.ToString(CultureInfo.InvariantCulture);
    }

    private static string GetBadgeText(AfflictionValue affliction)
    {
        // E.g. "Cold 45%" for a value of 0.45.
        return affliction.Name + " " + Mathf.RoundToInt(affliction.Value * 100f).ToString(CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Measures with the badge style, so EnsureStyles must have run first; it adds 13*scale px for
    /// the accent bar and text inset and caps the result at maxWidth.
    /// </summary>
    private static float GetBadgeWidth(string text, float maxWidth, float scale)
    {
        return Mathf.Min(_badgeStyle.CalcSize(new GUIContent(text)).x + 13f * scale, maxWidth);
    }

    private static float GetBadgeGap(float scale)
    {
        return Mathf.Max(4f, 6f * scale);
    }

    private static float GetBadgeRowGap(float scale)
    {
        return Mathf.Max(1f, scale);
    }

    private static float GetBadgeRowHeight(float scale)
    {
        // 18 px at scale 1, never under 15 px.
        return Mathf.Max(15f, 18f * scale);
    }

    /// <summary>
    /// Statuses not listed fall back to the enum name.
    /// </summary>
    private static string GetDisplayName(CharacterAfflictions.STATUSTYPE status)
    {
        switch (status)
        {
            case CharacterAfflictions.STATUSTYPE.Injury: return "Injury";
            case CharacterAfflictions.STATUSTYPE.Hunger: return "Hunger";
            case CharacterAfflictions.STATUSTYPE.Cold: return "Cold";
            case CharacterAfflictions.STATUSTYPE.Poison: return "Poison";
            case CharacterAfflictions.STATUSTYPE.Crab: return "Crab";
            case CharacterAfflictions.STATUSTYPE.Curse: return "Curse";
            case CharacterAfflictions.STATUSTYPE.Drowsy: return "Drowsy";
            case CharacterAfflictions.STATUSTYPE.Weight: return "Weight";
            case CharacterAfflictions.STATUSTYPE.Hot: return "Hot";
            case CharacterAfflictions.STATUSTYPE.Thorns: return "Thorns";
            case CharacterAfflictions.STATUSTYPE.Spores: return "Spores";
            case CharacterAfflictions.STATUSTYPE.Web: return "Web";
            default: return status.ToString();
        }
    }

    /// <summary>
    /// Prefers the colour stored on the affliction component for the nine statuses read here, but
    /// only when IsUsableColor accepts it. Hunger, Weight, Web and any rejected colour use the
    /// built-in palette, and unknown statuses get grey.
    /// </summary>
    private static Color GetAfflictionColor(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE status)
    {
        if (afflictions)
        {
            switch (status)
            {
                case CharacterAfflictions.STATUSTYPE.Injury:
                    var injury = afflictions.colorInjury;
                    if (IsUsableColor(injury)) return injury;
                    break;
                case CharacterAfflictions.STATUSTYPE.Cold:
                    var cold = afflictions.colorCold;
                    if (IsUsableColor(cold)) return cold;
                    break;
                case CharacterAfflictions.STATUSTYPE.Poison:
                    var poison = afflictions.colorPoison;
                    if (IsUsableColor(poison)) return poison;
                    break;
                case CharacterAfflictions.STATUSTYPE.Crab:
                    var crab = afflictions.colorCrab;
                    if (IsUsableColor(crab)) return crab;
                    break;
                case CharacterAfflictions.STATUSTYPE.Curse:
                    var curse = afflictions.colorCurse;
                    if (IsUsableColor(curse)) return curse;
                    break;
                case CharacterAfflictions.STATUSTYPE.Drowsy:
                    var drowsy = afflictions.colorDrowsy;
                    if (IsUsableColor(drowsy)) return drowsy;
                    break;
                case CharacterAfflictions.STATUSTYPE.Hot:
                    var hot = afflictions.colorHot;
                    if (IsUsableColor(hot)) return hot;
                    break;
                case CharacterAfflictions.STATUSTYPE.Thorns:
                    var thorns = afflictions.colorThorns;
                    if (IsUsableColor(thorns)) return thorns;
                    break;
                case CharacterAfflictions.STATUSTYPE.Spores:
                    var spores = afflictions.colorSpores;
                    if (IsUsableColor(spores)) return spores;
                    break;
            }
        }

        switch (status)
        {
            case CharacterAfflictions.STATUSTYPE.Injury: return new Color(0.82f, 0.16f, 0.14f, 1f);
            case CharacterAfflictions.STATUSTYPE.Hunger: return new Color(0.95f, 0.64f, 0.18f, 1f);
            case CharacterAfflictions.STATUSTYPE.Cold: return new Color(0.22f, 0.58f, 0.94f, 1f);
            case CharacterAfflictions.STATUSTYPE.Poison: return new Color(0.62f, 0.3f, 0.88f, 1f);
            case CharacterAfflictions.STATUSTYPE.Crab: return new Color(0.9f, 0.32f, 0.22f, 1f);
            case CharacterAfflictions.STATUSTYPE.Curse: return new Color(0.56f, 0.28f, 0.86f, 1f);
            case CharacterAfflictions.STATUSTYPE.Drowsy: return new Color(0.56f, 0.58f, 0.66f, 1f);
            case CharacterAfflictions.STATUSTYPE.Weight: return new Color(0.86f, 0.68f, 0.28f, 1f);
            case CharacterAfflictions.STATUSTYPE.Hot: return new Color(0.95f, 0.28f, 0.08f, 1f);
            case CharacterAfflictions.STATUSTYPE.Thorns: return new Color(0.24f, 0.72f, 0.26f, 1f);
            case CharacterAfflictions.STATUSTYPE.Spores: return new Color(0.32f, 0.74f, 0.52f, 1f);
            case CharacterAfflictions.STATUSTYPE.Web: return new Color(0.72f, 0.82f, 0.9f, 1f);
            default: return new Color(0.55f, 0.55f, 0.55f, 1f);
        }
    }

    /// <summary>
    /// Rejects nearly transparent or nearly black colours, such as a default Color.
    /// </summary>
    private static bool IsUsableColor(Color color)
    {
        return color.a > 0.01f && color.r + color.g + color.b > 0.01f;
    }

    /// <summary>
    /// Fills the part of startX to startX + width that lies inside the track, at full track height.
    /// Striped fills add the stripe texture drawn in white, so the caller's GUI.color does not tint
    /// it, and restore GUI.color afterwards.
    /// </summary>
    private static void DrawClippedFill(Rect track, float startX, float width, Color color, bool striped, float scale)
    {
        if (width <= 0f)
            return;

        var minX = Mathf.Max(track.x, startX);
        var maxX = Mathf.Min(track.xMax, startX + width);
        if (maxX <= minX)
            return;

        var rect = new Rect(minX, track.y, maxX - minX, track.height);
        Theme.Fill(rect, color);

        if (!striped)
            return;

        var texture = GetStripeTexture();
        if (!texture)
            return;

        var tile = Mathf.Max(2f, 7f * scale);
        var previousColor = GUI.color;
        GUI.color = Color.white;
        // With Repeat wrapping, texture coordinates of width/tile repeat the 16-texel pattern
        // every tile px: at scale 1 tile is 7, so a 70 px segment shows it 10 times.
        GUI.DrawTextureWithTexCoords(rect, texture, new Rect(0f, 0f, rect.width / tile, rect.height / tile), true);
        GUI.color = previousColor;
    }

    /// <summary>
    /// Builds a 16x16 diagonal stripe pattern once and reuses it; HideAndDontSave keeps it out of
    /// the scene and alive across scene loads.
    /// </summary>
    private static Texture2D GetStripeTexture()
    {
        if (_stripeTexture)
            return _stripeTexture;

        var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Point,
            name = "TelvaRen_PlayerVitalsStripe"
        };

        var transparent = new Color(0f, 0f, 0f, 0f);
        var dark = new Color(0f, 0f, 0f, 0.28f);
        for (var y = 0; y < 16; y++)
        {
            for (var x = 0; x < 16; x++)
            {
                // Three of every eight diagonals are dark and the rest are transparent; 16 is a
                // multiple of 8, so the pattern tiles without a seam.
                var stripe = (x + y) % 8;
                texture.SetPixel(x, y, stripe <= 2 ? dark : transparent);
            }
        }

        // Uploads the pixels without mipmaps and keeps the texture readable.
        texture.Apply(false, false);
        return _stripeTexture = texture;
    }

    /// <summary>
    /// Shrinks rect by amount on every side, never to a negative size.
    /// </summary>
    private static Rect Inset(Rect rect, float amount)
    {
        return new Rect(rect.x + amount, rect.y + amount, Mathf.Max(0f, rect.width - amount * 2f), Mathf.Max(0f, rect.height - amount * 2f));
    }

    /// <summary>
    /// Four strips of the given thickness along the inside of rect's edges.
    /// </summary>
    private static void DrawOutline(Rect rect, Color color, float thickness)
    {
        Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
        Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
        Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
        Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
    }

    /// <summary>
    /// Rebuilds both styles only when the clamped scale changes. Scale is clamped to 0.55–2, and
    /// the font sizes are round(10*scale) for the value label and round(9*scale) for badges, never
    /// below 8, so scale 1 gives 10 and 9.
    /// </summary>
    private static void EnsureStyles(float scale)
    {
        scale = Mathf.Clamp(scale, 0.55f, 2f);
        if (_valueStyle != null && Mathf.Approximately(_styleScale, scale))
            return;

        _styleScale = scale;
        _valueStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            clipping = TextClipping.Clip,
            fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * scale)),
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };

        _badgeStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip,
            fontSize = Mathf.Max(8, Mathf.RoundToInt(9f * scale)),
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };
    }
}
