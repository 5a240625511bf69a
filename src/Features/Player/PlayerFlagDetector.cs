/*
 * Reads known mod-client flags from a Photon player's custom properties and keeps a runtime record
 * of players marked as modders, then turns both into comma-separated flag text and colored menu
 * tags. A known flag counts as set when its property key is present and its value is true, or when
 * it is any non-null value that is not a bool. Runtime detections are stored twice: once under a
 * room-scoped actor key ("room:actorNumber") and once under the UserId, each with the first reason
 * recorded. OnRoomChanged drops the actor-scoped entries and the notification keys but keeps the
 * UserId entries, so a marked UserId is still flagged in later rooms. FormatFlags builds the flag
 * text, and SplitFlagText parses it back for BuildTags and HasFlag.
 */
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.Features.Self;
using TelvaRen.UI;

namespace TelvaRen.Features.Player
{
    using Player = Photon.Realtime.Player;

    internal static class PlayerFlagDetector
    {
        /// <summary>
        /// DisplayName is what appears in flag text. GetTagColor, GetTagText and HasKnownFlag match
        /// against it case-insensitively, so changing a display name changes how existing flag text
        /// maps to a color and a label.
        /// </summary>
        private readonly struct FlagDefinition
        {
            public FlagDefinition(string propertyKey, string displayName, string tagText, Color color)
            {
                PropertyKey = propertyKey;
                DisplayName = displayName;
                TagText = tagText;
                Color = color;
            }

            public string PropertyKey { get; }
            public string DisplayName { get; }
            public string TagText { get; }
            public Color Color { get; }
        }

