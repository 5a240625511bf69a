/*
 * Keeps a persistent player blacklist as a JSON file and uses it to find and kick matching players
 * from the current Photon room. Records live in one in-memory list that is loaded lazily by
 * EnsureLoaded, changed by Add, SetNote, Remove and Clear, cut to 500 entries by Prune, and
 * rewritten in full by Save after each change. Lookups turn a player's Steam id, Photon user id,
 * name and actor number into a record id and compare it with the stored records. Kicks happen only
 * when the local client is both host and Photon master. A per-player cooldown keeps repeated
 * checks from sending repeated kicks or notifications.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TelvaRen.Core;
using TelvaRen.Runtime.Network;
using TelvaRen.UI;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using PhotonPlayer = Photon.Realtime.Player;

namespace TelvaRen.Features.Player
{
    /// <summary>
    /// Every public read returns clones, so callers cannot change the stored list without going
    /// through the methods that save it.
    /// </summary>
    public static class PlayerBlacklistStore
    {
        private const int FileVersion = 1;
        /// <summary>
        /// Limit applied both by Prune in memory and by Take when writing, so the file never holds
        /// more than this many entries.
        /// </summary>
        private const int MaxRecords = 500;
        private const string BlacklistFolderName = "Blacklist";

        /// <summary>
        /// Maps each remote player object to the realtime second before which TryBlock will not act
        /// on them again. Entries are added per player and are removed only by
        /// ResetEnforcementState.
        /// </summary>
        private static readonly Dictionary<PhotonPlayer, float> EnforcementCooldowns =
            new Dictionary<PhotonPlayer, float>();

        private static readonly string DirectoryPath =
            AppDataPaths.DirectoryPath(BlacklistFolderName);

        private static readonly string FilePath =
            Path.Combine(DirectoryPath, "blacklisted_players.json");

        /// <summary>
        /// The single in-memory copy of the blacklist. After Prune it is sorted by display name.
        /// </summary>
        private static readonly List<RecentPlayerRecord> Records = new List<RecentPlayerRecord>();

        /// <summary>
        /// True once a load has been tried and did not throw. Save checks it so a failed read never
        /// leads to an empty list being written over the file.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Forgets every cooldown, so the next TryBlock call for any player acts at once.
        /// </summary>
        internal static void ResetEnforcementState()
        {
            EnforcementCooldowns.Clear();
        }

        /// <summary>
        /// Sorts by display name, then by id to break ties, and returns clones.
        /// </summary>
        public static IReadOnlyList<RecentPlayerRecord> GetAll()
        {
            EnsureLoaded();
            return Records.OrderBy(GetSortName)
                .ThenBy(GetSortId)
                .Select(CloneRecord)
                .ToList();
        }

        /// <summary>
        /// Matches the stored id exactly, with ordinal comparison. A null or empty id returns null
        /// without searching.
        /// </summary>
        public static RecentPlayerRecord Find(string id)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            return Records.Where(delegate(RecentPlayerRecord t)
                {
                    return HasId(t, id);
                })
                .Select(CloneRecord)
                .FirstOrDefault();
        }

        /// <summary>
        /// Uses the record's identity fields instead of its stored Id, so a record that was built
        /// differently can still match by Steam id, Photon user id or name.
        /// </summary>
        public static bool Contains(RecentPlayerRecord record)
        {
            return record != null && ContainsIdentity(
                record.SteamId,
                record.PhotonUserId,
                record.DisplayName,
                record.ActorText);
        }

        public static bool ContainsIdentity(
            ulong steamId,
            string photonUserId,
            string displayName,
            string actorText)
        {
            EnsureLoaded();
            RecentPlayerRecord ignored;
            return TryFindIdentityMatch(steamId, photonUserId, displayName, actorText, out ignored);
        }

        /// <summary>
        /// Steam lobby members have no Photon user id or actor number, so both are passed as empty.
        /// Matching then rests on the Steam id or, for name-only records, on the display name.
        /// </summary>
        internal static bool TryFindSteamLobbyMatch(ulong steamId,
            string displayName,
            out RecentPlayerRecord record)
        {
            return TryFindIdentityMatch(steamId, string.Empty, displayName, string.Empty, out record);
        }

        /// <summary>
        /// Returns true whether the record was merged into an existing entry or appended, and even
        /// if pruning then drops it. Returns false only when no id can be formed.
        /// </summary>
        public static bool Add(RecentPlayerRecord source)
        {
            RecentPlayerRecord record = NormalizeRecord(source);
            if (record == null)
            {
                return false;
            }

            EnsureLoaded();
            // Merging by exact id stops the same player from gaining a second entry. The merge
            // changes the stored object in place.
            int index = FindIndex(record.Id);
            if (index >= 0)
            {
                Records[index] = MergeRecords(Records[index], record);
            }
            else
            {
                Records.Add(record);
            }

            Prune();
            Save();
            return true;
        }

        /// <summary>
        /// The record is normalized here so its id is fixed before Add normalizes it again, and the
        /// same id is then used to find the player in the room.
        /// </summary>
        public static bool AddWithHostEnforcement(RecentPlayerRecord source)
        {
            RecentPlayerRecord record = NormalizeRecord(source);
            if (record == null)
            {
                return false;
            }

            bool added = Add(record);
            if (added)
            {
                // Kicks only if the local client is host and the player is in the room. The return
                // value reports only whether the record was stored, not whether a kick happened.
                ApplyHostBlacklistForRecord(record, "manual-add");
            }

            return added;
        }

        /// <summary>
        /// An unknown id does nothing, and nothing is saved. A null note is stored as an empty
        /// string.
        /// </summary>
        public static void SetNote(string id, string note)
        {
            EnsureLoaded();
            int index = FindIndex(id);
            if (index < 0)
            {
                return;
            }

            // Changes the stored object directly. Notes are not touched by MergeRecords, so a
            // later Add keeps this note.
            Records[index].Note = note ?? string.Empty;
            Save();
        }

        public static bool Remove(string id)
        {
            EnsureLoaded();
            // Removes every entry with that exact id. The file is saved only when at least one
            // entry was removed.
            int removed = Records.RemoveAll(delegate(RecentPlayerRecord record)
            {
                return HasId(record, id);
            });

            if (removed <= 0)
            {
                return false;
            }

            Save();
            return true;
        }

        /// <summary>
        /// Finds the record through the same identity rules as ContainsIdentity, then removes it by
        /// its stored Id.
        /// </summary>
        public static bool RemoveIdentity(ulong steamId,
            string photonUserId,
            string displayName,
            string actorText)
        {
            EnsureLoaded();
            RecentPlayerRecord record;
            return TryFindIdentityMatch(steamId, photonUserId, displayName, actorText, out record)
                   && Remove(record.Id);
        }

        /// <summary>
        /// An empty list is not saved again.
        /// </summary>
        public static void Clear()
        {
            EnsureLoaded();
            if (Records.Count > 0)
            {
                Records.Clear();
                Save();
            }
        }

        /// <summary>
        /// Returns true for any blacklisted player, even when no kick is tried because of the
        /// cooldown or a missing host role. False means only that the player is not on the
        /// blacklist.
        /// </summary>
        public static bool TryBlock(PhotonPlayer player)
        {
            RecentPlayerRecord record;
            if (!TryFindMatch(player, out record))
            {
                return false;
            }

            string playerName = BuildPlayerName(player);
            float now = UnityEngine.Time.realtimeSinceStartup;
            float nextAttempt;
            // Example: a match at realtime 10.0 sets the next attempt to 13.0. A call at 11.5
            // returns true without logging or notifying, and a call at 13.0 acts again.
            if (EnforcementCooldowns.TryGetValue(player, out nextAttempt) && now < nextAttempt)
            {
                return true;
            }

            // The cooldown is set before checking authority, so non-host clients also get at most
            // one warning per player every three seconds.
            EnforcementCooldowns[player] = now + 3f;

            if (!HostAuthority.IsLocalMaster())
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[Blacklist] Passive local blacklist match for " + playerName + "; host/master authority is required to kick or block rejoin.");
                }

                NotificationSystem.Push("Blacklist Match",
                    record.DisplayName + " is blacklisted locally. Host authority required to kick.",
                    NotificationKind.Warning);
                return true;
            }

            if (TryGameHostKick(player, "host-blacklist"))
            {
                NotificationSystem.Push("Blacklisted Player Kicked",
                    record.DisplayName,
                    NotificationKind.Warning);
            }
            else
            {
                NotificationSystem.Push("Blacklist Match",
                    playerName + " is blacklisted, but host kick did not complete.",
                    NotificationKind.Warning);
            }

            return true;
        }

        /// <summary>
        /// Counts the other players who match the blacklist, not the kicks that succeeded. If
        /// reading the player list throws, or the room is empty, the result is 0.
        /// </summary>
        public static int EnforceCurrentRoomBlacklist()
        {
            if (!PhotonNetwork.InRoom)
            {
                return 0;
            }

            PhotonPlayer[] players;
            try
            {
                players = PhotonNetwork.PlayerListOthers;
            }
            catch
            {
                return 0;
            }

            if (players == null || players.Length == 0)
            {
                return 0;
            }

            return players.Count(TryBlock);
        }

        /// <summary>
        /// Builds a candidate record from the selected player with an unknown platform. If the
        /// recent-players store already holds a record with the same id, that stored record is
        /// returned instead.
        /// </summary>
        internal static RecentPlayerRecord BuildRecord(PlayerDirectory.SelectedPlayerInfo target)
        {
            if (target == null)
            {
                return null;
            }

            RecentPlayerRecord record = RecentPlayersStore.BuildRecord(
                target.DisplayName,
                target.ActorText,
                target.SteamId,
                target.PhotonUserId,
                target.RoomName,
                target.Region,
                target.ModFlags,
                PlayerPlatformKind.Unknown);
            return record == null ? null : RecentPlayersStore.Find(record.Id) ?? record;
        }

        /// <summary>
        /// The local player is never matched. The actor number becomes text only when it is
        /// positive and is otherwise empty, because it is one of the inputs to the record id.
        /// </summary>
        private static bool TryFindMatch(PhotonPlayer player, out RecentPlayerRecord record)
        {
            record = null;
            if (player == null || player.IsLocal)
            {
                return false;
            }

            string playerName = RecentPlayersStore.GetPlayerName(player);
            string actorText = player.ActorNumber > 0
                ? player.ActorNumber.ToString(CultureInfo.InvariantCulture)
                : string.Empty;

            return TryFindIdentityMatch(
                RecentPlayersStore.TryGetSteamId(player),
                player.UserId,
                playerName,
                actorText,
                out record);
        }

        /// <summary>
        /// The phase text appears only in log messages. Returns false when not host, when no room
        /// player matches, or when the kick does not go through.
        /// </summary>
        private static bool ApplyHostBlacklistForRecord(RecentPlayerRecord record, string phase)
        {
            if (record == null)
            {
                return false;
            }

            if (!HostAuthority.IsLocalMaster())
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[Blacklist] Stored " + record.DisplayName + " locally. Host/master authority is required to kick or block rejoin.");
                }

                return false;
            }

            PhotonPlayer player = FindMatchingRoomPlayer(record);
            return player != null && TryGameHostKick(player, phase);
        }

        /// <summary>
        /// Goes through the other players in order and returns the first one whose live identity
        /// matches the record under the same rules TryFindIdentityMatch uses.
        /// </summary>
        private static PhotonPlayer FindMatchingRoomPlayer(RecentPlayerRecord record)
        {
            if (record == null || !PhotonNetwork.InRoom)
            {
                return null;
            }

            PhotonPlayer[] players;
            try
            {
                players = PhotonNetwork.PlayerListOthers;
            }
            catch
            {
                return null;
            }

            if (players == null)
            {
                return null;
            }

            foreach (PhotonPlayer player in players)
            {
                if (player == null || player.IsLocal)
                {
                    continue;
                }

                string playerName = RecentPlayersStore.GetPlayerName(player);
                string actorText = player.ActorNumber > 0
                    ? player.ActorNumber.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
                string currentId = RecentPlayersStore.BuildRecordId(
                    RecentPlayersStore.TryGetSteamId(player),
                    player.UserId,
                    playerName,
                    actorText);
                if (MatchesIdentity(record,
                    RecentPlayersStore.TryGetSteamId(player),
                    player.UserId,
                    playerName,
                    currentId))
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Refuses local players, players without a positive actor number, and calls made outside a
        /// room or without host authority.
        /// </summary>
        private static bool TryGameHostKick(PhotonPlayer player, string phase)
        {
            if (player == null
                || player.IsLocal
                || player.ActorNumber <= 0
                || !PhotonNetwork.InRoom
                || !HostAuthority.IsLocalMaster())
            {
                return false;
            }

            try
            {
                // The kick is addressed by the player's "UserID" custom property. A blank value or
                // "0" means there is no usable target.
                string userId = player.CustomProperties?["UserID"]?.ToString();
                // Requires Photon master-client status on top of HostAuthority.
                if (!PhotonNetwork.IsMasterClient
                    || string.IsNullOrWhiteSpace(userId)
                    || userId == "0")
                {
                    return false;
                }

                // The session kick is sent first. The second kick runs only when
                // PlayerHandler.GetPlayer returns true for the player.
                Peak.Network.NetCode.Session.Kick(userId);
                if (PlayerHandler.GetPlayer(player))
                {
                    PlayerHandler.Kick(player.ActorNumber);
                }

                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[Blacklist] Requested session kick during " + phase + " for " + BuildPlayerName(player) + ".");
                }

                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[Blacklist] Host enforcement failed during " + phase + ": " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// An exact match on the built id is tried first. After that comes a full scan with
        /// MatchesIdentity, and the first match in list order (by name) wins. The result is always
        /// a clone.
        /// </summary>
        private static bool TryFindIdentityMatch(ulong steamId,
            string photonUserId,
            string displayName,
            string actorText,
            out RecentPlayerRecord record)
        {
            EnsureLoaded();
            record = null;
            string currentId = RecentPlayersStore.BuildRecordId(
                steamId,
                photonUserId,
                displayName,
                actorText);

            if (!string.IsNullOrEmpty(currentId))
            {
                int idIndex = FindIndex(currentId);
                if (idIndex >= 0)
                {
                    record = Records[idIndex].Clone();
                    return true;
                }
            }

            RecentPlayerRecord[] matches = Records.Where(delegate(RecentPlayerRecord r)
                    {
                        return MatchesIdentity(r,
                            steamId,
                            photonUserId,
                            displayName,
                            currentId);
                    })
                .ToArray();

            if (matches.Length > 0)
            {
                record = matches[0].Clone();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries, in order: exact id, equal nonzero Steam id, and equal non-blank Photon user id
        /// (ordinal). Zero or blank values on either side never match each other.
        /// </summary>
        private static bool MatchesIdentity(RecentPlayerRecord record,
            ulong steamId,
            string photonUserId,
            string displayName,
            string currentId)
        {
            if (record == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(currentId) && string.Equals(record.Id, currentId, StringComparison.Ordinal))
            {
                return true;
            }

            if (record.SteamId != 0 && steamId != 0 && record.SteamId == steamId)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(record.PhotonUserId)
                && !string.IsNullOrWhiteSpace(photonUserId)
                && string.Equals(record.PhotonUserId, photonUserId, StringComparison.Ordinal))
            {
                return true;
            }

            // Names are used only for records that have neither a Steam id nor a Photon user id.
            // Example: a record with SteamId 0, PhotonUserId "" and name " Bob " matches "bob"
            // after trimming and case-insensitive comparison. A record that has a Steam id never
            // matches by name.
            return record.SteamId == 0
                   && string.IsNullOrWhiteSpace(record.PhotonUserId)
                   && !string.IsNullOrWhiteSpace(record.DisplayName)
                   && !string.IsNullOrWhiteSpace(displayName)
                   && string.Equals(record.DisplayName.Trim(), displayName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a new record and leaves the source as it was. An Id already set on the source is
        /// kept; otherwise one is built from its identity fields. It returns null when no id can be
        /// formed.
        /// </summary>
        private static RecentPlayerRecord NormalizeRecord(RecentPlayerRecord source)
        {
            if (source == null)
            {
                return null;
            }

            string id = string.IsNullOrEmpty(source.Id)
                ? RecentPlayersStore.BuildRecordId(source.SteamId, source.PhotonUserId, source.DisplayName, source.ActorText)
                : source.Id;
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Round-trip ("o") UTC timestamp, used when the source has no time of its own.
            string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            string displayName = string.IsNullOrWhiteSpace(source.DisplayName)
                ? "Unknown Player"
                : source.DisplayName.Trim();
            // With no first-seen time, the last-seen time is used, and the current time only when
            // both are empty. This keeps first-seen from falling after last-seen.
            string firstSeenUtc = string.IsNullOrEmpty(source.FirstSeenUtc)
                ? (string.IsNullOrEmpty(source.LastSeenUtc) ? now : source.LastSeenUtc)
                : source.FirstSeenUtc;
            string lastSeenUtc = string.IsNullOrEmpty(source.LastSeenUtc)
                ? now
                : source.LastSeenUtc;
            string flags = source.ModFlags ?? string.Empty;

            return new RecentPlayerRecord
            {
                Id = id,
                DisplayName = displayName,
                SteamId = source.SteamId,
                PhotonUserId = source.PhotonUserId ?? string.Empty,
                ActorText = source.ActorText ?? string.Empty,
                RoomName = source.RoomName ?? string.Empty,
                SteamLobbyId = source.SteamLobbyId,
                Region = source.Region ?? string.Empty,
                Modded = source.Modded || !string.IsNullOrWhiteSpace(flags),
                ModFlags = flags,
                SpoofedName = source.SpoofedName,
                Note = source.Note ?? string.Empty,
                FirstSeenUtc = firstSeenUtc,
                LastSeenUtc = lastSeenUtc,
                TimesSeen = Math.Max(0, source.TimesSeen)
            };
        }

        /// <summary>
        /// Changes existing in place and returns it. Non-empty incoming values overwrite stored
        /// ones, the first-seen time is filled only when missing, TimesSeen takes the larger value,
        /// and flags and booleans are combined as unions. The note is not touched.
        /// </summary>
        private static RecentPlayerRecord MergeRecords(RecentPlayerRecord existing,
            RecentPlayerRecord incoming)
        {
            if (existing == null)
            {
                return incoming;
            }

            if (incoming == null)
            {
                return existing;
            }

            existing.DisplayName = string.IsNullOrWhiteSpace(incoming.DisplayName)
                ? existing.DisplayName
                : incoming.DisplayName;
            if (incoming.SteamId != 0)
            {
                existing.SteamId = incoming.SteamId;
            }

            if (!string.IsNullOrWhiteSpace(incoming.PhotonUserId))
            {
                existing.PhotonUserId = incoming.PhotonUserId;
            }

            if (!string.IsNullOrWhiteSpace(incoming.ActorText))
            {
                existing.ActorText = incoming.ActorText;
            }

            if (!string.IsNullOrWhiteSpace(incoming.RoomName))
            {
                existing.RoomName = incoming.RoomName;
            }

            if (incoming.SteamLobbyId != 0)
            {
                existing.SteamLobbyId = incoming.SteamLobbyId;
            }

            if (!string.IsNullOrWhiteSpace(incoming.Region))
            {
                existing.Region = incoming.Region;
            }

            if (string.IsNullOrEmpty(existing.FirstSeenUtc))
            {
                existing.FirstSeenUtc = incoming.FirstSeenUtc;
            }

            if (!string.IsNullOrEmpty(incoming.LastSeenUtc))
            {
                existing.LastSeenUtc = incoming.LastSeenUtc;
            }

            existing.TimesSeen = Math.Max(existing.TimesSeen, incoming.TimesSeen);
            existing.ModFlags = MergeFlags(existing.ModFlags, incoming.ModFlags);
            existing.Modded = existing.Modded || incoming.Modded || !string.IsNullOrEmpty(existing.ModFlags);
            existing.SpoofedName = existing.SpoofedName || incoming.SpoofedName;
            return existing;
        }

        /// <summary>
        /// Example: "Foo, bar" and "BAR,baz" give "bar, baz, Foo". The duplicate that differs only
        /// in case is dropped, and the first spelling seen is kept.
        /// </summary>
        private static string MergeFlags(string existing, string incoming)
        {
            SortedSet<string> flags = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            AddFlags(flags, existing);
            AddFlags(flags, incoming);
            return flags.Count <= 0 ? string.Empty : string.Join(", ", flags.ToArray());
        }

        private static void AddFlags(SortedSet<string> flags, string value)
        {
            if (flags == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Empty pieces are removed here, and pieces that are only whitespace are skipped after
            // trimming.
            string[] parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string normalized = part.Trim();
                if (!string.IsNullOrEmpty(normalized))
                {
                    flags.Add(normalized);
                }
            }
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            // Set before the try so a missing file is not retried. A failed read clears it again, so
            // the load is retried and nothing is saved over the file meanwhile.
            _loaded = true;
            try
            {
                AppDataPaths.MigrateFileToDirectory("blacklisted_players.json", BlacklistFolderName);
                if (!File.Exists(FilePath))
                {
                    return;
                }

                // A file whose players list is null leaves the in-memory list unchanged, while the
                // load still counts as done.
                PlayerBlacklistFile file = JsonConvert.DeserializeObject<PlayerBlacklistFile>(File.ReadAllText(FilePath));
                if (file?.players == null)
                {
                    return;
                }

                // Cleared only after a successful parse, so a bad file does not wipe records added
                // before the load.
                Records.Clear();
                // Each entry goes through NormalizeRecord, so records saved without ids or
                // timestamps get them, and entries with no usable identity are dropped.
                foreach (RecentPlayerRecord record in file.players.Select(NormalizeRecord).Where(delegate(RecentPlayerRecord r)
                {
                    return r != null;
                }))
                {
                    Records.Add(record);
                }

                Prune();
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("Failed to load player blacklist: " + ex);
                }

                _loaded = false;
            }
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory list. Errors are logged and swallowed, so
        /// callers such as Add still return true when the write failed.
        /// </summary>
        private static void Save()
        {
            if (!_loaded)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(DirectoryPath);
                PlayerBlacklistFile file = new PlayerBlacklistFile
                {
                    version = FileVersion,
                    players = Records.OrderBy(GetSortName)
                        .ThenBy(GetSortId)
                        .Take(MaxRecords)
                        .Select(CloneRecord)
                        .ToList()
                };
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(file, Formatting.Indented));
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("Failed to save player blacklist: " + ex);
                }
            }
        }

        /// <summary>
        /// Linear scan using an exact ordinal id comparison. A null or empty id never matches.
        /// </summary>
        private static int FindIndex(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return -1;
            }

            for (int i = 0; i < Records.Count; i++)
            {
                if (HasId(Records[i], id))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Sorts by display name only, ignoring case, and then removes everything past 500. The
        /// entries kept are the first 500 alphabetically, not the most recent.
        /// </summary>
        private static void Prune()
        {
            Records.Sort(delegate(RecentPlayerRecord a, RecentPlayerRecord b)
            {
                return string.Compare(GetSortName(a), GetSortName(b), StringComparison.OrdinalIgnoreCase);
            });
            if (Records.Count > MaxRecords)
            {
                Records.RemoveRange(MaxRecords, Records.Count - MaxRecords);
            }
        }

        /// <summary>
        /// Produces text such as "Name #7" for logs and notifications. The suffix is left off when
        /// the actor number is not positive.
        /// </summary>
        private static string BuildPlayerName(PhotonPlayer player)
        {
            if (player == null)
            {
                return "Unknown Player";
            }

            string playerName = RecentPlayersStore.GetPlayerName(player);
            return player.ActorNumber > 0
                ? playerName + " #" + player.ActorNumber.ToString(CultureInfo.InvariantCulture)
                : playerName;
        }

        /// <summary>
        /// Ordinal and case-sensitive, so ids that differ only in case count as different players.
        /// </summary>
        private static bool HasId(RecentPlayerRecord record, string id)
        {
            return string.Equals(record.Id, id, StringComparison.Ordinal);
        }

        private static string GetSortName(RecentPlayerRecord record)
        {
            return record.DisplayName;
        }

        private static string GetSortId(RecentPlayerRecord record)
        {
            return record.Id;
        }

        private static RecentPlayerRecord CloneRecord(RecentPlayerRecord record)
        {
            return record.Clone();
        }
    }
}
