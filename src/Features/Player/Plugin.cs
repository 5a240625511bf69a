/*
 * Keeps a saved list of remote players met in online rooms. Each player is keyed by an id built
 * from the Steam id, else the Photon user id, else the name plus actor number. Every public entry
 * point first calls EnsureLoaded, which reads the JSON file once into the shared static Records
 * list. Changes then run Prune, which sorts newest first and caps the list, and Save, which
 * snapshots the list and hands it to a single thread-pool worker that writes the file.
 * RecordLivePlayer merges repeat sightings and skips the write unless something meaningful changed
 * or a minute has passed. Editing a record returned by GetAll or Find does not change the store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Net.NetworkInformation;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Globalization;
using TelvaRen.Runtime.World;
using TelvaRen.Runtime;
using TelvaRen.Core;
using TelvaRen.Runtime.Player;
using TelvaRen.Features.Player;
using TelvaRen.Features.World;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Realtime;
using Photon.Pun;
using Photon.Voice.PUN;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using Steamworks;
using Newtonsoft.Json;

namespace TelvaRen.Features.Player;

public static class RecentPlayersStore
{
    private const int FileVersion = 1;
    /// <summary>
    /// Applied both by Prune and by the Take in Save, so memory and disk each hold at most the 250
    /// most recently seen records.
    /// </summary>
    private const int MaxRecords = 250;
    private static readonly string DirectoryPath = AppDataPaths.DirectoryPath("RecentPlayers");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "recent_players.json");
    /// <summary>
    /// The live list that every method changes in place; the background writer only ever sees
    /// cloned snapshots built from it, never this list.
    /// </summary>
    private static readonly List<RecentPlayerRecord> Records = new();
    /// <summary>
    /// A repeat sighting with nothing else changed is written only when its LastSeenUtc is at least
    /// this old: last seen 45 s ago is skipped, 60 s ago is saved.
    /// </summary>
    private static readonly TimeSpan SaveRefreshInterval = TimeSpan.FromSeconds(60);
    private static readonly object SaveLock = new();
    private const string RecentPlayersFolderName = "RecentPlayers";
    /// <summary>
    /// Holds the newest snapshot not yet written; together with _saveWorkerRunning it is only read
    /// or changed under SaveLock.
    /// </summary>
    private static RecentPlayersFile _pendingSave;
    private static bool _saveWorkerRunning;
    /// <summary>
    /// Also gates Save, so nothing is written while a load has failed.
    /// </summary>
    private static bool _loaded;

    /// <summary>
    /// Newest first by parsed LastSeenUtc, with ties broken by DisplayName; unparseable timestamps
    /// become DateTime.MinValue and sort last.
    /// </summary>
    public static IReadOnlyList<RecentPlayerRecord> GetAll()
    {
        EnsureLoaded();
        var result = new List<RecentPlayerRecord>();
        result.AddRange(Records
            .OrderByDescending(record => ParseUtc(record.LastSeenUtc))
            .ThenBy(record => record.DisplayName)
            .Select(record => record.Clone()));
        return new ReadOnlyCollection<RecentPlayerRecord>(result);
    }

    /// <summary>
    /// Exact ordinal id match; a null or empty id returns null without searching.
    /// </summary>
    public static RecentPlayerRecord Find(string id)
    {
        EnsureLoaded();
        if (String.IsNullOrEmpty(id))
            return null;

        foreach (var record in Records)
        {
            if (String.Equals(record.Id, id, StringComparison.Ordinal))
                return record.Clone();
        }

        return null;
    }

    /// <summary>
    /// Null and local players are ignored; the actor number becomes empty text when not positive,
    /// and the spoofed-name check is turned on for this path.
    /// </summary>
    public static void Record(Photon.Realtime.Player player)
    {
        if (player == null || player.IsLocal)
            return;

        string flagText = PlayerFlagDetector.GetFlagText(player, includeDetectedModder: false);

        RecordLivePlayer(
            PlayerPlatform.Detect(player.CustomProperties?["PlatformFamily"], TryGetSteamId(player) != 0UL),
            GetPlayerName(player),
            player.ActorNumber > 0 ? player.ActorNumber.ToString(CultureInfo.InvariantCulture) : string.Empty,
            TryGetSteamId(player),
            player.UserId,
            PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : string.Empty,
            string.IsNullOrEmpty(PhotonNetwork.CloudRegion) ? string.Empty : PhotonNetwork.CloudRegion,
            isLocal: false,
            modFlags: flagText,
            checkSpoofedName: true);
    }

    /// <summary>
    /// Builds a standalone record without touching the store: no load, no add and no save.
    /// TimesSeen starts at 1, and first and last seen are both now in round-trip "o" format.
    /// </summary>
    internal static RecentPlayerRecord BuildRecord(
        string displayName,
        string actorText,
        ulong steamId,
        string photonUserId,
        string roomName,
        string region,
        string modFlags = null,
        PlayerPlatformKind platform = PlayerPlatformKind.Unknown)
    {
        string recordId = BuildRecordId(steamId, photonUserId, displayName, actorText);
        if (String.IsNullOrEmpty(recordId))
            return null;

        string normalizedModFlags = NormalizeModFlags(modFlags);
        string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // SteamLobbyId takes whatever value TryGetCurrentLobbyId leaves in its out parameter.
        SteamPlayerActions.TryGetCurrentLobbyId(out ulong sharedLobbyId);
        return new RecentPlayerRecord
        {
            Id = recordId,
            DisplayName = String.IsNullOrWhiteSpace(displayName) ? "Unknown Player" : displayName.Trim(),
            ActorText = actorText ?? string.Empty,
            SteamId = steamId,
            Platform = platform,
            PhotonUserId = photonUserId ?? string.Empty,
            RoomName = roomName ?? string.Empty,
            Region = region ?? string.Empty,
            SteamLobbyId = sharedLobbyId,
            FirstSeenUtc = now,
            LastSeenUtc = now,
            TimesSeen = 1,
            ModFlags = normalizedModFlags,
            Modded = normalizedModFlags.Length > 0
        };
    }

    /// <summary>
    /// Returns null for null or local players, otherwise gathers the same fields as Record.
    /// </summary>
    internal static RecentPlayerRecord BuildRecord(Photon.Realtime.Player player)
    {
        if (player == null || player.IsLocal)
            return null;

        return BuildRecord(
            GetPlayerName(player),
            player.ActorNumber > 0 ? player.ActorNumber.ToString(CultureInfo.InvariantCulture) : string.Empty,
            TryGetSteamId(player),
            player.UserId,
            PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : string.Empty,
            string.IsNullOrEmpty(PhotonNetwork.CloudRegion) ? string.Empty : PhotonNetwork.CloudRegion,
            PlayerFlagDetector.GetFlagText(player, includeDetectedModder: false),
            PlayerPlatform.Detect(player.CustomProperties?["PlatformFamily"], TryGetSteamId(player) != 0UL));
    }

    internal static string BuildRecordId(ulong steamId, string photonUserId, string displayName, string actorText)
    {
        return BuildId(steamId, photonUserId, displayName, actorText);
    }

    /// <summary>
    /// Passes Unknown as the platform, which leaves any stored platform unchanged.
    /// </summary>
    public static void RecordLivePlayer(
        string displayName,
        string actorText,
        ulong steamId,
        string photonUserId,
        string roomName,
        string region,
        bool isLocal,
        string modFlags = null,
        bool checkSpoofedName = false,
        bool forceSave = false)
    {
        RecordLivePlayer(PlayerPlatformKind.Unknown, displayName, actorText, steamId, photonUserId,
            roomName, region, isLocal, modFlags, checkSpoofedName, forceSave);
    }

    /// <summary>
    /// Main merge path. A new record starts with TimesSeen 0 so the shared increment below gives 1.
    /// An existing record returns early, without touching LastSeenUtc or TimesSeen, unless
    /// something changed or the refresh interval has passed. Because of that, TimesSeen counts
    /// saved sightings rather than calls.
    /// </summary>
    internal static void RecordLivePlayer(
        PlayerPlatformKind platform,
        string displayName,
        string actorText,
        ulong steamId,
        string photonUserId,
        string roomName,
        string region,
        bool isLocal,
        string modFlags = null,
        bool checkSpoofedName = false,
        bool forceSave = false)
    {
        if (isLocal)
            return;

        EnsureLoaded();

        string id = BuildId(steamId, photonUserId, displayName, actorText);
        if (String.IsNullOrEmpty(id))
            return;

        DateTime now = DateTime.UtcNow;
        string nowText = now.ToString("o", CultureInfo.InvariantCulture);
        RecentPlayerRecord record = FindMutable(id);
        SteamPlayerActions.TryGetCurrentLobbyId(out ulong sharedLobbyId);
        string incomingModFlags = NormalizeModFlags(modFlags);
        // Only computed when asked, because it needs a Steam persona lookup.
        bool spoofedName = checkSpoofedName && IsLiveNameSpoofed(displayName, steamId);
        if (record == null)
        {
            record = new RecentPlayerRecord
            {
                Id = id,
                FirstSeenUtc = nowText,
                TimesSeen = 0
            };
            Records.Add(record);
        }
        else
        {
            // A zero current lobby id never counts as a change.
            bool lobbyChanged = sharedLobbyId != 0UL && record.SteamLobbyId != sharedLobbyId;
            string mergedModFlags = MergeModFlags(record.ModFlags, incomingModFlags);
            // Old flags are normalized before comparing, so stored "Cherry, Atlas" merged with
            // incoming "atlas" gives "Atlas, Cherry" on both sides and counts as no change.
            bool modFlagsChanged = !String.Equals(NormalizeModFlags(record.ModFlags), mergedModFlags, StringComparison.Ordinal);
            bool spoofedChanged = checkSpoofedName && record.SpoofedName != spoofedName;
            bool platformChanged = platform != PlayerPlatformKind.Unknown && record.Platform != platform;
            // An unparseable LastSeenUtc parses as DateTime.MinValue, so the save is always due.
            bool saveIsDue = now - ParseUtc(record.LastSeenUtc) >= SaveRefreshInterval;
            if (!forceSave && !lobbyChanged && !modFlagsChanged && !spoofedChanged && !platformChanged && !saveIsDue)
                return;
        }

        // Identity fields are overwritten with the latest sighting; the Note is left alone so it
        // survives later sightings.
        record.DisplayName = String.IsNullOrWhiteSpace(displayName) ? "Unknown Player" : displayName.Trim();
        record.ActorText = actorText ?? string.Empty;
        record.SteamId = steamId;
        record.PhotonUserId = photonUserId ?? string.Empty;
        record.RoomName = roomName ?? string.Empty;
        record.Region = region ?? string.Empty;
        record.LastSeenUtc = nowText;
        // Math.Max keeps a negative count read from the file from producing zero or less.
        record.TimesSeen = Math.Max(0, record.TimesSeen) + 1;
        if (platform != PlayerPlatformKind.Unknown)
            record.Platform = platform;
        if (sharedLobbyId != 0UL)
            record.SteamLobbyId = sharedLobbyId;
        // Flags only accumulate here: a flag once recorded is never removed by a later sighting
        // that lacks it.
        record.ModFlags = MergeModFlags(record.ModFlags, incomingModFlags);
        record.Modded = record.ModFlags.Length > 0;
        if (checkSpoofedName)
            record.SpoofedName = spoofedName;

        // Prune runs before Save; the record just touched is the newest, so it survives the cap.
        Prune();
        Save();
    }

    /// <summary>
    /// Unknown ids are ignored, and a null note is stored as empty text.
    /// </summary>
    public static void SetNote(string id, string note)
    {
        EnsureLoaded();
        RecentPlayerRecord record = FindMutable(id);
        if (record == null)
            return;

        record.Note = note ?? string.Empty;
        Save();
    }

    /// <summary>
    /// Removes every record with the id and writes only when at least one matched.
    /// </summary>
    public static bool Remove(string id)
    {
        EnsureLoaded();
        if (Records.RemoveAll(record => String.Equals(record.Id, id, StringComparison.Ordinal)) <= 0)
            return false;

        Save();
        return true;
    }

    /// <summary>
    /// An already empty list causes no write.
    /// </summary>
    public static void Clear()
    {
        EnsureLoaded();
        if (Records.Count == 0)
            return;

        Records.Clear();
        Save();
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
            return;

        // This is set before the read, so a missing file is not retried this session. A failed read
        // clears it again, so the load is retried and nothing is saved over the file meanwhile.
        _loaded = true;
        try
        {
            // Migration runs before the existence check, so a file at the older location is picked
            // up on first load.
            AppDataPaths.MigrateFileToDirectory("recent_players.json", RecentPlayersFolderName);
            if (!File.Exists(FilePath))
                return;

            string json = File.ReadAllText(FilePath);
            var file = JsonConvert.DeserializeObject<RecentPlayersFile>(json);
            if (file?.players == null)
                return;

            // Records is replaced only after the file parsed and has a player list, so a missing
            // or empty file leaves memory untouched.
            Records.Clear();
            bool needsSave = false;
            foreach (RecentPlayerRecord record in file.players)
            {
                if (record == null)
                    continue;

                // An entry without an id gets one rebuilt from its stored fields with the same
                // precedence as live sightings.
                record.Id = String.IsNullOrEmpty(record.Id)
                    ? BuildId(record.SteamId, record.PhotonUserId, record.DisplayName, record.ActorText)
                    : record.Id;
                if (String.IsNullOrEmpty(record.Id))
                    continue;

                if (String.IsNullOrWhiteSpace(record.DisplayName))
                    record.DisplayName = "Unknown Player";
                // FirstSeenUtc copies LastSeenUtc before the latter is defaulted, so an entry
                // missing both keeps no FirstSeenUtc.
                if (String.IsNullOrEmpty(record.FirstSeenUtc))
                    record.FirstSeenUtc = record.LastSeenUtc;
                if (String.IsNullOrEmpty(record.LastSeenUtc))
                    record.LastSeenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                string normalizedFlags = NormalizeModFlags(record.ModFlags);
                // A rewrite is queued only when flag text changed during normalization; other
                // repairs and the prune stay in memory until the next save.
                if (!String.Equals(record.ModFlags ?? string.Empty, normalizedFlags, StringComparison.Ordinal))
                    needsSave = true;
                record.ModFlags = normalizedFlags;
                record.Modded = normalizedFlags.Length > 0;

                Records.Add(record);
            }

            Prune();

            if (needsSave)
                Save();
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError("Failed to load recent players: " + e);
            _loaded = false;
        }
    }

    /// <summary>
    /// The snapshot of up to 250 newest clones is built on the calling thread, so the worker never
    /// reads Records. If a worker is already running, the new snapshot replaces the pending one:
    /// three saves during one write lead to a single further write of the third.
    /// </summary>
    private static void Save()
    {
        if (!_loaded)
            return;

        var file = new RecentPlayersFile
        {
            version = FileVersion,
            players = Records
                .OrderByDescending(record => ParseUtc(record.LastSeenUtc))
                .Take(MaxRecords)
                .Select(record => record.Clone())
                .ToList()
        };

        lock (SaveLock)
        {
            _pendingSave = file;
            if (_saveWorkerRunning)
                return;
            _saveWorkerRunning = true;
        }

        System.Threading.ThreadPool.QueueUserWorkItem(_ => DrainSaveQueue());
    }

    /// <summary>
    /// Clearing _saveWorkerRunning in the same lock as the null check means a concurrent Save
    /// either sees the worker still running and its snapshot is picked up here, or starts a fresh
    /// worker.
    /// </summary>
    private static void DrainSaveQueue()
    {
        while (true)
        {
            RecentPlayersFile snapshot;
            lock (SaveLock)
            {
                snapshot = _pendingSave;
                _pendingSave = null;
                if (snapshot == null)
                {
                    _saveWorkerRunning = false;
                    return;
                }
            }

            WriteSnapshot(snapshot);
        }
    }

    /// <summary>
    /// Rewrites the whole file as indented JSON; failures are logged and swallowed, so the drain
    /// loop goes on with the next snapshot.
    /// </summary>
    private static void WriteSnapshot(RecentPlayersFile file)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(file, Formatting.Indented));
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError("Failed to save recent players: " + e);
        }
    }

    /// <summary>
    /// Returns the stored instance rather than a clone, so callers that change it must call Save
    /// themselves.
    /// </summary>
    private static RecentPlayerRecord FindMutable(string id)
    {
        foreach (RecentPlayerRecord record in Records)
        {
            if (String.Equals(record.Id, id, StringComparison.Ordinal))
                return record;
        }

        return null;
    }

    private static void Prune()
    {
        // Newest first; records with unparseable timestamps sort to the end and are the first
        // dropped by the cap.
        Records.Sort((a, b) => ParseUtc(b.LastSeenUtc).CompareTo(ParseUtc(a.LastSeenUtc)));
        if (Records.Count > MaxRecords)
            Records.RemoveRange(MaxRecords, Records.Count - MaxRecords);
    }

    private static DateTime ParseUtc(string value)
    {
        // AssumeUniversal treats zone-less text as UTC and AdjustToUniversal converts offsets; any
        // failure yields DateTime.MinValue.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed)
            ? parsed
            : DateTime.MinValue;
    }

    /// <summary>
    /// A null player gives "Unknown Player", while a blank nickname gives "Player".
    /// </summary>
    internal static string GetPlayerName(Photon.Realtime.Player player)
    {
        if (player == null)
            return "Unknown Player";

        return !String.IsNullOrWhiteSpace(player.NickName) ? player.NickName.Trim() : "Player";
    }

    /// <summary>
    /// With no Steam id and a blank Photon id, name "Ann Lee" and actor "3" give "name-Ann_Lee_3".
    /// A name-based id changes with the actor number, so the same player in another room gets a
    /// separate record.
    /// </summary>
    private static string BuildId(ulong steamId, string photonUserId, string displayName, string actorText)
    {
        if (steamId != 0UL)
            return "steam-" + steamId.ToString(CultureInfo.InvariantCulture);
        if (!String.IsNullOrWhiteSpace(photonUserId))
            return "photon-" + SanitizeKey(photonUserId);

        string fallback = (displayName ?? "player") + "-" + (actorText ?? string.Empty);
        return "name-" + SanitizeKey(fallback);
    }

    /// <summary>
    /// Every non-letter-or-digit becomes an underscore and edge underscores are trimmed, so "__x!"
    /// becomes "x"; whitespace-only input gives empty text.
    /// </summary>
    private static string SanitizeKey(string value)
    {
        if (String.IsNullOrWhiteSpace(value))
            return string.Empty;

        var builder = new StringBuilder(value.Length);
        foreach (char c in value)
            builder.Append(char.IsLetterOrDigit(c) ? c : '_');

        return builder.ToString().Trim('_');
    }

    internal static ulong TryGetSteamId(Photon.Realtime.Player player)
    {
        // Values are only trusted from players whose PlatformFamily allows a Steam identity.
        if (player == null || !PlayerPlatform.AllowsSteamIdentity(player.CustomProperties?["PlatformFamily"]))
            return 0UL;

        // The UserID custom property wins when it parses to a non-zero value; the Photon UserId is
        // tried next, then the Steam-named property keys.
        if (ulong.TryParse(player.CustomProperties?["UserID"]?.ToString(), out ulong parsedCustomSteam) && parsedCustomSteam != 0UL)
            return parsedCustomSteam;

        if (!String.IsNullOrWhiteSpace(player.UserId) && ulong.TryParse(player.UserId, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong steamId))
            return steamId;

        object properties = null;
        try
        {
            properties = player.CustomProperties;
        }
        catch
        {
        }

        if (!TryGetSteamIdFromDictionaryLikeObject(properties, out steamId))
            return 0UL;

        return steamId;
    }

    /// <summary>
    /// Only IDictionary sources are read. Keys are tried in order and the first value that parses
    /// wins; an exception from one key is ignored and the next key is tried.
    /// </summary>
    private static bool TryGetSteamIdFromDictionaryLikeObject(object source, out ulong steamId)
    {
        steamId = 0UL;
        if (source == null)
            return false;

        string[] keys = { "steamid", "steamId", "SteamId", "SteamID" };
        if (source is not IDictionary dictionary)
            return false;

        foreach (string key in keys)
        {
            object value = null;
            try
            {
                if (dictionary.Contains(key))
                    value = dictionary[key];
            }
            catch
            {
            }

            if (value != null && ulong.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out steamId))
                return true;
        }

        return false;
    }

    /// <summary>
    /// If reading CustomProperties throws, null is passed to the flag checks.
    /// </summary>
    private static void GetModDetections(Photon.Realtime.Player player, out bool atlasUser, out bool cherryUser)
    {
        atlasUser = false;
        cherryUser = false;
        if (player == null)
            return;

        object properties = null;
        try
        {
            properties = player.CustomProperties;
        }
        catch
        {
        }

        atlasUser = PlayerFlagDetector.HasKnownFlag(properties, "Atlas");
        cherryUser = PlayerFlagDetector.HasKnownFlag(properties, "Cherry");
    }

    /// <summary>
    /// Gives "Atlas, Cherry", "Atlas", "Cherry" or empty text.
    /// </summary>
    internal static string BuildModFlags(bool atlasUser, bool cherryUser)
    {
        var flags = new List<string>();
        if (atlasUser)
            flags.Add("Atlas");
        if (cherryUser)
            flags.Add("Cherry");

        return flags.Count > 0 ? string.Join(", ", flags.ToArray()) : string.Empty;
    }

    /// <summary>
    /// Case-insensitive union sorted without regard to case; the first spelling seen is kept.
    /// Existing "Cherry" with incoming "atlas, CHERRY" gives "atlas, Cherry".
    /// </summary>
    private static string MergeModFlags(string existing, string incoming)
    {
        var flags = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        AddModFlags(flags, existing);
        AddModFlags(flags, incoming);
        return flags.Count > 0 ? string.Join(", ", flags.ToArray()) : string.Empty;
    }

    /// <summary>
    /// Merging with nothing cleans one string: "Cherry,Atlas , " becomes "Atlas, Cherry".
    /// </summary>
    private static string NormalizeModFlags(string value)
    {
        return MergeModFlags(null, value);
    }

    private static void AddModFlags(SortedSet<string> flags, string value)
    {
        if (flags == null || String.IsNullOrWhiteSpace(value))
            return;

        foreach (string part in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string flag = part.Trim();
            if (flag.Length > 0)
                flags.Add(flag);
        }
    }

    /// <summary>
    /// When anything is missing or unknown, the name counts as not spoofed: no Steam id, a blank
    /// name, or a blank persona lookup.
    /// </summary>
    private static bool IsLiveNameSpoofed(string photonName, ulong steamId)
    {
        if (steamId == 0UL || String.IsNullOrWhiteSpace(photonName))
            return false;

        string actualName = SteamPlayerActions.GetPersonaName(steamId);
        if (String.IsNullOrWhiteSpace(actualName))
            return false;

        return !String.Equals(
            NormalizeComparableName(photonName),
            NormalizeComparableName(actualName),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips tags and collapses whitespace runs, so "&lt;b&gt;Ann&lt;/b&gt;   Lee\n" becomes "Ann
    /// Lee".
    /// </summary>
    internal static string NormalizeComparableName(string value)
    {
        if (String.IsNullOrWhiteSpace(value))
            return string.Empty;

        string withoutRichText = StripRichText(value).Trim();
        return String.Join(" ", withoutRichText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Drops everything from a '&lt;' up to the next '&gt;', and drops the brackets themselves.
    /// "a&lt;b" gives "a", while "a&gt;b" gives "ab".
    /// </summary>
    private static string StripRichText(string value)
    {
        if (String.IsNullOrEmpty(value))
            return string.Empty;

        var builder = new List<char>(value.Length);
        bool inTag = false;
        foreach (char c in value)
        {
            switch (c)
            {
                case '<':
                    inTag = true;
                    break;
                case '>':
                    inTag = false;
                    break;
                default:
                    if (!inTag)
                        builder.Add(c);
                    break;
            }
        }

        return new string(builder.ToArray());
    }
}

/// <summary>
/// Serialized by Newtonsoft; Platform is internal and needs JsonProperty to be included. Timestamps
/// are kept as round-trip "o" text.
/// </summary>
public sealed class RecentPlayerRecord
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public ulong SteamId { get; set; }
    public string PhotonUserId { get; set; }
    [JsonProperty]
    internal PlayerPlatformKind Platform { get; set; }
    public string ActorText { get; set; }
    public string RoomName { get; set; }
    public ulong SteamLobbyId { get; set; }
    public string Region { get; set; }
    public bool Modded { get; set; }
    public string ModFlags { get; set; }
    public bool SpoofedName { get; set; }
    public string FirstSeenUtc { get; set; }
    public string LastSeenUtc { get; set; }
    public int TimesSeen { get; set; }
    public string Note { get; set; }

    public RecentPlayerRecord Clone()
    {
        // A shallow copy, but the members shown here are strings or numbers, so changing the
        // copy's properties does not touch the stored record.
        return (RecentPlayerRecord)MemberwiseClone();
    }
}
