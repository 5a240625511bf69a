/*
 * Builds the Network menu's saved recent-player pages and the side panel shown for a selected
 * player. GetRows routes on the category path: the list category lists records from
 * RecentPlayersStore, filtered by SearchText and ordered by SortMode. The prefix plus a record id
 * gives that player's action rows, and a trailing "/Copy" gives the copy rows. The builders and
 * TryGetSidePanel store the record they resolved in the static SelectedRecentPlayer, or null when
 * it is gone. Live status comes from the current Photon room and Steam presence. Avatar textures
 * are cached per record id on the instance and destroyed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.Runtime.Player;

namespace TelvaRen.Features.Player;

public class RecentPlayersDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider, IDisposable
{
    /// <summary>
    /// Exact category of the list page; GetRows compares it with ordinal equality before trying the
    /// per-player prefix.
    /// </summary>
    private const string RecentPlayersCategory = "Network/Recent Players";
    /// <summary>
    /// Per-player categories are this prefix, then the record id, then optionally "/" and a section
    /// name; only CopySectionName is recognised as a section.
    /// </summary>
    private const string RecentPlayerCategoryPrefix = "Network/Recent Players/";
    private const string CopySectionName = "Copy";
    /// <summary>
    /// Width and height in pixels of the generated fallback avatar; every drawing offset in
    /// BuildFallbackAvatar is based on it.
    /// </summary>
    private const int AvatarSize = 184;

    /// <summary>
    /// Keyed by record id. Each entry keeps the Steam id its texture was built for, so a record
    /// whose SteamId changes gets a fresh texture instead of the stale one.
    /// </summary>
    private readonly Dictionary<string, RecentAvatarCacheEntry> _avatarCache = new();

    public RecentPlayersDirectory()
    {
        Name = "Recent Players Directory";
        Description = "Builds saved recent-player rows for the Network menu.";
    }

    /// <summary>
    /// Static, so every instance and every menu page shares one sort order and one search string.
    /// </summary>
    internal static RecentPlayersSortMode SortMode { get; set; } = RecentPlayersSortMode.LastSeen;

    /// <summary>
    /// An empty or whitespace value means no filtering at all; FilterRecords then returns the
    /// store's list unchanged.
    /// </summary>
    internal static string SearchText { get; set; } = string.Empty;

    public static RecentPlayerRecord SelectedRecentPlayer { get; internal set; }

    /// <summary>
    /// Destroys every cached texture, whether generated here or returned by the Steam avatar
    /// loader, then empties the dictionary so later lookups rebuild from scratch.
    /// </summary>
    public void Dispose()
    {
        foreach (var cachedAvatar in _avatarCache.Values)
        {
            if (cachedAvatar.Texture) UnityEngine.Object.Destroy(cachedAvatar.Texture);
        }

        _avatarCache.Clear();
    }

    /// <summary>
    /// Example: "Network/Recent Players/abc/Copy" leaves remainder "abc/Copy", the slash is at
    /// index 3, id is "abc" and section is "Copy", giving the copy rows; "Network/Recent
    /// Players/abc" has no slash and gives the detail rows.
    /// </summary>
    public IEnumerable<object> GetRows(string category)
    {
        if (category == RecentPlayersCategory)
        {
            return BuildRecentPlayerRows();
        }

        // The null check comes first because StartsWith cannot be called on null; unrelated
        // categories get an empty row set rather than an error.
        if (category == null || !category.StartsWith(RecentPlayerCategoryPrefix, StringComparison.Ordinal)) return Array.Empty<object>();

        string remainder = category[RecentPlayerCategoryPrefix.Length..];
        int separatorIndex = remainder.IndexOf('/');
        if (separatorIndex < 0)
        {
            return BuildRecentPlayerDetailRows(remainder);
        }

        string id = remainder[..separatorIndex];
        string section = remainder[(separatorIndex + 1)..];
        // Any section other than the exact, case-sensitive "Copy" produces no rows.
        if (!string.Equals(section, CopySectionName, StringComparison.Ordinal))
        {
            return Array.Empty<object>();
        }

        return BuildRecentPlayerCopyRows(id);
    }

    /// <summary>
    /// Uses the selected row's target player when there is one, otherwise the player named in the
    /// category. A missing id or a record no longer in the store yields no panel, and a found
    /// record also becomes SelectedRecentPlayer.
    /// </summary>
    public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
    {
        panel = null;
        var playerId = GetPanelRecentPlayerId(category, selectedRow);
        if (string.IsNullOrEmpty(playerId)) return false;

        var record = RecentPlayersStore.Find(playerId);
        if (record == null) return false;

        SelectedRecentPlayer = record;
        panel = new MenuSidePanel(
            "RECENT PLAYER",
            record.DisplayName,
            BuildInfoRows(record),
            GetRecentAvatar(record),
            BuildTags(record));
        return true;
    }

    private static IEnumerable<object> BuildRecentPlayerRows()
    {
        var records = RecentPlayersStore.GetAll();
        var filteredRecords = SortRecords(FilterRecords(records));
        var rows = new List<object>();
        // Tests the unfiltered count, so Clear and the separator stay visible even when the search
        // hides every record.
        if (records.Count > 0)
        {
            rows.Add(new ClearRecentPlayers());
            rows.Add(new Core.SeparatorFeature());
        }

        // Each row opens prefix plus record id, which GetRows routes back to
        // BuildRecentPlayerDetailRows.
        rows.AddRange(filteredRecords.Select(record => (object)new SubmenuFeature(
                    record.DisplayName,
                    RecentPlayerCategoryPrefix + record.Id,
                    $"Open Steam and saved-session actions for {record.DisplayName}.",
                    BuildTags(record, true))));

        // The message depends on whether a search is active: with no search, the store is simply
        // empty.
        if (filteredRecords.Count == 0)
        {
            string empty = string.IsNullOrWhiteSpace(SearchText)
                ? "Recent players are saved after joining a room with them."
                : "No recent players matched the current search.";
            rows.Add(new InfoFeature("Recent Players", "None", empty));
        }

        return rows;
    }

    /// <summary>
    /// Without a search the input is returned as is, with null turned into an empty array. The
    /// search is trimmed once here rather than per record.
    /// </summary>
    private static IReadOnlyList<RecentPlayerRecord> FilterRecords(IReadOnlyList<RecentPlayerRecord> records)
    {
        if (records == null || records.Count == 0 || string.IsNullOrWhiteSpace(SearchText)) return records ?? Array.Empty<RecentPlayerRecord>();

        string search = SearchText.Trim();
        var filtered = new List<RecentPlayerRecord>();
        filtered.AddRange(records.Where(record => MatchesSearch(record, search)));
        return filtered;
    }

    /// <summary>
    /// A record matches if any listed field contains the search, ignoring case. A SteamId of 0 is
    /// treated as absent, so searching "0" does not match every record lacking a Steam id.
    /// </summary>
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

    private static bool Contains(string value, string search)
    {
        // Null, empty or whitespace-only field values never match, even against a search they
        // would contain.
        return !string.IsNullOrWhiteSpace(value) && value.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// An unknown id clears SelectedRecentPlayer and returns a single "Not found" row, so a record
    /// deleted while its page is open degrades gracefully.
    /// </summary>
    private static IEnumerable<object> BuildRecentPlayerDetailRows(string id)
    {
        var record = RecentPlayersStore.Find(id);
        if (record == null)
        {
            SelectedRecentPlayer = null;
            return new[] { new InfoFeature("Player", "Not found", "This recent player is no longer saved.") };
        }

        SelectedRecentPlayer = record;
        // Initialised because the && below skips TryGetJoinableGameLobby, and its out assignment,
        // when SteamId is 0.
        ulong lobbyId = 0;
        bool hasGame = record.SteamId != 0 && SteamPlayerActions.TryGetJoinableGameLobby(record.SteamId, out lobbyId);
        var rows = new List<object>
        {
            new OpenRecentPlayerSteamProfile()
        };
        if (hasGame)
        {
            rows.Add(new JoinRecentPlayerGame(lobbyId));
        }

        // The saved-lobby row is added only when it adds something. Saved 5 with live 5 gives just
        // Join Game; saved 5 with live 7, or no live game, also gives Join Lobby.
        if (record.SteamLobbyId != 0 && (!hasGame || record.SteamLobbyId != lobbyId))
        {
            rows.Add(new JoinRecentPlayerLobby());
        }

        rows.Add(new AddRecentPlayerOnSteam());
        rows.Add(new InviteRecentPlayerToLobby());
        rows.Add(new SubmenuFeature(
                CopySectionName,
                RecentPlayerCategoryPrefix + record.Id + "/" + CopySectionName,
                "Copy this player's name, IDs, room, lobby, or every saved field."));
        // Exactly one of the two blacklist rows appears, chosen by current membership, so the row
        // toggles after each use.
        rows.Add(PlayerBlacklistStore.Contains(record)
            ? new RemoveRecentPlayerFromBlacklist()
            : new AddRecentPlayerToBlacklist());
        rows.Add(new SetPlayerNote(record.Id, record.Note, isBlacklist: false));
        rows.Add(new RemoveRecentPlayer());
        return rows;
    }

    /// <summary>
    /// Same not-found handling as the detail rows; the copy rows take no arguments and are built
    /// only after SelectedRecentPlayer is set.
    /// </summary>
    private static IEnumerable<object> BuildRecentPlayerCopyRows(string id)
    {
        var record = RecentPlayersStore.Find(id);
        if (record == null)
        {
            SelectedRecentPlayer = null;
            return new[] { new InfoFeature("Player", "Not found", "This recent player is no longer saved.") };
        }

        SelectedRecentPlayer = record;
        return new object[]
        {
            new CopyRecentPlayerName(),
            new CopyRecentPlayerSteamId(),
            new CopyRecentPlayerPhotonId(),
            new SeparatorFeature(),
            new CopyRecentPlayerRoomName(),
            new CopyRecentPlayerLobbyId(),
            new CopyRecentPlayerJoinLink(),
            new SeparatorFeature(),
            new CopyRecentPlayerDetails()
        };
    }

    /// <summary>
    /// Fetches presence and the live player once and reuses them for all sixteen rows; the list
    /// capacity matches that count. Photon id, actor and room prefer live values over saved ones,
    /// and Live Lobby shows an id only while presence is joinable.
    /// </summary>
    internal static List<InfoFeature> BuildInfoRows(RecentPlayerRecord record)
    {
        var presence = SteamPlayerActions.GetFriendPresence(record.SteamId);
        var livePlayer = FindLivePhotonPlayer(record);

        return new List<InfoFeature>(16)
        {
            new("Current Room", BuildCurrentRoomText(livePlayer)),
            new("Steam Status", BuildSteamStatusText(presence)),
            new("Game", presence.GameText),
            new("Joinable", BuildJoinableText(record, presence)),
            new("Live Lobby", presence.IsJoinable ? presence.LobbyId.ToString(CultureInfo.InvariantCulture) : "-"),
            new("Saved Lobby", record.SteamLobbyId == 0 ? "-" : record.SteamLobbyId.ToString(CultureInfo.InvariantCulture)),
            new("Steam", FormatSteamId(record.SteamId)),
            new("Photon", FormatLivePhotonUserId(record, livePlayer)),
            new("Actor", FormatLiveActor(record, livePlayer)),
            new("Room", FormatLiveRoom(record, livePlayer)),
            new("Region", PlayerRegionLabels.FormatInfo(record.Region)),
            new("Flags", string.IsNullOrEmpty(record.ModFlags) ? "-" : record.ModFlags),
            new("First Seen", FormatUtc(record.FirstSeenUtc)),
            new("Last Seen", FormatUtc(record.LastSeenUtc)),
            new("Seen", record.TimesSeen.ToString(CultureInfo.InvariantCulture)),
            new("Note", string.IsNullOrEmpty(record.Note) ? "-" : record.Note)
        };
    }

    /// <summary>
    /// Tags are added in a fixed order: room, friend, spoof, joinable or PEAK, online or offline,
    /// mod flags, region. JOINABLE and PEAK never appear together, and OFFLINE needs a Steam id, so
    /// a record without one gets neither status tag unless it is in the room.
    /// </summary>
    internal static List<MenuTag> BuildTags(RecentPlayerRecord record, bool includeBlacklistTag = true)
    {
        var tags = new List<MenuTag>();
        var presence = SteamPlayerActions.GetFriendPresence(record.SteamId);
        var livePlayer = FindLivePhotonPlayer(record);

        if (livePlayer != null) tags.Add(new MenuTag("ROOM", new Color(0.22f, 0.7f, 0.42f, 1f)));
        if (SteamPlayerActions.IsFriend(record.SteamId)) tags.Add(new MenuTag("FRIEND", new Color(0.22f, 0.5f, 0.9f, 1f)));
        if (record.SpoofedName) tags.Add(new MenuTag("NAME SPOOF", new Color(0.9f, 0.4f, 0.14f, 1f)));
        if (presence.IsJoinable)
            tags.Add(new MenuTag("JOINABLE", new Color(0.24f, 0.74f, 0.46f, 1f)));
        else if (presence.IsInPeak)
            tags.Add(new MenuTag("PEAK", new Color(0.22f, 0.62f, 0.88f, 1f)));

        // Being in the current room counts as online even when Steam reports otherwise.
        if (presence.IsOnline || livePlayer != null)
            tags.Add(new MenuTag("ONLINE", new Color(0.18f, 0.62f, 0.86f, 1f)));
        else if (presence.HasSteamId)
            tags.Add(new MenuTag("OFFLINE", new Color(0.36f, 0.38f, 0.42f, 1f)));

        // The flag string goes to PlayerFlagDetector.BuildTags with 3; when that returns no tags,
        // a generic MOD tag stands in so modded records are always marked.
        if (record.Modded || !string.IsNullOrEmpty(record.ModFlags))
        {
            var flagTags = PlayerFlagDetector.BuildTags(record.ModFlags, 3);
            if (flagTags.Count == 0)
            {
                tags.Add(new MenuTag("MOD", new Color(0.86f, 0.22f, 0.2f, 1f)));
            }
            else
            {
                tags.AddRange(flagTags);
            }
        }

        string regionTag = PlayerRegionLabels.FormatTag(record.Region);
        if (!string.IsNullOrEmpty(regionTag))
        {
            tags.Add(new MenuTag(regionTag, new Color(0.18f, 0.58f, 0.48f, 1f)));
        }

        return tags;
    }

    /// <summary>
    /// Every mode has a tie-breaker so equal keys still list in a stable, readable order. Unknown
    /// SortMode values fall through to the LastSeen ordering. Unparseable dates become
    /// DateTime.MinValue and so sort last in the descending date orders.
    /// </summary>
    private static IReadOnlyList<RecentPlayerRecord> SortRecords(IReadOnlyList<RecentPlayerRecord> records)
    {
        if (records == null || records.Count == 0)
            return Array.Empty<RecentPlayerRecord>();

        var queryable = SortMode switch
        {
            RecentPlayersSortMode.Name => records
                .OrderBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(record => ParseUtc(record.LastSeenUtc)),
            RecentPlayersSortMode.FirstSeen => records
                .OrderByDescending(record => ParseUtc(record.FirstSeenUtc))
                .ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase),
            RecentPlayersSortMode.SeenCount => records
                .OrderByDescending(record => record.TimesSeen)
                .ThenByDescending(record => ParseUtc(record.LastSeenUtc)),
            RecentPlayersSortMode.Region => records
                .OrderBy(record => PlayerRegionLabels.FormatTag(record.Region), StringComparer.OrdinalIgnoreCase)
                .ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase),
            RecentPlayersSortMode.Online => records
                .OrderByDescending(IsOnline)
                .ThenByDescending(IsJoinable)
                .ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase),
            _ => records
                .OrderByDescending(record => ParseUtc(record.LastSeenUtc))
                .ThenBy(record => record.DisplayName, StringComparer.OrdinalIgnoreCase)
        };

        // Copying into a list runs the deferred LINQ sort once; in Online mode that sort queries
        // Steam presence per record.
        var sorted = new List<RecentPlayerRecord>();
        sorted.AddRange(queryable);
        return sorted;
    }

    /// <summary>
    /// A null record queries presence for Steam id 0, the same as a record that has no Steam id.
    /// </summary>
    private static bool IsOnline(RecentPlayerRecord record)
    {
        return SteamPlayerActions.GetFriendPresence(record?.SteamId ?? 0UL).IsOnline;
    }

    private static bool IsJoinable(RecentPlayerRecord record)
    {
        return SteamPlayerActions.GetFriendPresence(record?.SteamId ?? 0UL).IsJoinable;
    }

    /// <summary>
    /// Times without an offset are taken as UTC and the result is UTC. Anything unparseable,
    /// including null, maps to MinValue.
    /// </summary>
    private static DateTime ParseUtc(string value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : DateTime.MinValue;
    }

    /// <summary>
    /// Searches only the other players in the current Photon room. Any exception while reading the
    /// player list counts as no match, and the first matching player wins.
    /// </summary>
    private static Photon.Realtime.Player FindLivePhotonPlayer(RecentPlayerRecord record)
    {
        if (record == null || !PhotonNetwork.InRoom)
            return null;

        Photon.Realtime.Player[] players;
        try
        {
            players = PhotonNetwork.PlayerListOthers;
        }
        catch
        {
            return null;
        }

        if (players == null)
            return null;

        return players.FirstOrDefault(player => MatchesLivePlayer(record, player));
    }

    /// <summary>
    /// Checks run in order of trust: a Steam id parsed from the Photon UserId, then an exact Photon
    /// user id, then actor number, then trimmed nickname ignoring case. The last two apply only
    /// when the saved room name equals the current room, because actor numbers and names are not
    /// unique across rooms. Example: ActorText "4" saved in room R1 matches actor 4 in R1 but not
    /// in R2.
    /// </summary>
    private static bool MatchesLivePlayer(RecentPlayerRecord record, Photon.Realtime.Player player)
    {
        if (record == null || player == null || player.IsLocal)
            return false;

        bool sameRoom = IsCurrentRoomName(record.RoomName);

        if (record.SteamId != 0 &&
            !string.IsNullOrWhiteSpace(player.UserId) &&
            ulong.TryParse(player.UserId, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong userSteamId) &&
            userSteamId == record.SteamId)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(record.PhotonUserId) &&
            string.Equals(player.UserId, record.PhotonUserId, StringComparison.Ordinal))
        {
            return true;
        }

        if (sameRoom && !string.IsNullOrWhiteSpace(record.ActorText) &&
            int.TryParse(record.ActorText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int actorNumber) &&
            actorNumber == player.ActorNumber)
        {
            return true;
        }

        return sameRoom &&
               !string.IsNullOrWhiteSpace(record.DisplayName) &&
               !string.IsNullOrWhiteSpace(player.NickName) &&
               string.Equals(record.DisplayName.Trim(), player.NickName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// False when not in a room or when the saved name is blank; comparison is case-sensitive.
    /// </summary>
    private static bool IsCurrentRoomName(string roomName)
    {
        return PhotonNetwork.CurrentRoom != null &&
               !string.IsNullOrWhiteSpace(roomName) &&
               string.Equals(PhotonNetwork.CurrentRoom.Name, roomName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Non-positive actor numbers are left out, showing plain "Yes".
    /// </summary>
    private static string BuildCurrentRoomText(Photon.Realtime.Player livePlayer)
    {
        if (livePlayer == null)
            return "No";

        return livePlayer.ActorNumber > 0
            ? $"Yes #{livePlayer.ActorNumber.ToString(CultureInfo.InvariantCulture)}"
            : "Yes";
    }

    /// <summary>
    /// "-" means no Steam id. "Unknown" covers a blank or "-" persona state. Otherwise the persona
    /// state is shown only while presence says online.
    /// </summary>
    private static string BuildSteamStatusText(SteamPlayerActions.SteamFriendPresence presence)
    {
        if (!presence.HasSteamId)
            return "-";
        if (string.IsNullOrWhiteSpace(presence.PersonaState) || presence.PersonaState == "-")
            return "Unknown";
        return presence.IsOnline ? presence.PersonaState : "Offline";
    }

    /// <summary>
    /// "Saved only" means no live joinable lobby but a saved lobby id exists; "-" means no Steam id
    /// to ask about.
    /// </summary>
    private static string BuildJoinableText(
        RecentPlayerRecord record,
        SteamPlayerActions.SteamFriendPresence presence)
    {
        if (presence.IsJoinable)
            return "Yes";
        if (record != null && record.SteamLobbyId != 0)
            return "Saved only";
        return presence.HasSteamId ? "No" : "-";
    }

    /// <summary>
    /// Prefers the live player's id when it is non-blank, then the saved id, then "-".
    /// </summary>
    private static string FormatLivePhotonUserId(RecentPlayerRecord record, Photon.Realtime.Player livePlayer)
    {
        if (livePlayer != null && !string.IsNullOrWhiteSpace(livePlayer.UserId))
            return livePlayer.UserId;
        return string.IsNullOrEmpty(record.PhotonUserId) ? "-" : record.PhotonUserId;
    }

    /// <summary>
    /// Same preference as the Photon id: a positive live actor number, then saved text, then "-".
    /// </summary>
    private static string FormatLiveActor(RecentPlayerRecord record, Photon.Realtime.Player livePlayer)
    {
        if (livePlayer != null && livePlayer.ActorNumber > 0)
            return livePlayer.ActorNumber.ToString(CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(record.ActorText) ? "-" : record.ActorText;
    }

    /// <summary>
    /// The live room name is used only when the player was found in the current room.
    /// </summary>
    private static string FormatLiveRoom(RecentPlayerRecord record, Photon.Realtime.Player livePlayer)
    {
        if (livePlayer != null && PhotonNetwork.CurrentRoom != null && !string.IsNullOrEmpty(PhotonNetwork.CurrentRoom.Name))
            return PhotonNetwork.CurrentRoom.Name;
        return string.IsNullOrEmpty(record.RoomName) ? "-" : record.RoomName;
    }

    /// <summary>
    /// Without a Steam id, a platform icon is returned: the saved platform, or one detected from
    /// the live player's PlatformFamily property, with null passed when the player is absent. Those
    /// icons are neither cached nor destroyed here.
    /// </summary>
    private Texture GetRecentAvatar(RecentPlayerRecord record)
    {
        if (record == null) return null;
        if (record.SteamId == 0)
        {
            var platform = record.Platform;
            if (platform == PlayerPlatformKind.Unknown)
            {
                var livePlayer = FindLivePhotonPlayer(record);
                platform = PlayerPlatform.Detect(livePlayer?.CustomProperties?["PlatformFamily"], false);
            }

            return PlayerPlatformIcons.Get(platform);
        }

        // A hit needs a texture that still exists and the same Steam id. A key that is absent
        // leaves cached at its default, whose null Texture fails this test.
        if (_avatarCache.TryGetValue(record.Id, out var cached) && cached.Texture && cached.SteamId == record.SteamId)
        {
            return cached.Texture;
        }

        // Only a stale entry for this id has a live texture to destroy before it is replaced; the
        // default entry skips this.
        if (cached.Texture) UnityEngine.Object.Destroy(cached.Texture);
        var avatar = PlayerDirectory.LoadSteamAvatarFromCacheOrSteam(record.SteamId);
        // A failed Steam load is replaced by a generated avatar, and that fallback is cached.
        // Later calls return it without retrying Steam until the record's SteamId changes.
        if (!avatar) avatar = BuildFallbackAvatar(record);
        _avatarCache[record.Id] = new RecentAvatarCacheEntry { Texture = avatar, SteamId = record.SteamId };
        return avatar;
    }

    /// <summary>
    /// Paints a vertical gradient, a head ring and a shoulder ring in a colour derived from the
    /// record id, a band along the bottom, and a 3-pixel border. HideAndDontSave keeps the texture
    /// out of scenes and saves, so it lives until Dispose destroys it.
    /// </summary>
    private static Texture2D BuildFallbackAvatar(RecentPlayerRecord record)
    {
        string key = record != null ? record.Id : "recent";
        var texture = new Texture2D(AvatarSize, AvatarSize, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "TelvaRen_RecentFallbackPfp_" + key
        };

        var pixels = new Color32[AvatarSize * AvatarSize];
        var top = new Color32(18, 20, 25, 255);
        var bottom = new Color32(34, 37, 46, 255);
        var color = ColorFromKey(key);
        var outline = new Color32(8, 10, 14, 255);

        for (int y = 0; y < AvatarSize; y++)
        {
            // Divides by AvatarSize - 1 so t runs from 0 on row 0 to exactly 1 on row 183, making
            // the last row the pure bottom colour.
            float t = y / (float)(AvatarSize - 1);
            var row = LerpColor(top, bottom, t);
            int rowStart = y * AvatarSize;
            for (int x = 0; x < AvatarSize; x++)
            {
                pixels[rowStart + x] = row;
            }
        }

        // Centre x is 184 / 2 = 92. Each ring is a filled circle overdrawn by a smaller dark one:
        // the head spans radius 19 to 30 around y 74, the shoulders 39 to 58 around y 144. The
        // shoulders run past row 183 and are clipped.
        DrawCircle(pixels, AvatarSize, AvatarSize, AvatarSize / 2, 74, 30, color);
        DrawCircle(pixels, AvatarSize, AvatarSize, AvatarSize / 2, 74, 19, new Color32(28, 31, 38, 255));
        DrawCircle(pixels, AvatarSize, AvatarSize, AvatarSize / 2, AvatarSize - 40, 58, color);
        DrawCircle(pixels, AvatarSize, AvatarSize, AvatarSize / 2, AvatarSize - 40, 39, new Color32(28, 31, 38, 255));
        // The band covers rows 166 to 183 and is drawn after the shoulders, so it overlays their
        // lower part.
        DrawRect(pixels, AvatarSize, AvatarSize, 0, AvatarSize - 18, AvatarSize, 18, color);
        DrawBorder(pixels, AvatarSize, AvatarSize, 3, outline);

        // Rows were built with y = 0 at the top, while SetPixels32 fills the texture from its
        // bottom row, so the buffer is flipped first.
        FlipPixelsVertical(pixels, AvatarSize, AvatarSize);
        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: false);
        return texture;
    }

    /// <summary>
    /// Swaps row y with row height - 1 - y through a one-row buffer. On odd heights the middle row
    /// stays put, and heights below 2 need no work.
    /// </summary>
    private static void FlipPixelsVertical(Color32[] pixels, int width, int height)
    {
        if (pixels == null || width <= 0 || height <= 1) return;

        var temp = new Color32[width];
        for (int y = 0; y < height / 2; y++)
        {
            int rowStart = y * width;
            int mirrorStart = (height - 1 - y) * width;
            Array.Copy(pixels, rowStart, temp, 0, width);
            Array.Copy(pixels, mirrorStart, pixels, rowStart, width);
            Array.Copy(temp, 0, pixels, mirrorStart, width);
        }
    }

    /// <summary>
    /// An unchecked 31-multiplier string hash, so overflow wraps instead of throwing. Casting to
    /// uint before the modulo keeps negative hashes in 0 to 999. Example: "a" gives 17 * 31 + 97 =
    /// 624, hue 0.624.
    /// </summary>
    private static Color32 ColorFromKey(string key)
    {
        int hash = 17;
        if (!string.IsNullOrEmpty(key))
        {
            unchecked
            {
                foreach (var ch in key)
                    hash = hash * 31 + ch;
            }
        }

        var color = Color.HSVToRGB((uint)hash % 1000u / 1000f, 0.55f, 0.72f);
        // Channels are truncated rather than rounded when scaled to bytes.
        return new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), 255);
    }

    /// <summary>
    /// t is clamped to 0..1 and each channel, alpha included, is rounded separately.
    /// </summary>
    private static Color32 LerpColor(Color32 a, Color32 b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color32(
            (byte)Mathf.RoundToInt(Mathf.Lerp(a.r, b.r, t)),
            (byte)Mathf.RoundToInt(Mathf.Lerp(a.g, b.g, t)),
            (byte)Mathf.RoundToInt(Mathf.Lerp(a.b, b.b, t)),
            (byte)Mathf.RoundToInt(Mathf.Lerp(a.a, b.a, t))
        );
    }

    /// <summary>
    /// Clips the rectangle to the buffer with exclusive upper bounds. Parts outside are dropped,
    /// and a zero or negative size draws nothing.
    /// </summary>
    private static void DrawRect(
        Color32[] pixels,
        int width,
        int height,
        int x,
        int y,
        int rectWidth,
        int rectHeight,
        Color32 color)
    {
        int minX = Math.Max(0, x);
        int minY = Math.Max(0, y);
        int maxX = Math.Min(width, x + rectWidth);
        int maxY = Math.Min(height, y + rectHeight);
        for (int py = minY; py < maxY; py++)
        {
            int rowStart = py * width;
            for (int px = minX; px < maxX; px++)
            {
                pixels[rowStart + px] = color;
            }
        }
    }

    /// <summary>
    /// Draws four edge strips; the corners are painted twice with the same colour.
    /// </summary>
    private static void DrawBorder(Color32[] pixels, int width, int height, int thickness, Color32 color)
    {
        DrawRect(pixels, width, height, 0, 0, width, thickness, color);
        DrawRect(pixels, width, height, 0, height - thickness, width, thickness, color);
        DrawRect(pixels, width, height, 0, 0, thickness, height, color);
        DrawRect(pixels, width, height, width - thickness, 0, thickness, height, color);
    }

    /// <summary>
    /// The bounding box is clamped to the buffer with inclusive bounds. A pixel is filled when its
    /// squared distance from the centre is at most radius squared, avoiding square roots.
    /// </summary>
    private static void DrawCircle(
        Color32[] pixels,
        int width,
        int height,
        int centerX,
        int centerY,
        int radius,
        Color32 color)
    {
        int radiusSq = radius * radius;
        int minX = Math.Max(0, centerX - radius);
        int maxX = Math.Min(width - 1, centerX + radius);
        int minY = Math.Max(0, centerY - radius);
        int maxY = Math.Min(height - 1, centerY + radius);

        for (int py = minY; py <= maxY; py++)
        {
            int dy = py - centerY;
            int rowStart = py * width;
            for (int px = minX; px <= maxX; px++)
            {
                int dx = px - centerX;
                if (dx * dx + dy * dy <= radiusSq)
                {
                    pixels[rowStart + px] = color;
                }
            }
        }
    }

    /// <summary>
    /// A selected submenu row pointing under the prefix wins, and everything after the prefix is
    /// returned; otherwise the id comes from the current category with any section removed.
    /// </summary>
    private static string GetPanelRecentPlayerId(string category, object selectedRow)
    {
        if (selectedRow is SubmenuFeature submenu &&
            submenu.ChildCategory != null &&
            submenu.ChildCategory.StartsWith(RecentPlayerCategoryPrefix, StringComparison.Ordinal))
        {
            return submenu.ChildCategory[RecentPlayerCategoryPrefix.Length..];
        }

        if (category != null && category.StartsWith(RecentPlayerCategoryPrefix, StringComparison.Ordinal))
        {
            string remainder = category[RecentPlayerCategoryPrefix.Length..];
            return TrimSection(remainder);
        }

        return null;
    }

    /// <summary>
    /// Keeps the text before the first slash, so "abc/Copy" becomes "abc"; null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string TrimSection(string remainder)
    {
        if (string.IsNullOrEmpty(remainder)) return remainder;
        int separatorIndex = remainder.IndexOf('/');
        return separatorIndex >= 0 ? remainder[..separatorIndex] : remainder;
    }

    private static string FormatSteamId(ulong steamId)
    {
        return steamId == 0 ? "-" : steamId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses exactly as ParseUtc does, then converts to local time as "yyyy-MM-dd HH:mm";
    /// unparseable input shows "-".
    /// </summary>
    private static string FormatUtc(string value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : "-";
    }

    /// <summary>
    /// A struct, so a missing dictionary key yields a default with a null Texture and SteamId 0;
    /// GetRecentAvatar relies on that.
    /// </summary>
    private struct RecentAvatarCacheEntry
    {
        public Texture2D Texture;
        public ulong SteamId;
    }
}
