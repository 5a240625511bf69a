/*
 * Supplies the Network menu with rows and a side panel for players saved in PlayerBlacklistStore.
 * GetRows picks output from the category path: the exact blacklist category yields a searched and
 * sorted list of submenu rows, and a path under the blacklist prefix yields action rows for the
 * player whose id follows the prefix. TryGetSidePanel resolves the same id from the selected row
 * or the category, then builds a panel from the stored record with info rows, tags and a Steam
 * avatar. Both the detail rows and the panel set the static SelectedBlacklistedPlayer as a side
 * effect. Avatar textures are cached per Steam id until Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelvaRen.Core;
using TelvaRen.Runtime.Player;
using UnityEngine;

namespace TelvaRen.Features.Player;

public class PlayerBlacklistDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider, IDisposable
{
    private const string BlacklistCategory = "Network/Blacklist";
    /// <summary>
    /// Each list row stores this prefix plus the record id as its child category, and the id is
    /// recovered by stripping the prefix, e.g. "Network/Blacklist/abc" gives "abc".
    /// </summary>
    private const string BlacklistCategoryPrefix = "Network/Blacklist/";
    /// <summary>
    /// Delay after a failed avatar load before GetAvatar asks PlayerDirectory again.
    /// </summary>
    private const float AvatarRetrySeconds = 10f;
    /// <summary>
    /// Keyed by Steam id. An entry holds either a loaded texture or a failed load with the time
    /// after which a retry is allowed.
    /// </summary>
    private readonly Dictionary<ulong, AvatarCacheEntry> _avatarCache = new();
    internal static RecentPlayersSortMode SortMode { get; set; } = RecentPlayersSortMode.Name;
    /// <summary>
    /// Empty or whitespace means no filtering. Otherwise it is trimmed and matched
    /// case-insensitively against many record fields.
    /// </summary>
    internal static string SearchText { get; set; } = string.Empty;
    /// <summary>
    /// Set by TryGetSidePanel and BuildBlacklistDetailRows. It becomes null when detail rows are
    /// requested for an id that is no longer in the store.
    /// </summary>
    public static RecentPlayerRecord SelectedBlacklistedPlayer { get; internal set; }

    public PlayerBlacklistDirectory()
    {
        Name = "Player Blacklist Directory";
        Description = "Builds saved blacklist rows for the Network menu.";
    }

    public void Dispose()
    {
        // Unity textures are native objects, so the cached ones are destroyed explicitly before
        // the dictionary is emptied.
        foreach (var entry in _avatarCache.Values)
            if (entry.Texture)
                UnityEngine.Object.Destroy(entry.Texture);

        _avatarCache.Clear();
    }

    public IEnumerable<object> GetRows(string category)
    {
        if (category == BlacklistCategory)
            return BuildBlacklistRows();

        // The ordinal prefix test means a null or unrelated category falls through to an empty row
        // set.
        if (category != null && category.StartsWith(BlacklistCategoryPrefix, StringComparison.Ordinal))
            return BuildBlacklistDetailRows(category.Substring(BlacklistCategoryPrefix.Length));

        return Array.Empty<object>();
    }

    public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
    {
        panel = null;
        // An id taken from the highlighted submenu row wins over one taken from the current
        // category.
        var playerId = GetPanelBlacklistedPlayerId(category, selectedRow);
        if (string.IsNullOrEmpty(playerId)) return false;

        var record = PlayerBlacklistStore.Find(playerId);
        if (record == null) return false;

        SelectedBlacklistedPlayer = record;
        panel = new MenuSidePanel(
            "BLACKLISTED PLAYER",
            record.DisplayName,
            BuildInfoRows(record),
            GetAvatar(record.SteamId),
            BuildTags(record));
        return true;
    }

    private Texture2D GetAvatar(ulong steamId)
    {
        // Zero means the record has no Steam id, so no load is tried and nothing is cached.
        if (steamId == 0) return null;

        var now = Time.unscaledTime;
        if (_avatarCache.TryGetValue(steamId, out var cached))
        {
            // The Unity bool check also catches a texture that was destroyed elsewhere. In that
            // case the method falls through and reloads.
            if (cached.Loaded && cached.Texture) return cached.Texture;
            // After a failed load at 100 s, calls before 110 s return null without asking again.
            if (!cached.Loaded && now < cached.RetryAt) return null;
        }

        var texture = PlayerDirectory.LoadSteamAvatarFromCacheOrSteam(steamId);
        // Loaded uses Unity's implicit bool on the texture. On success RetryAt is infinite, so
        // only a failed entry can expire.
        _avatarCache[steamId] = new AvatarCacheEntry
        {
            Texture = texture,
            Loaded = texture,
            RetryAt = texture ? float.PositiveInfinity : now + AvatarRetrySeconds
        };
        return texture;
    }

    private static IEnumerable<object> BuildBlacklistRows()
    {
        // A null result from the store is treated as an empty list.
        var all = PlayerBlacklistStore.GetAll() ?? Array.Empty<RecentPlayerRecord>();
        var filtered = SortRecords(FilterRecords(all));
        var rows = new List<object>();
        // The clear action and separator depend on the unfiltered list, so they stay visible even
        // when the search hides every record.
        if (all.Count > 0)
        {
            rows.Add(new ClearPlayerBlacklist());
            rows.Add(new SeparatorFeature());
        }

        foreach (var record in filtered)
        {
            rows.Add(new SubmenuFeature(
                record.DisplayName,
                BlacklistCategoryPrefix + record.Id,
                $"Open saved blacklist details for {record.DisplayName}.",
                BuildTags(record)));
        }

        // The message tells an empty blacklist apart from a search that matched nothing.
        if (filtered.Count == 0)
        {
            var suffix = string.IsNullOrWhiteSpace(SearchText)
                ? "Blacklisted players are local/passive unless you are host/master. Host/master kicks them and denies room re-entry."
                : "No blacklisted players matched the current search.";
            rows.Add(new InfoFeature("Blacklist", "None", suffix));
        }

        return rows;
    }

    private static IReadOnlyList<RecentPlayerRecord> FilterRecords(IReadOnlyList<RecentPlayerRecord> records)
    {
        if (records == null || records.Count == 0) return Array.Empty<RecentPlayerRecord>();
        if (string.IsNullOrWhiteSpace(SearchText)) return records;

        var search = SearchText.Trim();
        return records.Where(record => MatchesSearch(record, search)).ToList();
    }

    private static bool MatchesSearch(RecentPlayerRecord record, string search)
    {
        if (record == null) return false;
        return Contains(record.DisplayName, search)
            || Contains(record.Id, search)
            || Contains(record.SteamId == 0 ? null : record.SteamId.ToString(CultureInfo.InvariantCulture), search)
            || Contains(record.PhotonUserId, search)
            || Contains(record.ActorText, search)
            || Contains(record.RoomName, search)
            || Contains(record.Region, search)
            || Contains(record.ModFlags, search)
            || Contains(record.Note, search);
    }

    private static IReadOnlyList<RecentPlayerRecord> SortRecords(IReadOnlyList<RecentPlayerRecord> records)
    {
        if (records == null || records.Count == 0) return Array.Empty<RecentPlayerRecord>();

        // Every mode breaks ties by display name, ignoring case. The default (Name) instead breaks
        // ties by the most recent last-seen time. Online puts online players first, then joinable
        // ones.
        var sorted = SortMode switch
        {
            RecentPlayersSortMode.LastSeen => records.OrderByDescending(record => ParseUtc(record.LastSeenUtc)).ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase),
            RecentPlayersSortMode.FirstSeen => records.OrderByDescending(record => ParseUtc(record.FirstSeenUtc)).ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase),
            RecentPlayersSortMode.SeenCount => records.OrderByDescending(record => record.TimesSeen).ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase),
            RecentPlayersSortMode.Region => records.OrderBy(record => PlayerRegionLabels.FormatTag(record.Region), StringComparer.OrdinalIgnoreCase).ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase),
            RecentPlayersSortMode.Online => records.OrderByDescending(IsOnline).ThenByDescending(IsJoinable).ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase),
            _ => records.OrderBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase).ThenByDescending(record => ParseUtc(record.LastSeenUtc))
        };

        return sorted.ToList();
    }

    private static bool IsOnline(RecentPlayerRecord record)
    {
        // A null record queries presence for Steam id 0.
        return SteamPlayerActions.GetFriendPresence(record?.SteamId ?? 0).IsOnline;
    }

    private static bool IsJoinable(RecentPlayerRecord record)
    {
        return SteamPlayerActions.GetFriendPresence(record?.SteamId ?? 0).IsJoinable;
    }

    private static DateTime ParseUtc(string value)
    {
        // Timestamps without a zone are read as UTC. Unparseable or missing values become
        // DateTime.MinValue, so they sort last in the descending date modes.
        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : DateTime.MinValue;
    }

    private static IEnumerable<object> BuildBlacklistDetailRows(string id)
    {
        var record = PlayerBlacklistStore.Find(id);
        // A stale id, for example one removed while its submenu was open, yields a single info
        // row.
        if (record == null)
        {
            SelectedBlacklistedPlayer = null;
            return new object[] { new InfoFeature("Player", "Not found", "This player is no longer blacklisted.") };
        }

        SelectedBlacklistedPlayer = record;
        return new object[]
        {
            new RemoveBlacklistedPlayer(),
            new OpenBlacklistedPlayerSteamProfile(),
            new CopyBlacklistedPlayerSteamId(),
            new SetPlayerNote(record.Id, record.Note, true)
        };
    }

    private static List<InfoFeature> BuildInfoRows(RecentPlayerRecord record)
    {
        var rows = RecentPlayersDirectory.BuildInfoRows(record);
        // The blacklist notice goes above the shared recent-player info rows.
        rows.Insert(0, new InfoFeature("Blacklist", "Blocked", "This player is local/passive unless you are host/master. Host/master kicks them and denies room re-entry."));
        return rows;
    }

    private static List<MenuTag> BuildTags(RecentPlayerRecord record)
    {
        var tags = new List<MenuTag>
        {
            new("BLACKLIST", new Color(0.82f, 0.18f, 0.16f))
        };
        // The red BLACKLIST tag stays first. The shared tags are requested with false as the
        // second argument.
        tags.AddRange(RecentPlayersDirectory.BuildTags(record, false));
        return tags;
    }

    private static string GetPanelBlacklistedPlayerId(string category, object selectedRow)
    {
        // Checked first so that hovering a list row shows that player's panel before any submenu
        // is opened.
        if (selectedRow is SubmenuFeature submenu
            && submenu.ChildCategory != null
            && submenu.ChildCategory.StartsWith(BlacklistCategoryPrefix, StringComparison.Ordinal))
        {
            return submenu.ChildCategory.Substring(BlacklistCategoryPrefix.Length);
        }

        if (category != null && category.StartsWith(BlacklistCategoryPrefix, StringComparison.Ordinal))
            return category.Substring(BlacklistCategoryPrefix.Length);

        return null;
    }

    private static bool Contains(string value, string search)
    {
        // Null or whitespace fields never match. The search argument is already trimmed and
        // non-blank when it comes from FilterRecords.
        return !string.IsNullOrWhiteSpace(value)
            && value.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// This is a value type, so GetAvatar replaces whole entries rather than changing them in
    /// place.
    /// </summary>
    private struct AvatarCacheEntry
    {
        public Texture2D Texture;
        public bool Loaded;
        public float RetryAt;
    }
}
