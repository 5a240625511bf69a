/*
 * Lets the local player choose a nickname and a uniform or per-letter name color, and shows every
 * player's name as TextMeshPro color markup. The color travels as a short "v1;u;RRGGBB" or
 * "v1;p;RRGGBB,..." string under one Photon custom player property. Menu calls only stage colors
 * locally. ApplyUniform, ApplyPerLetter and ResetToGameDefault publish or clear the property, then
 * repaint the local player's labels. Labels are registered per actor number through weak
 * references and repainted by RefreshActor when a property update touches the name or color key,
 * while a per-player cache skips rebuilding markup for unchanged input. Room join and leave clear
 * the label lists; joining also restores the custom nickname and republishes the last payload,
 * resized to the current letter count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using TelvaRen.Features;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TelvaRen.Runtime.Network;

using Player = Photon.Realtime.Player;

/// <summary>Synchronizes per-letter nickname colors through Photon's native player property system.</summary>
internal static class ProfileNameColorRuntime
{
    /// <summary>
    /// Payloads of every player are read from this key, and any change to it repaints that player's
    /// labels.
    /// </summary>
    public const string PropertyKey = "com.mivenia.telvaren.nameColor.v1";
    /// <summary>
    /// The length cap is counted in UTF-16 code units after sanitizing; truncation stops at a
    /// text-element boundary, so a perceived character is never split.
    /// </summary>
    private const int NicknameUtf16Limit = 32;

    /// <summary>
    /// Per-label record of the rich-text flag the label had when first registered and the player it
    /// was last registered for; RefreshActor drops a label from an actor's list when this player no
    /// longer matches.
    /// </summary>
    private sealed class NameLabelBinding
    {
        internal readonly bool OriginalRichText;
        internal Player? Player;
        public NameLabelBinding(bool originalRichText) => OriginalRichText = originalRichText;
    }

    private sealed class FormattedNameCache
    {
        public string? Payload;
        public string? Nickname;
        public string? Formatted;
        /// <summary>
        /// HasValue separates a fresh entry from a filled one whose cached nickname and payload are
        /// both null, which is a valid state.
        /// </summary>
        public bool HasValue;
    }
    // Formatted names are cached per player and rebuilt only when the nickname or the raw payload changes.
    private static readonly ConditionalWeakTable<Player, FormattedNameCache> FormattedNames = new();
    /// <summary>
    /// The table is keyed by the label object, so an entry does not keep a label alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TMP_Text, NameLabelBinding> LabelBindings = new();
    /// <summary>
    /// A delegate bound to the characterName property setter through AccessTools, used by
    /// RefreshCharacterName to write the plain native name.
    /// </summary>
    private static readonly Action<Character, string?> SetNativeCharacterName =
        AccessTools.MethodDelegate<Action<Character, string?>>(
            AccessTools.PropertySetter(typeof(Character), nameof(Character.characterName)));

    /// <summary>
    /// The menu's chosen color; ApplyUniform publishes it, and it also fills every letter slot that
    /// was never set.
    /// </summary>
    public static Color StagedUniform { get; private set; } = Color.white;
    /// <summary>
    /// Caps both the letter colors kept locally and the entries accepted when parsing a per-letter
    /// payload; text elements past it stay uncolored.
    /// </summary>
    private const int MaximumColors = 32;
    /// <summary>
    /// Keyed by Photon actor number; dead or destroyed labels are pruned lazily in Register and
    /// RefreshActor.
    /// </summary>
    private static readonly Dictionary<int, List<WeakReference<TMP_Text>>> Labels = [];
    private static readonly List<Color> LetterColors = [];
    /// <summary>
    /// The last payload this client published or found already set; RepublishLocalMode resends it,
    /// and ResetToGameDefault clears it.
    /// </summary>
    private static string? _activeColorPayload;

    public static string LocalModeDescription => LocalMode switch
    {
        ProfileNameColorMode.Uniform => "Uniform custom color",
        ProfileNameColorMode.PerLetter => "Per-letter custom colors",
        _ => "Game Default",
    };

    /// <summary>
    /// Publish runs first and can throw, in which case LocalMode stays as it was; RefreshActor with
    /// 0 does nothing when there is no local player.
    /// </summary>
    public static void ApplyUniform()
    {
        // For example, a staged pure red produces "v1;u;FF0000".
        Publish("v1;u;" + ColorUtility.ToHtmlStringRGB(StagedUniform));
        LocalMode = ProfileNameColorMode.Uniform;
        RefreshActor(PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
    }

    public static ProfileNameColorMode LocalMode { get; private set; }

    /// <summary>Stores a menu-selected color without publishing it, so resetting the picker cannot overwrite the last applied live color.</summary>
    public static void StageUniform(Color color) => StagedUniform = Opaque(color);

    /// <summary>Stores a menu-selected letter color without changing the already-committed Photon state.</summary>
    public static void SetLetterColor(int index, Color color)
    {
        // The uint cast turns negative indices into huge values, so one comparison rejects both
        // negatives and indices of 32 or more. Gaps are then filled with the staged color: setting
        // index 3 on an empty list adds four entries and overwrites the last.
        if ((uint)index >= MaximumColors) return;
        while (LetterColors.Count <= index) LetterColors.Add(StagedUniform);
        LetterColors[index] = Opaque(color);
    }

    /// <summary>
    /// Splits the sanitized local nickname at Unicode text-element boundaries, so one color equals one
    /// perceived character even when composing marks or emoji ZWJ sequences use multiple UTF-16 units.
    /// </summary>
    public static string[] GetLocalTextElements()
    {
        string raw = GetLocalRawNickname();
        int[] starts = GetTextElementStarts(raw);
        // Elements past 32 are dropped, matching how many colors ApplyPerLetter publishes.
        string[] elements = new string[Math.Min(starts.Length, MaximumColors)];
        for (int i = 0; i < elements.Length; i++)
        {
            // Each element ends where the next one starts; the last ends at the string's end.
            int end = i + 1 < starts.Length ? starts[i + 1] : raw.Length;
            elements[i] = raw.Substring(starts[i], end - starts[i]);
        }
        return elements;
    }

    public static string SanitizeRawNickname(string? candidate)
    {
        // After the game's own sanitizer, the loop walks by Unicode scalar, so a surrogate pair is
        // kept or dropped as a unit. It removes angle brackets, so the name cannot carry its own
        // rich-text tags. It also removes bidi embedding, override and isolate controls, control
        // characters, and line and paragraph separators.
        string value = Peak.Network.NetworkingUtilities.Sanitize(candidate ?? string.Empty);
        StringBuilder builder = new(value.Length);
        for (int i = 0; i < value.Length;)
        {
            int scalar = char.ConvertToUtf32(value, i);
            int width = char.IsSurrogatePair(value, i) ? 2 : 1;
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(value, i);
            bool bidi = scalar is >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069;
            if (!(scalar is '<' or '>' || bidi || category is UnicodeCategory.Control or
                UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator))
                builder.Append(value, i, width);
            i += width;
        }
        // The result is trimmed first and then cut to 32 UTF-16 units at an element boundary.
        return TruncateTextElements(builder.ToString().Trim(), NicknameUtf16Limit);
    }

    /// <summary>
    /// The cache is reused only when both the nickname and the raw payload are ordinally equal to
    /// the cached ones. A missing or invalid payload yields the sanitized plain nickname.
    /// </summary>
    public static string Format(Player? player)
    {
        if (player == null) return string.Empty;
        string raw = player.NickName;
        Hashtable? properties = player.CustomProperties;
        string? payload = properties?[PropertyKey] as string;
        // GetValue creates an empty cache entry the first time a player is seen.
        FormattedNameCache cache = FormattedNames.GetValue(player, CreateFormattedNameCache);
        if (cache.HasValue &&
            string.Equals(cache.Nickname, raw, StringComparison.Ordinal) &&
            string.Equals(cache.Payload, payload, StringComparison.Ordinal))
            return cache.Formatted!;

        string sanitized = SanitizeRawNickname(raw);
        // For example, name "Ann" with payload "v1;p;FF0000,00FF00" gives
        // "<color=#FF0000>A</color><color=#00FF00>n</color>n".
        string result = TryParsePayload(payload, out NameColorData data) ? Format(sanitized, data) : sanitized;
        cache.Formatted = result;
        cache.Nickname = raw;
        cache.Payload = payload;
        cache.HasValue = true;
        return result;
    }

    public static string Format(Character character)
    {
        // Unity's bool conversion treats a destroyed character or view as false, so both count as
        // having no owner.
        Player? player = character && character.photonView ? character.photonView.Owner : null;
        // A character without a Photon owner shows its own sanitized character name.
        if (player == null) return SanitizeRawNickname(character ? character.characterName : string.Empty);
        return Format(player);
    }

    /// <summary>
    /// Binds the label to the player, keeps at most one weak reference to it in that actor's list,
    /// and paints the current formatted name right away.
    /// </summary>
    public static void Register(Player? player, TMP_Text label)
    {
        if (player == null || !label) return;
        int actor = player.ActorNumber;
        // Capture the label's original rich-text setting the first time it is bound.
        LabelBindings.GetValue(label, text => new NameLabelBinding(text.richText)).Player = player;
        // Because the binding's Player is overwritten on each call, a label re-registered for
        // another player is dropped from the old actor's list on that list's next refresh.
        if (!Labels.TryGetValue(actor, out List<WeakReference<TMP_Text>>? refs))
        {
            refs = [];
            Labels[actor] = refs;
        }
        // The walk runs backwards so RemoveAt does not skip entries. An already-listed label is
        // repainted and not added twice.
        for (int i = refs.Count - 1; i >= 0; i--)
            if (!refs[i].TryGetTarget(out TMP_Text? existing) || !existing)
                refs.RemoveAt(i);
            else if (ReferenceEquals(existing, label))
            {
                SetLabelText(label, Format(player));
                return;
            }
        refs.Add(new WeakReference<TMP_Text>(label));
        SetLabelText(label, Format(player));
    }

    public static void Register(Character character, TMP_Text label)
    {
        // Without a Photon view there is no owner to key the label by, so nothing is registered.
        if (!character || !character.photonView) return;
        Register(character.photonView.Owner, label);
    }

    public static void OnJoinedRoom()
    {
        // Actor numbers belong to one room, so label lists from the previous room are discarded.
        Labels.Clear();
        // Restore the custom nickname if the native one replaced it.
        if (MenuFeatures.RawNicknameOverride && PhotonNetwork.LocalPlayer != null &&
            !string.IsNullOrEmpty(_customRawNickname) &&
            !string.Equals(PhotonNetwork.LocalPlayer.NickName, _customRawNickname, StringComparison.Ordinal))
            PhotonNetwork.LocalPlayer.NickName = _customRawNickname;
        // Republish the active color mode into the new room.
        if (LocalMode != ProfileNameColorMode.None) RepublishLocalMode();
    }
    public static void OnLeftRoom() => Labels.Clear();

    /// <summary>
    /// Only changes to the color key or Photon's player-name key cause any work.
    /// </summary>
    public static void OnPlayerPropertiesUpdate(Player? player, Hashtable? changed)
    {
        if (player == null || changed == null) return;
        if (AffectsDisplayName(changed))
        {
            // RefreshCharacterName updates the plain native name, and RefreshActor repaints the
            // markup labels.
            RefreshCharacterName(player);
            RefreshActor(player.ActorNumber);
        }
    }

    public static bool AffectsDisplayName(Hashtable? changed)
    {
        if (changed == null) return false;
        return changed.ContainsKey(PropertyKey) ||
               changed.ContainsKey(ActorProperties.PlayerName);
    }

    /// <summary>
    /// Does nothing without a stored payload. A uniform payload is resent unchanged. A per-letter
    /// payload is rebuilt to the current element count: stored colors A,B,C become A,B,C,C,C for a
    /// five-element name and A,B for a two-element one. An empty nickname returns without
    /// publishing.
    /// </summary>
    private static void RepublishLocalMode()
    {
        string? payload = _activeColorPayload;
        if (string.IsNullOrEmpty(payload)) return;

        // A player can rename after applying per-letter colors. Repair the packet to the nickname visible
        // in the current room instead of silently pairing stale color data with a new string.
        if (TryParsePayload(payload, out NameColorData data) && data.Letters != null)
        {
            int count = Math.Min(GetTextElementStarts(GetLocalRawNickname()).Length, MaximumColors);
            if (count == 0) return;
            StringBuilder builder = new("v1;p;");
            for (int i = 0; i < count; i++)
            {
                if (i > 0) builder.Append(',');
                // Clamping the index repeats the last stored color for extra elements.
                builder.Append(ColorUtility.ToHtmlStringRGB(data.Letters[Math.Min(i, data.Letters.Length - 1)]));
            }
            payload = builder.ToString();
        }
        Publish(payload!);
    }

    /// <summary>
    /// Throws when there is no local player. When the property already holds this payload, no
    /// network call is made and only the local record is updated. A false return from
    /// SetCustomProperties throws and leaves _activeColorPayload unchanged.
    /// </summary>
    private static void Publish(string payload)
    {
        Player player = PhotonNetwork.LocalPlayer ?? throw new InvalidOperationException("Photon local player is missing.");
        if (string.Equals(player.CustomProperties?[PropertyKey] as string, payload, StringComparison.Ordinal))
        {
            _activeColorPayload = payload;
            return;
        }
        if (!player.SetCustomProperties(new Hashtable { [PropertyKey] = payload }))
            throw new InvalidOperationException("Photon could not queue the name-color update. Check the connection and apply it again.");
        _activeColorPayload = payload;
    }

    /// <summary>
    /// Finds the player in the current room, falling back to the local player when the actor number
    /// matches it. The name is formatted once and shared by all labels. A label is pruned when it
    /// is dead, destroyed, unbound, or bound to another player.
    /// </summary>
    private static void RefreshActor(int actor)
    {
        if (actor <= 0 || !Labels.TryGetValue(actor, out List<WeakReference<TMP_Text>>? refs)) return;
        Player? player = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false) ??
                         (PhotonNetwork.LocalPlayer?.ActorNumber == actor ? PhotonNetwork.LocalPlayer : null);
        if (player == null) return;
        string formatted = Format(player);
        for (int i = refs.Count - 1; i >= 0; i--)
            if (!refs[i].TryGetTarget(out TMP_Text? label) || !label || !LabelBindings.TryGetValue(label, out NameLabelBinding? binding) || binding.Player != player)
                refs.RemoveAt(i);
            else
                SetLabelText(label, formatted);
    }

    /// <summary>
    /// Rich text is only adjusted for labels that went through Register. The text is assigned only
    /// when it differs from what the label already shows.
    /// </summary>
    private static void SetLabelText(TMP_Text label, string formatted)
    {
        if (LabelBindings.TryGetValue(label, out NameLabelBinding? binding))
        {
            // Register sets Player before the first call here, so a bound label always has one.
            string? payload = binding.Player!.CustomProperties?[PropertyKey] as string;
            // Rich text stays on only when the label had it or a valid color payload is present.
            label.richText = binding.OriginalRichText || TryParsePayload(payload, out _);
        }
        if (!string.Equals(label.text, formatted, StringComparison.Ordinal)) label.text = formatted;
    }

    private static FormattedNameCache CreateFormattedNameCache(Player _) => new();

    /// <summary>
    /// Returns the custom nickname while an override is active, otherwise the sanitized Photon nickname.
    /// </summary>
    private static string GetLocalRawNickname()
    {
        // The override value is stored already sanitized by SetRawNickname, so it is returned as
        // is.
        if (!MenuFeatures.RawNicknameOverride || string.IsNullOrEmpty(_customRawNickname))
            return SanitizeRawNickname(PhotonNetwork.LocalPlayer?.NickName ?? string.Empty);
        return _customRawNickname;
    }

    /// <summary>
    /// The nickname is captured up front. Each callback re-checks IsCurrent, so a result is dropped
    /// if, by the time it arrives, the character is gone, its owner changed, or the player's
    /// nickname no longer matches.
    /// </summary>
    internal static void RefreshCharacterName(Player player)
    {
        if (player == null) return;
        Character? character = PlayerHandler.GetPlayerCharacter(player);
        string nickname = player.NickName ?? string.Empty;
        if (!character || !character.photonView || character.photonView.Owner != player) return;

        bool IsCurrent() =>
            character && character.photonView && character.photonView.Owner == player &&
            string.Equals(player.NickName, nickname, StringComparison.Ordinal);

        void Apply(string filtered)
        {
            if (IsCurrent()) SetNativeCharacterName(character!, SanitizeRawNickname(filtered));
        }

        // Native character names carry plain, profanity-filtered text; color markup is applied only to labels.
        try
        {
            Portningsbolaget.Photon.PhotonUtility.IsOnPlatform(player, samePlatform =>
            {
                if (!IsCurrent()) return;
                // On the same platform the nickname is applied unfiltered; otherwise the
                // platform's profanity filter supplies the text passed to Apply.
                if (samePlatform)
                {
                    Apply(nickname);
                    return;
                }
                Portningsbolaget.Platforms.PlatformManager.Platform.FilterProfanity(nickname, Apply);
            });
        }
        catch (Exception exception)
        {
            // Failures are logged and not rethrown, so the property-update path that called this
            // continues.
            Plugin.Log?.LogWarning("[Profile Name] Could not refresh native character name: " +
                exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// A null Letters array means a uniform color; for per-letter data, Uniform is left at its
    /// default.
    /// </summary>
    private readonly struct NameColorData { public NameColorData(Color uniform, Color[]? letters) { Uniform = uniform; Letters = letters; } public Color Uniform { get; } public Color[]? Letters { get; } }

    /// <summary>
    /// A payload is accepted only if it is non-empty, at most 512 characters, and has exactly three
    /// ';' parts starting with "v1". The mode must be "u" with one color, or "p" with 1 to 32
    /// comma-separated colors. A single bad color rejects the whole payload.
    /// </summary>
    private static bool TryParsePayload(string? payload, out NameColorData data)
    {
        data = default;
        if (string.IsNullOrEmpty(payload) || payload!.Length > 512) return false;
        string[] parts = payload.Split(';');
        if (parts.Length != 3 || parts[0] != "v1") return false;
        if (parts[1] == "u" && TryParseColor(parts[2], out Color uniform)) { data = new NameColorData(uniform, null); return true; }
        if (parts[1] != "p") return false;
        string[] colorParts = parts[2].Split(',');
        if (colorParts.Length == 0 || colorParts.Length > MaximumColors) return false;
        Color[] colors = new Color[colorParts.Length];
        for (int i = 0; i < colorParts.Length; i++) if (!TryParseColor(colorParts[i], out colors[i])) return false;
        data = new NameColorData(default, colors);
        return true;
    }

    /// <summary>
    /// A uniform color wraps the whole name. Per-letter colors wrap each text element up to the
    /// number of colors, and later elements stay plain. The capacity allows about 25 characters per
    /// element, since "&lt;color=#RRGGBB&gt;" plus "&lt;/color&gt;" is 23.
    /// </summary>
    private static string Format(string raw, NameColorData data)
    {
        if (data.Letters == null) return "<color=#" + ColorUtility.ToHtmlStringRGB(data.Uniform) + ">" + raw + "</color>";
        int[] starts = GetTextElementStarts(raw);
        StringBuilder builder = new(raw.Length + starts.Length * 25);
        for (int element = 0; element < starts.Length; element++)
        {
            int end = element + 1 < starts.Length ? starts[element + 1] : raw.Length;
            if (element < data.Letters.Length)
                builder.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(data.Letters[element])).Append('>');
            builder.Append(raw, starts[element], end - starts[element]);
            if (element < data.Letters.Length) builder.Append("</color>");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns the UTF-16 start index of each text element; null is treated as empty, giving an
    /// empty array.
    /// </summary>
    private static int[] GetTextElementStarts(string value) =>
        StringInfo.ParseCombiningCharacters(value ?? string.Empty);

    /// <summary>
    /// Keeps only whole elements that end within maxUnits. For example, with a limit of 32, a
    /// two-unit emoji starting at 31 would end at 33, so the cut falls at 31. The result is empty
    /// if even the first element does not fit.
    /// </summary>
    private static string TruncateTextElements(string value, int maxUnits)
    {
        if (value.Length <= maxUnits) return value;
        int[] starts = GetTextElementStarts(value);
        int end = 0;
        for (int i = 0; i < starts.Length; i++)
        {
            int nextEnd = i + 1 < starts.Length ? starts[i + 1] : value.Length;
            if (nextEnd > maxUnits) break;
            end = nextEnd;
        }
        return end <= 0 ? string.Empty : value.Substring(0, end);
    }

    /// <summary>
    /// The length check limits accepted colors to six hex digits, rejecting forms like "F00" or
    /// "FF000080" that the HTML parser would also take.
    /// </summary>
    private static bool TryParseColor(string hex, out Color color) =>
        ColorUtility.TryParseHtmlString("#" + hex, out color) && hex.Length == 6;

    /// <summary>
    /// Each channel is clamped to 0..1 and alpha is forced to 1, since the published hex carries
    /// RGB only.
    /// </summary>
    private static Color Opaque(Color value) =>
        new(Mathf.Clamp01(value.r), Mathf.Clamp01(value.g), Mathf.Clamp01(value.b), 1f);

    /// <summary>
    /// Slots that were never set report the staged uniform color.
    /// </summary>
    public static Color GetLetterColor(int index) =>
        (uint)index < LetterColors.Count ? LetterColors[index] : StagedUniform;

    /// <summary>
    /// Publishes one color per text element of the current nickname, up to 32. For example, "Bo"
    /// with only slot 0 set to red gives "v1;p;FF0000," followed by the staged color. It throws
    /// before publishing when the nickname has no elements.
    /// </summary>
    public static void ApplyPerLetter()
    {
        int count = Math.Min(GetTextElementStarts(GetLocalRawNickname()).Length, MaximumColors);
        if (count == 0) throw new InvalidOperationException("Set a valid nickname before applying per-letter colors.");
        StringBuilder builder = new("v1;p;");
        for (int i = 0; i < count; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append(ColorUtility.ToHtmlStringRGB(GetLetterColor(i)));
        }
        Publish(builder.ToString());
        LocalMode = ProfileNameColorMode.PerLetter;
        RefreshActor(PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
    }

    /// <summary>
    /// A null value asks Photon to remove the key, and it is sent only when the key is present. If
    /// queuing fails, the throw leaves LocalMode and the stored payload unchanged.
    /// </summary>
    public static void ResetToGameDefault()
    {
        Player? local = PhotonNetwork.LocalPlayer;
        if (local?.CustomProperties is { } properties && properties.ContainsKey(PropertyKey))
            if (!local.SetCustomProperties(new Hashtable { [PropertyKey] = null! }))
                throw new InvalidOperationException("Photon could not queue the color reset. Check the connection and try again.");
        LocalMode = ProfileNameColorMode.None;
        _activeColorPayload = null;
        RefreshActor(local?.ActorNumber ?? 0);
    }

    /// <summary>
    /// Sanitized nickname chosen through SetRawNickname; empty while no override is set.
    /// </summary>
    private static string _customRawNickname = string.Empty;

    /// <summary>
    /// Resolves the game's own username and clears the override before republishing, so that a
    /// per-letter payload is resized to the restored name. Any exception, including a failed
    /// publish, returns false with its message and an empty applied value, even though the override
    /// has already been cleared.
    /// </summary>
    public static bool ResetRawNickname(out string applied, out string? error)
    {
        try
        {
            applied = SanitizeRawNickname(Peak.Network.NetworkingUtilities.GetUsername());
            error = null;
            if (PhotonNetwork.LocalPlayer == null) { error = "Photon local player is missing."; return false; }
            if (string.IsNullOrWhiteSpace(applied)) { error = "The game's default nickname could not be resolved."; return false; }
            MenuFeatures.RawNicknameOverride = false;
            _customRawNickname = string.Empty;
            if (!string.Equals(PhotonNetwork.LocalPlayer.NickName, applied, StringComparison.Ordinal))
                PhotonNetwork.LocalPlayer.NickName = applied;
            RefreshCharacterName(PhotonNetwork.LocalPlayer);
            RepublishLocalMode();
            RefreshActor(PhotonNetwork.LocalPlayer.ActorNumber);
            return true;
        }
        catch (Exception exception)
        {
            applied = string.Empty;
            error = exception.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// The nickname is set and the override recorded before colors are resent. If the color sync
    /// fails, the method returns false with an error, the new nickname stays applied, and the
    /// labels are not repainted.
    /// </summary>
    public static bool SetRawNickname(string? candidate, out string applied, out string? error)
    {
        applied = SanitizeRawNickname(candidate);
        error = null;
        if (PhotonNetwork.LocalPlayer == null) { error = "Photon local player is missing."; return false; }
        if (string.IsNullOrWhiteSpace(applied)) { error = "Nickname is empty after sanitization."; return false; }
        if (!string.Equals(PhotonNetwork.LocalPlayer.NickName, applied, StringComparison.Ordinal))
            PhotonNetwork.LocalPlayer.NickName = applied;
        _customRawNickname = applied;
        MenuFeatures.RawNicknameOverride = true;
        RefreshCharacterName(PhotonNetwork.LocalPlayer);
        try { RepublishLocalMode(); }
        catch (Exception ex) { error = "Nickname updated, but colors could not sync: " + ex.GetBaseException().Message; return false; }
        RefreshActor(PhotonNetwork.LocalPlayer.ActorNumber);
        return true;
    }
}
