/*
 * Builds player descriptions as a name with actor number plus bracketed tags. BuildTags collects
 * YOU and HOST (optional session tags), then FRIEND, BLACKLIST and mod-flag tags, in that order
 * and without duplicates. BuildPlainSuffix renders the tags as plain text, and BuildRichSuffix
 * wraps each one in a color tag. Each outside lookup is wrapped so a failure only drops that one
 * tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelvaRen.Core;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.UI
{
    using Player = Photon.Realtime.Player;

    internal static class PlayerTagText
    {
        private static readonly Color YouColor = new Color(0.18f, 0.58f, 0.48f, 1f);
        private static readonly Color HostColor = new Color(0.18f, 0.36f, 0.88f, 1f);
        private static readonly Color FriendColor = new Color(0.22f, 0.50f, 0.90f, 1f);
        private static readonly Color BlacklistColor = new Color(0.82f, 0.18f, 0.16f, 1f);

        private static string GetGameName(Player player)
        {
            if (player == null)
            {
                return "Unknown";
            }

            if (!string.IsNullOrWhiteSpace(player.NickName))
            {
                return player.NickName.Trim();
            }

            return "Player";
        }

        /// <summary>
        /// Example: nickname " Ann " with actor 4 gives "Ann #4"; a blank nickname gives "Player
        /// #4".
        /// </summary>
        private static string GetMenuName(Player player)
        {
            return player == null
                ? "Unknown"
                : GetGameName(player) + " #" + player.ActorNumber.ToString(CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Example: the local host with no other tags gives "Ann #4 [YOU] [HOST]".
        /// </summary>
        public static string DescribeForMenu(Player player, bool includeSessionTags = true)
        {
            return GetMenuName(player) + BuildPlainSuffix(player, includeSessionTags);
        }

        private static string BuildPlainSuffix(Player player, bool includeSessionTags = true)
        {
            IReadOnlyList<MenuTag> tags = BuildTags(player, includeSessionTags);
            if (tags.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (MenuTag tag in tags)
            {
                builder.Append(" [").Append(tag.Text).Append(']');
            }

            return builder.ToString();
        }

        public static string BuildRichSuffix(Player player, bool includeSessionTags = true)
        {
            IReadOnlyList<MenuTag> tags = BuildTags(player, includeSessionTags);
            if (tags.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (MenuTag tag in tags)
            {
                // Each tag becomes " <color=#RRGGBB>[TEXT]</color>" with the tag color in hex and
                // alpha left out.
                builder.Append(" <color=#")
                    .Append(ColorUtility.ToHtmlStringRGB(tag.Color))
                    .Append(">[")
                    .Append(tag.Text)
                    .Append("]</color>");
            }

            return builder.ToString();
        }

        private static IReadOnlyList<MenuTag> BuildTags(Player player, bool includeSessionTags = true)
        {
            var tags = new List<MenuTag>();
            if (player == null)
            {
                return tags;
            }

            // Session tags only describe the current room, and callers can leave them out, as the
            // host-change notice does.
            if (includeSessionTags && player.IsLocal)
            {
                Add(tags, "YOU", YouColor);
            }

            if (includeSessionTags && IsHost(player))
            {
                Add(tags, "HOST", HostColor);
            }

            ulong steamId = SafeGetSteamId(player);
            // The local player never gets FRIEND or BLACKLIST. A zero Steam ID skips the friend
            // lookup, but the blacklist check still runs with the other identities.
            if (!player.IsLocal && steamId != 0UL && SafeIsFriend(steamId))
            {
                Add(tags, "FRIEND", FriendColor);
            }

            if (!player.IsLocal && SafeIsBlacklisted(player, steamId))
            {
                Add(tags, "BLACKLIST", BlacklistColor);
            }

            foreach (MenuTag tag in SafeBuildModFlagTags(player))
            {
                // A null flag tag supplies no text, so Add drops it; BlacklistColor stands in for
                // a missing color.
                Add(tags, tag?.Text, tag?.Color ?? BlacklistColor);
            }

            return tags;
        }

        /// <summary>
        /// Trims the text, ignores empty text and case-insensitive duplicates, and stores the text
        /// upper-cased, so the first occurrence keeps its color. Example: "friend" arriving after
        /// "FRIEND" is dropped.
        /// </summary>
        private static void Add(ICollection<MenuTag> tags, string tag, Color color)
        {
            string cleanTag = tag?.Trim();
            if (string.IsNullOrEmpty(cleanTag))
            {
                return;
            }

            foreach (MenuTag existing in tags)
            {
                if (string.Equals(existing.Text, cleanTag, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            tags.Add(new MenuTag(cleanTag.ToUpperInvariant(), color));
        }

        private static bool IsHost(Player player)
        {
            try
            {
                return player.IsMasterClient;
            }
            catch
            {
                return false;
            }
        }

        private static ulong SafeGetSteamId(Player player)
        {
            try
            {
                return TelvaRen.Features.Player.RecentPlayersStore.TryGetSteamId(player);
            }
            catch
            {
                return 0UL;
            }
        }

        private static bool SafeIsFriend(ulong steamId)
        {
            try
            {
                return Runtime.Player.SteamPlayerActions.IsFriend(steamId);
            }
            catch
            {
                return false;
            }
        }

        private static bool SafeIsBlacklisted(Player player, ulong steamId)
        {
            try
            {
                // The actor number is passed as text, or as an empty string when it is not
                // positive.
                string actor = player.ActorNumber > 0 ? player.ActorNumber.ToString(CultureInfo.InvariantCulture) : string.Empty;
                return TelvaRen.Features.Player.PlayerBlacklistStore.ContainsIdentity(steamId, player.UserId, player.NickName, actor);
            }
            catch
            {
                return false;
            }
        }

        private static IReadOnlyList<MenuTag> SafeBuildModFlagTags(Player player)
        {
            try
            {
                return TelvaRen.Features.Player.PlayerFlagDetector.BuildTags(TelvaRen.Features.Player.PlayerFlagDetector.GetFlagText(player, true), 3);
            }
            catch
            {
                return new List<MenuTag>();
            }
        }
    }
}