        /// <summary>
        /// One lock guards all five collections below. Every read and write of them happens inside
        /// it, including the NoLock helper, which is only called while the lock is held.
        /// </summary>
        private static readonly object DetectedModderLock = new object();
        /// <summary>
        /// Actor keys include the room name, so the same actor number in two different rooms gives
        /// two distinct entries.
        /// </summary>
        private static readonly HashSet<string> DetectedModderActors = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> DetectedModderUserIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Each reason map keeps only the first non-blank reason stored for a key (see
        /// RememberReason).
        /// </summary>
        private static readonly Dictionary<string, string> DetectedModderActorReasons = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> DetectedModderUserReasons = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds "identity:tag" keys for notifications already pushed, so each identification is
        /// announced once until the key is cleared.
        /// </summary>
        private static readonly HashSet<string> NotifiedIdentificationTags =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Array order only sets the order in which CollectKnownFlags gathers flags. FormatFlags
        /// sorts them again, so reordering the array does not change the flag text.
        /// </summary>
        private static readonly FlagDefinition[] KnownFlags =
        {
            new FlagDefinition("AtlOwner", "Atlas Owner", "ATLAS OWNER", new Color(0.64f, 0.42f, 0.86f, 1f)),
            new FlagDefinition("AtlUser", "Atlas", "ATLAS", new Color(0.56f, 0.36f, 0.78f, 1f)),
            new FlagDefinition("CherryOwner", "Cherry Owner", "CHERRY OWNER", new Color(0.92f, 0.24f, 0.48f, 1f)),
            new FlagDefinition("CherryUser", "Cherry", "CHERRY", new Color(0.84f, 0.2f, 0.42f, 1f)),
            new FlagDefinition("pmx_ver", "PEAK-MX", "PEAK-MX", new Color(0.95f, 0.48f, 0.18f, 1f))
        };

        /// <summary>
        /// If reading CustomProperties throws, the exception is swallowed and the properties are
        /// treated as null, so only the optional "Modder" entry can appear. For example, two
        /// enabled known keys give their two display names, sorted and joined with ", ".
        /// </summary>
        public static string GetFlagText(Player player, bool includeDetectedModder = false)
        {
            if (player == null)
                return string.Empty;

            object customProperties = null;
            try
            {
                customProperties = player.CustomProperties;
            }
            catch
            {
            }

            List<string> flags = CollectKnownFlags(customProperties);
            // "Modder" is not a DisplayName in KnownFlags, so its tag gets the default red color
            // and the label "MODDER".
            if (includeDetectedModder && IsDetectedModder(player))
                flags.Add("Modder");

            return FormatFlags(flags);
        }

        /// <summary>
        /// Gives the same result as the player overload for a raw property table, without the
        /// detected-modder option. A null table gives an empty string.
        /// </summary>
        public static string GetFlagText(object customProperties)
        {
            return customProperties == null ? string.Empty : FormatFlags(CollectKnownFlags(customProperties));
        }

        public static string GetKnownModFlagText(Player player)
        {
            if (player == null)
                return string.Empty;

            object customProperties = null;
            try
            {
                customProperties = player.CustomProperties;
            }
            catch
            {
            }

            return GetKnownModFlagText(customProperties);
        }

        private static string GetKnownModFlagText(object customProperties)
        {
            return FormatFlags(CollectKnownFlags(customProperties));
        }

        /// <summary>
        /// UserId sets and UserId reasons are left untouched, so detections tied to a UserId
        /// survive a room change.
        /// </summary>
        public static void OnRoomChanged()
        {
            lock (DetectedModderLock)
            {
                DetectedModderActors.Clear();
                DetectedModderActorReasons.Clear();
                NotifiedIdentificationTags.Clear();
            }
        }

        /// <summary>
        /// The local player is never marked. When the player carries a known flag, the caller's
        /// reason is replaced by the known-flag reason. The reason is stored only if no reason
        /// exists yet for that key.
        /// </summary>
        public static void MarkDetectedModder(Player player, string reason = null)
        {
            if (player == null || player.IsLocal)
                return;

            bool knownMod = HasKnownModFlag(player);
            string normalizedReason = NormalizeReason(knownMod ? GetKnownModReason(player) : reason);
            lock (DetectedModderLock)
            {
                string actorKey = GetActorScopeKey(player);
                if (!string.IsNullOrEmpty(actorKey))
                {
                    DetectedModderActors.Add(actorKey);
                    RememberReason(DetectedModderActorReasons, actorKey, normalizedReason);
                }

                if (!string.IsNullOrWhiteSpace(player.UserId))
                {
                    DetectedModderUserIds.Add(player.UserId);
                    RememberReason(DetectedModderUserReasons, player.UserId, normalizedReason);
                }
            }

            // Players without a known flag always reach the notification step. For known-flag
            // players it is reached only when ProtectionSettings.GetOption returns true for this
            // option. NotifyIdentifiedTag still suppresses repeats.
            if (!knownMod || ProtectionSettings.GetOption("known_cheater_auto_blacklist",
                ProtectionOption.ShowNotification))
                NotifyIdentifiedTag(player, "Modder", normalizedReason);
        }

        /// <summary>
        /// When reasonContains is given, an entry is kept only if it has a non-blank stored reason
        /// that does not contain the text, ignoring case. Example: a stored reason "Speed hack."
        /// survives reasonContains "fly" but is removed by "speed". An entry with no stored reason
        /// is always removed.
        /// </summary>
        public static void ClearDetectedModder(Player player, string reasonContains = null)
        {
            if (player == null)
                return;

            lock (DetectedModderLock)
            {
                string actorKey = GetActorScopeKey(player);
                if (!string.IsNullOrEmpty(actorKey))
                    ClearDetectedModderKey(DetectedModderActors, DetectedModderActorReasons, actorKey, reasonContains);

                if (!string.IsNullOrWhiteSpace(player.UserId))
                    ClearDetectedModderKey(DetectedModderUserIds, DetectedModderUserReasons, player.UserId, reasonContains);

                // The notification key is removed only when neither the actor entry nor the UserId
                // entry remains, so a later MarkDetectedModder can announce the player again.
                string notificationKey = GetIdentificationNotificationKey(player, "Modder");
                if (!string.IsNullOrEmpty(notificationKey) && !IsDetectedModderNoLock(player))
                    NotifiedIdentificationTags.Remove(notificationKey);
            }
        }

        /// <summary>
        /// Reasons are checked in order: the known-flag reason, then the room-scoped actor reason,
        /// then the UserId reason. The fixed fallback text is returned only if the player is still
        /// marked.
        /// </summary>
        public static string GetModReason(Player player)
        {
            if (player == null)
                return string.Empty;

            string knownReason = GetKnownModReason(player);
            if (!string.IsNullOrEmpty(knownReason))
                return knownReason;

            lock (DetectedModderLock)
            {
                string actorKey = GetActorScopeKey(player);
                if (!string.IsNullOrEmpty(actorKey) &&
                    DetectedModderActorReasons.TryGetValue(actorKey, out string actorReason) &&
                    !string.IsNullOrWhiteSpace(actorReason))
                    return actorReason;

                if (!string.IsNullOrWhiteSpace(player.UserId) &&
                    DetectedModderUserReasons.TryGetValue(player.UserId, out string userReason) &&
                    !string.IsNullOrWhiteSpace(userReason))
                    return userReason;
            }

            return IsDetectedModder(player) ? "Detected by anti-modder protection." : string.Empty;
        }

        public static bool IsKnownModClient(Player player)
        {
            return HasKnownModFlag(player);
        }

        /// <summary>
        /// Only the presence of a key is checked, not its value, so a changed key set to false or
        /// null still returns true. Input that is not an IDictionary, or a Contains call that
        /// throws, gives false.
        /// </summary>
        public static bool ContainsKnownModFlagProperty(object changedProperties)
        {
            IDictionary properties = changedProperties as IDictionary;
            if (properties == null)
                return false;

            foreach (FlagDefinition flag in KnownFlags)
            {
                try
                {
                    if (properties.Contains(flag.PropertyKey))
                        return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        public static bool IsKnownOrDetectedModClient(Player player)
        {
            return HasKnownModFlag(player) || IsDetectedModder(player);
        }

        /// <summary>
        /// Splits flag text back into a list. Entries are trimmed, deduplicated case-insensitively
        /// (keeping the first spelling) and sorted. Example: " b, A,,a " gives ["A", "b"].
        /// </summary>
        public static IReadOnlyList<string> SplitFlagText(string flagText)
        {
            if (string.IsNullOrWhiteSpace(flagText))
                return Array.Empty<string>();

            List<string> result = new List<string>();
            result.AddRange(flagText
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(flag => flag.Trim())
                .Where(flag => !string.IsNullOrEmpty(flag))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(flag => flag, StringComparer.OrdinalIgnoreCase));

            return result;
        }

        /// <summary>
        /// Matches by prefix, ignoring case. Example: flag text "Modder" with prefix "mod" returns
        /// true.
        /// </summary>
        public static bool HasFlag(string flagText, string flagPrefix)
        {
            if (string.IsNullOrWhiteSpace(flagPrefix))
                return false;

            IReadOnlyList<string> flags = SplitFlagText(flagText);
            for (int index = 0; index < flags.Count; index++)
            {
                if (flags[index].StartsWith(flagPrefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The prefix is compared with DisplayName, not with the property key, and the property
        /// must also be enabled. A prefix can match several definitions, and any enabled one is
        /// enough.
        /// </summary>
        public static bool HasKnownFlag(object customProperties, string flagPrefix)
        {
            if (customProperties == null || string.IsNullOrWhiteSpace(flagPrefix))
                return false;

            for (int index = 0; index < KnownFlags.Length; index++)
            {
                FlagDefinition flag = KnownFlags[index];
                if (flag.DisplayName.StartsWith(flagPrefix, StringComparison.OrdinalIgnoreCase) &&
                    HasEnabledDictionaryFlag(customProperties, flag.PropertyKey))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A negative maxTags is clamped to 0 and gives an empty list. Tags follow the sorted flag
        /// order, so with the default of 3, a fourth flag that sorts later is dropped.
        /// </summary>
        public static List<MenuTag> BuildTags(string flagText, int maxTags = 3)
        {
            return SplitFlagText(flagText)
                .Take(Mathf.Max(0, maxTags))
                .Select(flag => new MenuTag(GetTagText(flag), GetTagColor(flag)))
                .ToList();
        }

        /// <summary>
        /// Any flag that is not a known DisplayName, including "Modder", gets the same default red
        /// used for blank input.
        /// </summary>
        public static Color GetTagColor(string flag)
        {
            if (string.IsNullOrWhiteSpace(flag))
                return new Color(0.86f, 0.22f, 0.2f);

            for (int index = 0; index < KnownFlags.Length; index++)
            {
                FlagDefinition knownFlag = KnownFlags[index];
                if (string.Equals(flag, knownFlag.DisplayName, StringComparison.OrdinalIgnoreCase))
                    return knownFlag.Color;
            }

            return new Color(0.86f, 0.22f, 0.2f);
        }

        /// <summary>
        /// Unknown flags fall back to their own uppercase text.
        /// </summary>
        private static string GetTagText(string flag)
        {
            if (string.IsNullOrWhiteSpace(flag))
                return "MOD";
            if (string.Equals(flag, "Modder", StringComparison.OrdinalIgnoreCase))
                return "MODDER";

            for (int index = 0; index < KnownFlags.Length; index++)
            {
                FlagDefinition knownFlag = KnownFlags[index];
                if (string.Equals(flag, knownFlag.DisplayName, StringComparison.OrdinalIgnoreCase))
                    return knownFlag.TagText;
            }

            return flag.ToUpperInvariant();
        }

        /// <summary>
        /// Blank entries are dropped before trimming, duplicates that differ only in case are
        /// merged, and the result is sorted ignoring case. No flags at all gives an empty string.
        /// </summary>
        private static string FormatFlags(IEnumerable<string> flags)
        {
            if (flags == null)
                return string.Empty;

            string[] normalizedFlags = flags
                .Where(flag => !string.IsNullOrWhiteSpace(flag))
                .Select(flag => flag.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(flag => flag, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return normalizedFlags.Length > 0 ? string.Join(", ", normalizedFlags) : string.Empty;
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so only the first call for each key
        /// pushes a notification. The push happens outside the lock. A player with no usable
        /// identity gets no notification.
        /// </summary>
        private static void NotifyIdentifiedTag(Player player, string tag, string reason)
        {
            if (player == null || player.IsLocal || string.IsNullOrWhiteSpace(tag))
                return;

            string notificationKey = GetIdentificationNotificationKey(player, tag);
            if (string.IsNullOrEmpty(notificationKey))
                return;

            lock (DetectedModderLock)
            {
                if (!NotifiedIdentificationTags.Add(notificationKey))
                    return;
            }

            NotificationSystem.Push(
                "Player Identified",
                GetPlayerName(player) + " is now identified as " + tag.Trim() + "\nReason: " + NormalizeReason(reason),
                NotificationKind.Warning);
        }

        /// <summary>
        /// The identity is the room-scoped actor key. If the actor number is 0 it falls back to
        /// "user:" plus the UserId. Example: actor 5 in room "R" marked as Modder gives
        /// "R:5:Modder".
        /// </summary>
        private static string GetIdentificationNotificationKey(Player player, string tag)
        {
            if (player == null || string.IsNullOrWhiteSpace(tag))
                return string.Empty;

            string identityKey = GetActorScopeKey(player);
            if (string.IsNullOrEmpty(identityKey) && !string.IsNullOrWhiteSpace(player.UserId))
                identityKey = "user:" + player.UserId;
            if (string.IsNullOrEmpty(identityKey) && player.ActorNumber > 0)
                identityKey = "actor:" + player.ActorNumber;

            return string.IsNullOrEmpty(identityKey) ? string.Empty : identityKey + ":" + tag.Trim();
        }

        /// <summary>
        /// Example: a blank nickname with actor number 7 gives "Player #7".
        /// </summary>
        private static string GetPlayerName(Player player)
        {
            if (player == null)
                return "Unknown";
            string nick = string.IsNullOrWhiteSpace(player.NickName) ? "Player" : player.NickName.Trim();
            return nick + " #" + player.ActorNumber;
        }

        private static bool IsDetectedModder(Player player)
        {
            if (player == null)
                return false;

            lock (DetectedModderLock)
            {
                return IsDetectedModderNoLock(player);
            }
        }

        /// <summary>
        /// The caller must already hold DetectedModderLock. ClearDetectedModder calls this while
        /// holding the lock, which is why it does not call IsDetectedModder.
        /// </summary>
        private static bool IsDetectedModderNoLock(Player player)
        {
            string actorKey = GetActorScopeKey(player);
            if (!string.IsNullOrEmpty(actorKey) && DetectedModderActors.Contains(actorKey))
                return true;

            return !string.IsNullOrWhiteSpace(player.UserId) && DetectedModderUserIds.Contains(player.UserId);
        }

        /// <summary>
        /// The player counts as a known mod client if any single KnownFlags key is enabled.
        /// Unreadable properties count as no flag.
        /// </summary>
        private static bool HasKnownModFlag(Player player)
        {
            if (player == null)
                return false;

            object customProperties = null;
            try
            {
                customProperties = player.CustomProperties;
            }
            catch
            {
            }

            return customProperties != null && KnownFlags.Any(flag => HasEnabledDictionaryFlag(customProperties, flag.PropertyKey));
        }

        /// <summary>
        /// Example: one enabled known flag gives "Known mod client flag: " followed by its display
        /// name and a period. No flags gives an empty string.
        /// </summary>
        private static string GetKnownModReason(Player player)
        {
            if (player == null)
                return string.Empty;

            object customProperties = null;
            try
            {
                customProperties = player.CustomProperties;
            }
            catch
            {
            }

            string knownFlags = GetKnownModFlagText(customProperties);
            return string.IsNullOrEmpty(knownFlags)
                ? string.Empty
                : "Known mod client flag: " + knownFlags + ".";
        }

        /// <summary>
        /// The first non-blank reason wins. Later marks with different reasons do not overwrite it
        /// until ClearDetectedModderKey removes the key.
        /// </summary>
        private static void RememberReason(IDictionary<string, string> reasons, string key, string reason)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(reason))
                return;
            if (reasons.TryGetValue(key, out string existingReason) && !string.IsNullOrWhiteSpace(existingReason))
                return;
            reasons[key] = reason;
        }

        /// <summary>
        /// Removes the key from both the set and the reason map together, so a stale reason never
        /// outlives its detection.
        /// </summary>
        private static void ClearDetectedModderKey(ISet<string> keys,
            IDictionary<string, string> reasons,
            string key,
            string reasonContains)
        {
            if (string.IsNullOrEmpty(key) || !keys.Contains(key))
                return;

            if (!string.IsNullOrWhiteSpace(reasonContains) &&
                reasons.TryGetValue(key, out string reason) &&
                !string.IsNullOrWhiteSpace(reason) &&
                reason.IndexOf(reasonContains, StringComparison.OrdinalIgnoreCase) < 0)
                return;

            keys.Remove(key);
            reasons.Remove(key);
        }

        /// <summary>
        /// Example: null or blank gives the default detection text, "spam" becomes "spam.", and
        /// "done." is unchanged. The result is never empty.
        /// </summary>
        private static string NormalizeReason(string reason)
        {
            string trimmed = reason?.Trim();
            if (string.IsNullOrEmpty(trimmed))
                return "Detected by anti-modder protection.";
            return trimmed.EndsWith(".", StringComparison.Ordinal) ? trimmed : trimmed + ".";
        }

        /// <summary>
        /// Returns null for actor number 0, so those players are tracked only by UserId. Without a
        /// current room, or if reading it throws, the room part is "local". Example: actor 3 in
        /// room "MyRoom" gives "MyRoom:3".
        /// </summary>
        private static string GetActorScopeKey(Player player)
        {
            if (player == null || player.ActorNumber == 0)
                return null;

            string roomName = "local";
            try
            {
                if (PhotonNetwork.CurrentRoom != null && !string.IsNullOrWhiteSpace(PhotonNetwork.CurrentRoom.Name))
                    roomName = PhotonNetwork.CurrentRoom.Name;
            }
            catch
            {
            }

            return roomName + ":" + player.ActorNumber;
        }

        private static List<string> CollectKnownFlags(object customProperties)
        {
            List<string> result = new List<string>(KnownFlags.Length);
            if (customProperties == null)
                return result;

            for (int index = 0; index < KnownFlags.Length; index++)
            {
                FlagDefinition flag = KnownFlags[index];
                if (HasEnabledDictionaryFlag(customProperties, flag.PropertyKey))
                    result.Add(flag.DisplayName);
            }

            return result;
        }

        /// <summary>
        /// A bool value is returned as it is. Any other non-null value, even the string "0", counts
        /// as enabled. A null value, input that is not an IDictionary, or any exception gives
        /// false.
        /// </summary>
        private static bool HasEnabledDictionaryFlag(object source, string key)
        {
            if (source == null || string.IsNullOrEmpty(key))
                return false;

            IDictionary dictionary = source as IDictionary;
            if (dictionary == null)
                return false;

            try
            {
                if (!dictionary.Contains(key))
                    return false;

                object value = dictionary[key];
                if (value is bool enabled)
                    return enabled;

                return value != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
