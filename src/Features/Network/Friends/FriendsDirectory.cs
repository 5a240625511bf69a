/*
 * Builds the menu rows and side panel for Steam friends. GetRows answers the friends root category
 * with one submenu row per friend, filtered by SearchText and sorted. It answers a child category
 * of the form "Network/Friends/<steamId>" with that friend's action rows. TryGetSidePanel takes a
 * Steam ID from the hovered row or the current category and looks the friend up again in a fresh
 * friends list. It then builds a panel from info rows, tags and a cached avatar. Both paths store
 * the resolved friend in the static SelectedFriend. The instance owns the avatar textures it
 * caches until Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelvaRen.Core;
using TelvaRen.Features.Player;
using UnityEngine;

namespace TelvaRen.Features.Network.Friends
{
    public class FriendsDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider, IDisposable
    {
        /// <summary>
        /// Root category. Friend detail categories append the decimal Steam ID after
        /// FriendCategoryPrefix, e.g. "Network/Friends/123".
        /// </summary>
        private const string FriendsCategory = "Network/Friends";
        private const string FriendCategoryPrefix = FriendsCategory + "/";
        /// <summary>
        /// A failed avatar load is not retried until this many unscaled seconds have passed.
        /// </summary>
        private const float AvatarRetrySeconds = 10f;
        /// <summary>
        /// Keyed by Steam ID. Every texture stored here is destroyed in Dispose.
        /// </summary>
        private readonly Dictionary<ulong, AvatarCacheEntry> _avatarCache = new Dictionary<ulong, AvatarCacheEntry>();

        public FriendsDirectory()
        {
            Name = "Friends Directory";
            Description = "Builds Steam friend rows for invites and joinable PEAK lobbies.";
        }

        /// <summary>
        /// Holds the friend most recently resolved by BuildFriendDetailRows or TryGetSidePanel. It
        /// is only replaced when a lookup succeeds.
        /// </summary>
        internal static Runtime.Player.SteamPlayerActions.SteamFriendInfo SelectedFriend { get; private set; }
        /// <summary>
        /// A null, empty or whitespace-only value means no filter. Otherwise it is trimmed before
        /// matching.
        /// </summary>
        internal static string SearchText { get; set; } = string.Empty;

        /// <summary>
        /// Entries from failed loads hold no texture and fail the Unity truthiness check, so only
        /// real textures are destroyed.
        /// </summary>
        public void Dispose()
        {
            foreach (var entry in _avatarCache.Values)
            {
                if (entry.Texture)
                    UnityEngine.Object.Destroy(entry.Texture);
            }

            _avatarCache.Clear();
        }

        /// <summary>
        /// The exact root yields the friend list. A prefixed category yields detail rows for the ID
        /// after the prefix. Anything else, including null, yields an empty array.
        /// </summary>
        public IEnumerable<object> GetRows(string category)
        {
            if (category == FriendsCategory)
                return BuildFriendRows();

            return category != null && category.StartsWith(FriendCategoryPrefix, StringComparison.Ordinal)
                ? BuildFriendDetailRows(category.Substring(FriendCategoryPrefix.Length))
                : Array.Empty<object>();
        }

        /// <summary>
        /// Returns false with a null panel when no ID can be parsed, or when the friend is no
        /// longer in the current friends list.
        /// </summary>
        public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
        {
            panel = null;
            // The hovered row's child category wins over the current category, so hovering a row
            // in the list shows that friend rather than nothing.
            var id = GetPanelFriendId(category, selectedRow);
            if (!ulong.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var steamId))
                return false;
            if (!TryFindFriend(steamId, out var friend))
                return false;

            SelectedFriend = friend;
            panel = new MenuSidePanel(
                "STEAM FRIEND",
                friend.Name,
                BuildInfoRows(friend),
                GetAvatar(friend.SteamId),
                BuildTags(friend));
            return true;
        }

        /// <summary>
        /// Cache flow: a loaded entry whose texture still exists is returned directly. A failed
        /// entry returns null until RetryAt, then loads again. For example, a failure at t=5 gives
        /// RetryAt 15; calls at t&lt;15 return null without calling the loader, and the first call
        /// at t&gt;=15 retries. A loaded entry whose texture was destroyed passes neither check and
        /// is reloaded.
        /// </summary>
        private Texture2D GetAvatar(ulong steamId)
        {
            // An ID of zero is never looked up or cached.
            if (steamId == 0)
                return null;

            var now = Time.unscaledTime;
            if (_avatarCache.TryGetValue(steamId, out var cached))
            {
                if (cached.Loaded && cached.Texture)
                    return cached.Texture;
                if (!cached.Loaded && now < cached.RetryAt)
                    return null;
            }

            var texture = PlayerDirectory.LoadSteamAvatarFromCacheOrSteam(steamId);
            // Success stores RetryAt as infinity so it never expires. Failure schedules the next
            // attempt AvatarRetrySeconds later.
            _avatarCache[steamId] = new AvatarCacheEntry
            {
                Texture = texture,
                Loaded = texture,
                RetryAt = texture ? float.PositiveInfinity : now + AvatarRetrySeconds
            };
            return texture;
        }

        /// <summary>
        /// Online friends come first. Within each group joinable friends come first, then names in
        /// case-insensitive order. Each row's child category is the prefix plus the Steam ID, which
        /// GetRows and GetPanelFriendId later parse back.
        /// </summary>
        private static IEnumerable<object> BuildFriendRows()
        {
            var rows = Runtime.Player.SteamPlayerActions.GetFriends()
                .Where(MatchesSearch)
                .OrderByDescending(friend => friend.Presence.IsOnline)
                .ThenByDescending(friend => friend.Presence.IsJoinable)
                .ThenBy(friend => friend.Name, StringComparer.OrdinalIgnoreCase)
                .Select(friend => new SubmenuFeature(
                    friend.Name,
                    FriendCategoryPrefix + friend.SteamId.ToString(CultureInfo.InvariantCulture),
                    "Open Steam friend actions for " + friend.Name + ".",
                    BuildTags(friend)))
                .Cast<object>()
                .ToList();
            // An empty result becomes a single info row. The message depends only on whether a
            // search is active.
            if (rows.Count == 0)
            {
                string empty = string.IsNullOrWhiteSpace(SearchText)
                    ? "Steam friends were not available from the Steamworks API."
                    : "No Steam friends matched the current search.";
                rows.Add(new InfoFeature("Friends", "None", empty));
            }
            return rows;
        }

        /// <summary>
        /// The trimmed search matches, case-insensitively, any substring of the name, the Steam ID
        /// digits or the lobby ID digits. A lobby ID of 0 renders as "0", so the search "0" matches
        /// such friends.
        /// </summary>
        private static bool MatchesSearch(Runtime.Player.SteamPlayerActions.SteamFriendInfo friend)
        {
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;
            var search = SearchText.Trim();
            return Contains(friend.Name, search)
                || Contains(friend.SteamId.ToString(CultureInfo.InvariantCulture), search)
                || Contains(friend.Presence.LobbyId.ToString(CultureInfo.InvariantCulture), search);
        }

        /// <summary>
        /// Any unparseable ID, or an ID missing from the current list, gives a single "Not found"
        /// row. Otherwise the order is: profile, invite, then join and copy lobby ID when joinable,
        /// then copy Steam ID and note.
        /// </summary>
        private static IEnumerable<object> BuildFriendDetailRows(string id)
        {
            if (!ulong.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var steamId)
                || !TryFindFriend(steamId, out var friend))
                return new object[] { new InfoFeature("Friend", "Not found", "This Steam friend is no longer available.") };

            // Updated before the rows are built, so it names the friend whose actions are listed.
            SelectedFriend = friend;
            var rows = new List<object>
            {
                new OpenFriendSteamProfile(),
                new InviteFriendToLobby()
            };
            if (friend.Presence.IsJoinable)
            {
                rows.Add(new JoinFriendGame(friend.Presence.LobbyId));
                rows.Add(new CopyFriendLobbyId(friend.Presence.LobbyId));
            }

            rows.Add(new CopyFriendSteamId());
            rows.Add(new SetFriendNote(friend.SteamId));

            return rows;
        }

        /// <summary>
        /// JOINABLE takes precedence over PEAK, so at most one of them appears. It is followed by
        /// ONLINE or OFFLINE, giving one or two tags.
        /// </summary>
        internal static List<MenuTag> BuildTags(Runtime.Player.SteamPlayerActions.SteamFriendInfo friend)
        {
            var tags = new List<MenuTag>();
            if (friend.Presence.IsJoinable)
                tags.Add(new MenuTag("JOINABLE", new Color(0.24f, 0.74f, 0.46f, 1f)));
            else if (friend.Presence.IsInPeak)
                tags.Add(new MenuTag("PEAK", new Color(0.22f, 0.62f, 0.88f, 1f)));

            tags.Add(friend.Presence.IsOnline
                ? new MenuTag("ONLINE", new Color(0.18f, 0.62f, 0.86f, 1f))
                : new MenuTag("OFFLINE", new Color(0.36f, 0.38f, 0.42f, 1f)));
            return tags;
        }

        private static List<InfoFeature> BuildInfoRows(Runtime.Player.SteamPlayerActions.SteamFriendInfo friend)
        {
            var rows = new List<InfoFeature>
            {
                new InfoFeature("Steam Status", string.IsNullOrWhiteSpace(friend.Presence.PersonaState) || friend.Presence.PersonaState == "-" ? "Unknown" : friend.Presence.PersonaState),
                new InfoFeature("Game", friend.Presence.GameText),
                new InfoFeature("Joinable", friend.Presence.IsJoinable ? "Yes" : "No")
            };

            if (friend.Presence.IsJoinable)
            {
                rows.Add(new InfoFeature("Lobby", friend.Presence.LobbyId.ToString(CultureInfo.InvariantCulture)));
                // Lobby details are fetched only for a joinable friend with a nonzero lobby ID.
                // Region, biome and level rows appear only when their values are non-blank.
                if (friend.Presence.LobbyId != 0
                    && Runtime.Player.SteamPlayerActions.TryGetLobbyInfo(friend.Presence.LobbyId, out var lobby))
                {
                    rows.Add(new InfoFeature("Players", lobby.PlayerCountText));
                    if (!string.IsNullOrWhiteSpace(lobby.Region))
                        rows.Add(new InfoFeature("Region", PlayerRegionLabels.FormatInfo(lobby.Region)));
                    if (!string.IsNullOrWhiteSpace(lobby.Biome))
                        rows.Add(new InfoFeature("Biome", lobby.Biome.Trim()));
                    if (!string.IsNullOrWhiteSpace(lobby.Level))
                        rows.Add(new InfoFeature("Level", lobby.Level.Trim()));
                }
            }
            else
            {
                rows.Add(new InfoFeature("Lobby", "-"));
            }

            rows.Add(new InfoFeature("Steam", friend.SteamId.ToString(CultureInfo.InvariantCulture)));
            string friendNote = FriendNoteStore.Get(friend.SteamId);
            // A null or empty note is shown as "-".
            rows.Add(new InfoFeature("Note", string.IsNullOrEmpty(friendNote) ? "-" : friendNote));

            return rows;
        }

        /// <summary>
        /// Scans a fresh GetFriends result on every call. The first friend with a matching ID wins.
        /// </summary>
        private static bool TryFindFriend(ulong steamId, out Runtime.Player.SteamPlayerActions.SteamFriendInfo friend)
        {
            foreach (var candidate in Runtime.Player.SteamPlayerActions.GetFriends())
            {
                if (candidate.SteamId == steamId)
                {
                    friend = candidate;
                    return true;
                }
            }

            friend = default;
            return false;
        }

        /// <summary>
        /// A blank value never matches. Callers pass only a non-blank, trimmed search.
        /// </summary>
        private static bool Contains(string value, string search)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the text after the prefix, which may still fail to parse, or null when neither
        /// the row nor the category carries the friend prefix.
        /// </summary>
        private static string GetPanelFriendId(string category, object selectedRow)
        {
            if (selectedRow is SubmenuFeature submenu
                && submenu.ChildCategory != null
                && submenu.ChildCategory.StartsWith(FriendCategoryPrefix, StringComparison.Ordinal))
                return submenu.ChildCategory.Substring(FriendCategoryPrefix.Length);
            return category != null && category.StartsWith(FriendCategoryPrefix, StringComparison.Ordinal)
                ? category.Substring(FriendCategoryPrefix.Length)
                : null;
        }

        /// <summary>
        /// Loaded records whether the load returned a texture. RetryAt is compared with
        /// Time.unscaledTime.
        /// </summary>
        private struct AvatarCacheEntry
        {
            public Texture2D Texture;
            public bool Loaded;
            public float RetryAt;
        }
    }
}
