/*
 * Drives Steam lobby, friend and overlay actions through reflection over Steamworks types that are
 * found by name at run time. Each public entry resolves its types through FindSteamworksType,
 * converts ulong ids to and from CSteamID objects, and invokes static SteamMatchmaking,
 * SteamFriends or SteamUser methods. A failure is logged and returned as false or an empty value.
 * The current lobby is read from a lobby handler fetched through GameHandler's service lookup, and
 * joins go through SteamLobbyJoinCoordinator. Lobby info, friend presence, the friend list, app
 * names and type lookups are kept in static caches, with ages measured in unscaled time.
 */
using TelvaRen.Runtime.Network;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TelvaRen.Runtime.Player
{
    /// <summary>
    /// All state is static, and the caches are plain dictionaries and a list with no locking around
    /// them. Every cache age uses Time.unscaledTime, so pausing or changing the time scale does not
    /// stretch it.
    /// </summary>
    internal static class SteamPlayerActions
    {
        private const BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.Static;
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Compared with app ids from friend presence and from parsed join links, where a link
        /// naming any other app is rejected; BuildLobbyJoinLink writes it into the links it builds.
        /// </summary>
        private const uint PeakSteamAppId = 3527290u;
        /// <summary>
        /// Cache lifetimes in seconds of unscaled time: a presence, friend list or lobby info entry
        /// older than this is queried again on its next access.
        /// </summary>
        private const float PresenceCacheSeconds = 8f;
        private const float FriendsCacheSeconds = 10f;
        private const float LobbyInfoCacheSeconds = 3f;
        /// <summary>
        /// Caps for the presence and lobby info dictionaries. When a cache is already at its cap,
        /// EvictOldest removes the entry with the smallest CheckedAt before a fresh result is
        /// stored.
        /// </summary>
        private const int MaximumPresenceCacheEntries = 512;
        private const int MaximumLobbyInfoCacheEntries = 512;
        /// <summary>
        /// The app name cache is cleared completely, not trimmed, when it reaches this size.
        /// </summary>
        private const int MaximumAppNameCacheEntries = 256;
        /// <summary>
        /// Each key list is tried in order, and the first key whose lobby data value is not blank
        /// wins, so earlier spellings take priority over later ones.
        /// </summary>
        private static readonly string[] LobbyRegionDataKeys = { "PhotonRegion", "CloudRegion", "Region", "region", "regionCode" };
        private static readonly string[] LobbyPlaceDataKeys = { "Place", "place", "Location", "location", "Area", "area" };
        private static readonly string[] LobbyBiomeDataKeys = { "Biome", "biome", "BiomeName", "CurrentBiome", "CurrentBiomeName" };
        /// <summary>
        /// Level lookup also tries the scene keys, so a lobby that only sets CurrentScene still
        /// gets a Level, and the same value then also appears in Scene.
        /// </summary>
        private static readonly string[] LobbyLevelDataKeys = { "Map", "map", "MapName", "Level", "level", "LevelName", "Scene", "scene", "SceneName", "CurrentScene", "CurrentLevel" };
        private static readonly string[] LobbyAscentDataKeys = { "Ascent", "ascent", "AscentLevel", "ascentLevel", "Ascension", "AscensionLevel", "Difficulty", "difficulty" };
        private static readonly string[] LobbyGameVersionDataKeys = { "PeakVersion", "Version", "GameVersion", "BuildVersion" };
        private static readonly string[] LobbySceneDataKeys = { "CurrentScene", "Scene", "SceneName" };
        private static readonly string[] LobbyRunIdDataKeys = { "RunId", "runId", "RunID" };
        /// <summary>
        /// Every key here that has a non-blank value goes into MetadataSummary as key=value, joined
        /// with commas in this array order.
        /// </summary>
        private static readonly string[] UsefulLobbyMetadataKeys =
        {
            "PeakVersion", "Version", "GameVersion", "RoomVersion",
            "Started", "GameStarted", "InGame", "Private", "Visibility",
            "GameMode", "Mode", "Day", "Seed"
        };

        /// <summary>
        /// Looks up the current lobby, turns it into a CSteamID and calls
        /// SteamMatchmaking.SetLobbyJoinable with the flag. Returns false when there is no current
        /// lobby, when a type or method is missing, or when the call throws, which is also logged.
        /// </summary>
        public static bool SetCurrentLobbyJoinable(bool joinable)
        {
            try
            {
                if (!TryGetCurrentSteamLobbyObject(out object lobbyId))
                {
                    return false;
                }

                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamMatchmaking = FindSteamworksType("Steamworks.SteamMatchmaking");
                if (cSteamIdType == null || steamMatchmaking == null)
                {
                    return false;
                }

                // The current lobby object may already be a CSteamID or only a value that converts
                // to a nonzero ulong; either way the call needs a CSteamID.
                if (!EnsureSteamIdObject(lobbyId, cSteamIdType, out object steamIdObject))
                {
                    return false;
                }

                // The overload is matched by exact parameter types, so a wrapper with a different
                // signature yields null here and the action reports false.
                MethodInfo method = steamMatchmaking.GetMethod("SetLobbyJoinable", BindingFlags.Public | BindingFlags.Static, null, new[] { cSteamIdType, typeof(bool) }, null);
                if (method == null)
                {
                    return false;
                }

                object result = method.Invoke(null, new object[] { steamIdObject, joinable });
                // A bool result is passed through. Any other result, including null from a method
                // that returns void, counts as success.
                return (result is bool b && b) || !(result is bool);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Lobby Lock] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True only for a nonzero id; the out value stays 0 on every failure path, including a
        /// conversion that yields 0.
        /// </summary>
        public static bool TryGetCurrentLobbyId(out ulong lobbyId)
        {
            lobbyId = 0UL;
            return TryConvertSteamId(GetCurrentSteamLobbyId(), out lobbyId) && lobbyId != 0UL;
        }

        /// <summary>
        /// Null when no current lobby is found, which TryConvertSteamId then rejects.
        /// </summary>
        private static object GetCurrentSteamLobbyId()
        {
            return TryGetCurrentSteamLobbyObject(out object lobbyId) ? lobbyId : null;
        }

        /// <summary>
        /// Re-requests the current lobby id through JoinLobby. The message reports whether the join
        /// request was accepted, not whether the join completed.
        /// </summary>
        public static bool RejoinCurrentLobby(out string message)
        {
            if (!TryGetCurrentLobbyId(out ulong lobbyId))
            {
                message = "Current Steam lobby could not be resolved.";
                return false;
            }

            if (!JoinLobby(lobbyId))
            {
                message = "The lobby join could not start. Wait for any current join, loading screen, or network recovery to finish.";
                return false;
            }

            message = "Saved lobby " + lobbyId.ToString(CultureInfo.InvariantCulture) + " and started rejoin.";
            return true;
        }

        /// <summary>
        /// A zero id is refused without calling the coordinator. Otherwise the result is whatever
        /// SteamLobbyJoinCoordinator.RequestJoin reports, tagged with the menu as the source.
        /// </summary>
        public static bool JoinLobby(ulong lobbyId)
        {
            return lobbyId != 0ul && SteamLobbyJoinCoordinator.RequestJoin(lobbyId, SteamJoinSource.TelvaRenMenu);
        }

        /// <summary>
        /// Accepts a bare decimal lobby id or a join link, with surrounding whitespace trimmed
        /// first. Bare input must be digits only, because NumberStyles.None rejects signs and
        /// separators, and it must be nonzero.
        /// </summary>
        public static bool TryParseLobbyId(string value, out ulong lobbyId)
        {
            lobbyId = 0UL;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim();
            if (ulong.TryParse(
                    trimmed,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out lobbyId))
            {
                return lobbyId != 0UL;
            }
            // Anything that is not an absolute URI, or that carries user info such as user@host,
            // is rejected before the host checks.
            if (!System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out System.Uri uri)
                || !string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            // For steam: URIs, joinlobby parses as the host and is not part of the path, so
            // payloadOffset is 0 there. Web links keep joinlobby or lobby as their first path
            // segment, so their payload starts at offset 1.
            string[] segments = uri.AbsolutePath.Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            int payloadOffset;
            if (string.Equals(uri.Scheme, "steam", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(uri.Host, "joinlobby", System.StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                payloadOffset = 0;
            }
            else if (uri.Scheme == System.Uri.UriSchemeHttps || uri.Scheme == System.Uri.UriSchemeHttp)
            {
                bool hasOfficialHost = string.Equals(uri.Host, "steamcommunity.com", System.StringComparison.OrdinalIgnoreCase);
                bool hasLobbyShortHost = string.Equals(uri.Host, "s.team", System.StringComparison.OrdinalIgnoreCase);
                // A web link passes only as steamcommunity.com with a first segment of joinlobby,
                // or as s.team with a first segment of lobby. Any other pairing, such as
                // steamcommunity.com/lobby, returns false.
                if (segments.Length == 0
                    || ((!hasOfficialHost || !string.Equals(segments[0], "joinlobby", System.StringComparison.OrdinalIgnoreCase))
                        && (!hasLobbyShortHost || !string.Equals(segments[0], "lobby", System.StringComparison.OrdinalIgnoreCase))))
                {
                    return false;
                }
                payloadOffset = 1;
            }
            else
            {
                return false;
            }

            return segments.Length >= payloadOffset + 2
                && segments.Length <= payloadOffset + 3
                && uint.TryParse(segments[payloadOffset], NumberStyles.None, CultureInfo.InvariantCulture, out uint appId)
                && appId == PeakSteamAppId
                && ulong.TryParse(
                    segments[payloadOffset + 1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out lobbyId)
                && lobbyId != 0UL;
        }

        /// <summary>
        /// A zero id is refused. Otherwise the invite is for the lobby the local player is in now,
        /// so with no current lobby the result is false.
        /// </summary>
        public static bool InviteToCurrentLobby(ulong steamId)
        {
            return steamId != 0ul && TryInviteUserToCurrentLobby(steamId);
        }

        private static bool TryInviteUserToCurrentLobby(ulong steamId)
        {
            try
            {
                if (!TryGetCurrentSteamLobbyObject(out object lobbyId))
                {
                    return false;
                }

                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamMatchmaking = FindSteamworksType("Steamworks.SteamMatchmaking");
                if (cSteamIdType == null || steamMatchmaking == null)
                {
                    return false;
                }

                if (!EnsureSteamIdObject(lobbyId, cSteamIdType, out object steamIdObject))
                {
                    return false;
                }

                // The friend id is wrapped with the CSteamID ulong constructor; if the type has no
                // such constructor, the call throws and lands in the catch.
                object friendSteamId = System.Activator.CreateInstance(cSteamIdType, new object[] { steamId });
                if (friendSteamId == null)
                {
                    return false;
                }

                MethodInfo method = steamMatchmaking.GetMethod("InviteUserToLobby",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { cSteamIdType, cSteamIdType },
                    null);
                if (method == null)
                {
                    return false;
                }

                object result = method.Invoke(null, new[] { steamIdObject, friendSteamId });
                return (result is bool b && b) || !(result is bool);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Direct Invite] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the lobby from the cached presence, so the answer can be up to
        /// PresenceCacheSeconds old. The out id is copied even when IsJoinable is false, and
        /// QueryFriendPresence leaves it at 0 in that case.
        /// </summary>
        public static bool TryGetJoinableGameLobby(ulong steamId, out ulong lobbyId)
        {
            lobbyId = 0UL;
            if (steamId == 0ul)
            {
                return false;
            }

            SteamFriendPresence presence = GetFriendPresence(steamId);
            lobbyId = presence.LobbyId;
            return presence.IsJoinable;
        }

        /// <summary>
        /// Cancels in this order: the coordinator's pending join, then any room code join, then the
        /// join status monitor.
        /// </summary>
        public static void CancelPendingJoin()
        {
            SteamLobbyJoinCoordinator.Cancel("cancel requested");
            RoomCodeJoinRuntime.Cancel();
            TelvaRen.Features.Actions.SteamLobbyJoinStatusRuntime.StopMonitoring(0ul);
        }

        /// <summary>
        /// Parses the string through TryParseLobbyId first, so a malformed link or id returns false
        /// without any Steam call.
        /// </summary>
        public static bool TryGetLobbyInfo(string value, out SteamLobbyInfo info)
        {
            info = default;
            return TryParseLobbyId(value, out ulong lobbyId) && TryGetLobbyInfo(lobbyId, out info);
        }

        /// <summary>
        /// Results are cached per lobby for LobbyInfoCacheSeconds, whether or not they are valid.
        /// Example: a failed query at t=10 keeps returning false from the cache at t=12, and Steam
        /// is queried again at t=13.5.
        /// </summary>
        public static bool TryGetLobbyInfo(ulong lobbyId, out SteamLobbyInfo info)
        {
            info = default;
            if (lobbyId == 0ul)
            {
                return false;
            }

            float now = UnityEngine.Time.unscaledTime;
            if (LobbyInfoCache.TryGetValue(lobbyId, out SteamLobbyInfoCacheEntry cached)
                && now - cached.CheckedAt < LobbyInfoCacheSeconds)
            {
                info = cached.Info;
                return cached.Valid;
            }

            bool valid = QuerySteamLobbyInfo(lobbyId, out info);
            EvictOldest(LobbyInfoCache, MaximumLobbyInfoCacheEntries, entry => entry.CheckedAt);
            LobbyInfoCache[lobbyId] = new SteamLobbyInfoCacheEntry
            {
                CheckedAt = now,
                Info = info,
                Valid = valid
            };
            return valid;
        }

        /// <summary>
        /// Only sends RequestLobbyData and returns its bool. A null or non-bool result counts as
        /// failure here, unlike in the setters. The data itself is read later through
        /// TryReadLobbyInfo or TryGetLobbyInfo.
        /// </summary>
        public static bool RequestLobbyInfo(ulong lobbyId)
        {
            if (lobbyId == 0ul)
            {
                return false;
            }

            try
            {
                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamMatchmaking = FindSteamworksType("Steamworks.SteamMatchmaking");
                if (cSteamIdType == null || steamMatchmaking == null)
                {
                    return false;
                }

                if (!TryCreateSteamIdObject(lobbyId, cSteamIdType, out object lobby))
                {
                    return false;
                }

                object result = InvokeSteamStatic(steamMatchmaking,
                    "RequestLobbyData",
                    new[] { cSteamIdType },
                    new[] { lobby });
                return result is bool b && b;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Lobby Info Request] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads what Steam currently holds for the lobby without requesting a refresh and without
        /// touching LobbyInfoCache.
        /// </summary>
        public static bool TryReadLobbyInfo(ulong lobbyId, out SteamLobbyInfo info)
        {
            return ReadSteamLobbyInfo(lobbyId, false, out info);
        }

        /// <summary>
        /// Uses the same lookup chain as SetCurrentLobbyJoinable and passes the limit unchanged to
        /// SetLobbyMemberLimit, with the same rule for bool and non-bool results.
        /// </summary>
        public static bool SetCurrentLobbyMemberLimit(int limit)
        {
            try
            {
                if (!TryGetCurrentSteamLobbyObject(out object lobbyId))
                {
                    return false;
                }

                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamMatchmaking = FindSteamworksType("Steamworks.SteamMatchmaking");
                if (cSteamIdType == null || steamMatchmaking == null)
                {
                    return false;
                }

                if (!EnsureSteamIdObject(lobbyId, cSteamIdType, out object steamIdObject))
                {
                    return false;
                }

                MethodInfo method = steamMatchmaking.GetMethod("SetLobbyMemberLimit", BindingFlags.Public | BindingFlags.Static, null, new[] { cSteamIdType, typeof(int) }, null);
                if (method == null)
                {
                    return false;
                }

                object result = method.Invoke(null, new object[] { steamIdObject, limit });
                return (result is bool b && b) || !(result is bool);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Lobby Member Limit] " + ex.Message);
                return false;
            }
        }

        public static string BuildLobbyJoinLink(ulong lobbyId, ulong steamId)
        {
            return "steam://joinlobby/"
                + PeakSteamAppId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/"
                + lobbyId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/"
                + steamId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool QuerySteamLobbyInfo(ulong lobbyId, out SteamLobbyInfo info)
        {
            return ReadSteamLobbyInfo(lobbyId, true, out info);
        }

        /// <summary>
        /// Optionally fires RequestLobbyData, then reads the member count, member limit, owner and
        /// metadata count right away without waiting on the request. A first query can therefore
        /// see less than a later one. A missing method gives -1 for the counts and 0 for the
        /// metadata count.
        /// </summary>
        private static bool ReadSteamLobbyInfo(ulong lobbyId, bool requestData, out SteamLobbyInfo info)
        {
            info = default;
            try
            {
                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamMatchmaking = FindSteamworksType("Steamworks.SteamMatchmaking");
                System.Type steamFriends = FindSteamworksType("Steamworks.SteamFriends");
                if (cSteamIdType == null || steamMatchmaking == null || steamFriends == null)
                {
                    return false;
                }

                if (!TryCreateSteamIdObject(lobbyId, cSteamIdType, out object lobby))
                {
                    return false;
                }

                if (requestData)
                {
                    RequestLobbyData(steamMatchmaking, cSteamIdType, lobby);
                }

                int playerCount = InvokeSteamInt(steamMatchmaking,
                    "GetNumLobbyMembers",
                    new[] { cSteamIdType },
                    new[] { lobby },
                    -1);
                int playerLimit = InvokeSteamInt(steamMatchmaking,
                    "GetLobbyMemberLimit",
                    new[] { cSteamIdType },
                    new[] { lobby },
                    -1);
                object ownerObject = InvokeSteamStatic(steamMatchmaking,
                    "GetLobbyOwner",
                    new[] { cSteamIdType },
                    new[] { lobby });
                // A null or unconvertible owner leaves ownerSteamId at 0.
                TryConvertSteamId(ownerObject, out ulong ownerSteamId);
                int metadataCount = InvokeSteamInt(steamMatchmaking,
                    "GetLobbyDataCount",
                    new[] { cSteamIdType },
                    new[] { lobby },
                    0);
                // With no owner, no members, no limit and no metadata, the lobby is treated as
                // unknown and info stays default.
                if (ownerSteamId == 0ul && playerCount <= 0 && playerLimit <= 0 && metadataCount <= 0)
                {
                    return false;
                }

                string lobbyRegion = GetLobbyRegion(steamMatchmaking, cSteamIdType, lobbyId, lobby);
                string lobbyPlace = GetLobbyPlace(steamMatchmaking, cSteamIdType, lobby);
                string lobbyBiome = GetLobbyBiome(steamMatchmaking, cSteamIdType, lobby);
                string lobbyLevel = GetLobbyLevel(steamMatchmaking, cSteamIdType, lobby);
                string lobbyAscent = GetLobbyAscent(steamMatchmaking, cSteamIdType, lobby);
                string lobbyGameVersion = GetFirstLobbyData(steamMatchmaking, cSteamIdType, lobby, LobbyGameVersionDataKeys);
                string lobbyScene = GetFirstLobbyData(steamMatchmaking, cSteamIdType, lobby, LobbySceneDataKeys);
                string lobbyRunId = GetFirstLobbyData(steamMatchmaking, cSteamIdType, lobby, LobbyRunIdDataKeys);
                string metadata = GetUsefulLobbyMetadata(steamMatchmaking, cSteamIdType, lobby);
                // IsCurrentLobby is found by resolving the local player's lobby again on every
                // read.
                bool isCurrentLobby = TryGetCurrentLobbyId(out ulong currentLobbyId)
                    && currentLobbyId == lobbyId;
                // A missing limit is clamped to 0, which FreeSlots and PlayerCountText read as
                // unknown. Example: a count of -1 with a known owner gives PlayerCount 0.
                info = new SteamLobbyInfo
                {
                    LobbyId = lobbyId,
                    // Show the unknown marker unless a member count or the
                    // lobby owner proves that at least one member exists.
                    PlayerCount = playerCount > 0 || ownerSteamId != 0ul
                        ? Mathf.Max(0, playerCount)
                        : -1,
                    PlayerLimit = Mathf.Max(0, playerLimit),
                    OwnerSteamId = ownerSteamId,
                    OwnerName = ownerSteamId == 0ul
                        ? string.Empty
                        : GetSteamPersonaName(steamFriends, cSteamIdType, ownerObject, ownerSteamId),
                    Region = lobbyRegion,
                    Place = lobbyPlace,
                    Biome = lobbyBiome,
                    Level = lobbyLevel,
                    Ascent = lobbyAscent,
                    MetadataSummary = metadata,
                    IsCurrentLobby = isCurrentLobby,
                    GameVersion = lobbyGameVersion,
                    Scene = lobbyScene,
                    RunId = lobbyRunId
                };
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Lobby Info] " + ex.Message);
                info = default;
                return false;
            }
        }

        /// <summary>
        /// The request's return value is ignored; ReadSteamLobbyInfo reads whatever is available
        /// right after the call.
        /// </summary>
        private static void RequestLobbyData(System.Type steamMatchmakingType, System.Type cSteamIdType, object lobby)
        {
            InvokeSteamStatic(steamMatchmakingType,
                "RequestLobbyData",
                new[] { cSteamIdType },
                new[] { lobby });
        }

        /// <summary>
        /// The region keys are tried first. Only when none has a value, and this is the lobby the
        /// local player is in, does it fall back to Photon's connected cloud region.
        /// </summary>
        private static string GetLobbyRegion(System.Type steamMatchmakingType, System.Type cSteamIdType, ulong lobbyId, object lobby)
        {
            foreach (string key in LobbyRegionDataKeys)
            {
                string region = GetLobbyData(steamMatchmakingType, cSteamIdType, lobby, key);
                if (!string.IsNullOrWhiteSpace(region))
                {
                    return region.Trim();
                }
            }

            if (TryGetCurrentLobbyId(out ulong currentLobbyId)
                && currentLobbyId == lobbyId
                && !string.IsNullOrWhiteSpace(Photon.Pun.PhotonNetwork.CloudRegion))
            {
                return Photon.Pun.PhotonNetwork.CloudRegion.Trim();
            }

            return string.Empty;
        }

        private static string GetLobbyPlace(System.Type steamMatchmakingType, System.Type cSteamIdType, object lobby)
        {
            return GetFirstLobbyData(steamMatchmakingType, cSteamIdType, lobby, LobbyPlaceDataKeys);
        }

        private static string GetLobbyBiome(System.Type steamMatchmakingType, System.Type cSteamIdType, object lobby)
        {
            return GetFirstLobbyData(steamMatchmakingType, cSteamIdType, lobby, LobbyBiomeDataKeys);
        }

        private static string GetLobbyLevel(System.Type steamMatchmakingType, System.Type cSteamIdType, object lobby)
        {
            return GetFirstLobbyData(steamMatchmakingType, cSteamIdType, lobby, LobbyLevelDataKeys);
        }

        private static string GetLobbyAscent(System.Type steamMatchmakingType, System.Type cSteamIdType, object lobby)
        {
            return GetFirstLobbyData(steamMatchmakingType, cSteamIdType, lobby, LobbyAscentDataKeys);
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or an empty string when no key has one.
        /// </summary>
        private static string GetFirstLobbyData(System.Type steamMatchmakingType, System.Type cSteamIdType, object lobby, string[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                string value = GetLobbyData(steamMatchmakingType, cSteamIdType, lobby, keys[i]);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Example: if only GameMode=x and Day=3 are set, the result is "GameMode=x, Day=3". With
        /// nothing set, the result is an empty string.
        /// </summary>
        private static string GetUsefulLobbyMetadata(System.Type steamMatchmakingType, System.Type cSteamIdType, object lobby)
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < UsefulLobbyMetadataKeys.Length; i++)
            {
                string key = UsefulLobbyMetadataKeys[i];
                string value = GetLobbyData(steamMatchmakingType, cSteamIdType, lobby, key);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    parts.Add(key + "=" + value.Trim());
                }
            }

            return parts.Count == 0 ? string.Empty : string.Join(", ", parts);
        }

        /// <summary>
        /// A blank key skips the call. A missing GetLobbyData method or a non-string result becomes
        /// an empty string, while an exception from the Steam call reaches the caller's catch.
        /// </summary>
        private static string GetLobbyData(System.Type steamMatchmakingType, System.Type cSteamIdType, object lobby, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            object result = InvokeSteamStatic(steamMatchmakingType,
                "GetLobbyData",
                new[] { cSteamIdType, typeof(string) },
                new[] { lobby, key });
            return result as string ?? string.Empty;
        }

        /// <summary>
        /// Reads a user's game info directly, bypassing the presence cache. It returns a lobby only
        /// when the game's app id equals PeakSteamAppId and the lobby id is nonzero.
        /// </summary>
        private static bool TryQueryJoinableGameLobby(ulong steamId, out ulong lobbyId)
        {
            lobbyId = 0UL;
            try
            {
                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamFriends = FindSteamworksType("Steamworks.SteamFriends");
                if (cSteamIdType == null || steamFriends == null)
                {
                    return false;
                }

                object steam = System.Activator.CreateInstance(cSteamIdType, new object[] { steamId });
                if (steam == null)
                {
                    return false;
                }

                if (!TryQueryFriendGameInfo(steam, cSteamIdType, steamFriends, out object gameInfo))
                {
                    return false;
                }

                if (!IsPeakGameInfo(gameInfo))
                {
                    return false;
                }

                object lobby = GetFieldValue(gameInfo, "m_steamIDLobby");
                return TryConvertSteamId(lobby, out lobbyId) && lobbyId != 0ul;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Joinable Game] " + ex.Message);
                lobbyId = 0UL;
                return false;
            }
        }

        /// <summary>
        /// Tries four sources on the lobby handler and keeps the first that converts to a nonzero
        /// id: the InSteamLobby out parameter, the LobbySteamId property, that property's
        /// auto-property backing field, then an m_currentLobby field. The object keeps its original
        /// type, which callers pass through EnsureSteamIdObject.
        /// </summary>
        private static bool TryGetCurrentSteamLobbyObject(out object lobbyId)
        {
            lobbyId = null;
            try
            {
                object lobbyHandler = GetSteamLobbyHandler();
                if (lobbyHandler == null)
                {
                    return false;
                }

                if (TryGetLobbyIdFromInSteamLobby(lobbyHandler, out lobbyId))
                {
                    return true;
                }

                if (TryNormalizeCurrentLobbyId(
                        GetPropertyValue(lobbyHandler, "LobbySteamId"),
                        out lobbyId))
                {
                    return true;
                }

                if (TryNormalizeCurrentLobbyId(
                        GetFieldValue(
                            lobbyHandler,
                            "<LobbySteamId>k__BackingField"),
                        out lobbyId))
                {
                    return true;
                }

                return TryNormalizeCurrentLobbyId(
                    GetFieldValue(lobbyHandler, "m_currentLobby"),
                    out lobbyId);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Lobby] " + ex.Message);
                lobbyId = null;
                return false;
            }
        }

        /// <summary>
        /// Calls an InSteamLobby(out CSteamID) method. Reflection writes the out value back into
        /// invokeArgs[0], so the default CSteamID placed there only fills the slot. The id counts
        /// only when the method returns true and the written id is nonzero.
        /// </summary>
        private static bool TryGetLobbyIdFromInSteamLobby(
            object lobbyHandler,
            out object lobbyId)
        {
            lobbyId = null;
            System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
            if (lobbyHandler == null || cSteamIdType == null)
            {
                return false;
            }

            MethodInfo method = lobbyHandler.GetType().GetMethod(
                "InSteamLobby",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null,
                new[] { cSteamIdType.MakeByRefType() },
                null);
            if (method == null)
            {
                return false;
            }

            object[] invokeArgs = { System.Activator.CreateInstance(cSteamIdType) };
            object result = method.Invoke(lobbyHandler, invokeArgs);
            return result is bool inLobby
                && inLobby
                && TryNormalizeCurrentLobbyId(invokeArgs[0], out lobbyId);
        }

        /// <summary>
        /// Returns the original object, not the converted ulong, so a CSteamID stays a CSteamID;
        /// zero or unconvertible values fail.
        /// </summary>
        private static bool TryNormalizeCurrentLobbyId(object value, out object lobbyId)
        {
            lobbyId = null;
            if (!TryConvertSteamId(value, out ulong steamId) || steamId == 0ul)
            {
                return false;
            }

            lobbyId = value;
            return lobbyId != null;
        }

        /// <summary>
        /// Calls the generic GameHandler.GetService&lt;T&gt; with a handler type found at run time,
        /// trying the unqualified name before the namespaced one. Returns null when either lookup
        /// fails.
        /// </summary>
        private static object GetSteamLobbyHandler()
        {
            MethodInfo getService = typeof(GameHandler).GetMethod("GetService",
                BindingFlags.Public | BindingFlags.Static);
            if (getService == null)
            {
                return null;
            }

            System.Type handlerType = FindSteamworksType("SteamLobbyHandler") ??
                FindSteamworksType("pworld.Scripts.Extensions.SteamLobbyHandler");
            if (handlerType == null)
            {
                return null;
            }

            MethodInfo generic = getService.MakeGenericMethod(handlerType);
            return generic.Invoke(null, null);
        }

        /// <summary>
        /// Opens the overlay's add-friend dialog for the user. Returns false for id 0 or when the
        /// overlay call cannot be made.
        /// </summary>
        public static bool OpenAddFriend(ulong steamId)
        {
            return steamId != 0ul && ActivateGameOverlayToUser("friendadd", steamId);
        }

        public static bool OpenProfile(ulong steamId)
        {
            if (steamId == 0ul)
            {
                return false;
            }

            if (ActivateGameOverlayToUser("steamid", steamId))
            {
                return true;
            }

            UnityEngine.Application.OpenURL("steam://url/SteamIDPage/" + steamId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Caches presence per user for PresenceCacheSeconds, and the stored copy carries the query
        /// time in CheckedAt. A fresh query evicts the oldest entry when the cache is at its cap.
        /// Id 0 returns Empty and is not cached.
        /// </summary>
        public static SteamFriendPresence GetFriendPresence(ulong steamId)
        {
            if (steamId == 0ul)
            {
                return SteamFriendPresence.Empty;
            }

            float now = UnityEngine.Time.unscaledTime;
            if (PresenceCache.TryGetValue(steamId, out SteamFriendPresence cached)
                && now - cached.CheckedAt < PresenceCacheSeconds)
            {
                return cached;
            }

            SteamFriendPresence presence = QueryFriendPresence(steamId);
            presence.CheckedAt = now;
            EvictOldest(PresenceCache, MaximumPresenceCacheEntries, entry => entry.CheckedAt);
            PresenceCache[steamId] = presence;
            return presence;
        }

        /// <summary>
        /// Returns the same list instance on every call. A refresh clears and refills that list in
        /// place, so a caller holding it sees the new contents.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<SteamFriendInfo> GetFriends()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (now - _friendsCacheAt < FriendsCacheSeconds)
            {
                return FriendsCache;
            }

            FriendsCache.Clear();
            // AddRange enumerates QueryFriends fully here, and each friend also refreshes or
            // reuses that friend's cached presence.
            FriendsCache.AddRange(QueryFriends());
            _friendsCacheAt = now;
            return FriendsCache;
        }

        /// <summary>
        /// Scans the cached friend list linearly, so the answer can be up to FriendsCacheSeconds
        /// old.
        /// </summary>
        public static bool IsFriend(ulong steamId)
        {
            if (steamId == 0ul)
            {
                return false;
            }

            System.Collections.Generic.IReadOnlyList<SteamFriendInfo> friends = GetFriends();
            for (int i = 0; i < friends.Count; i++)
            {
                if (friends[i].SteamId == steamId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the persona name and, if Steam has no usable one, requests user information and
        /// reads once more. The name can still come back empty until Steam answers.
        /// </summary>
        public static string GetPersonaName(ulong steamId)
        {
            if (steamId == 0ul)
            {
                return string.Empty;
            }

            try
            {
                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamFriends = FindSteamworksType("Steamworks.SteamFriends");
                if (cSteamIdType == null || steamFriends == null)
                {
                    return string.Empty;
                }

                object steam = System.Activator.CreateInstance(cSteamIdType, new object[] { steamId });
                return steam == null
                    ? string.Empty
                    : QuerySteamPersonaName(steamFriends, cSteamIdType, steam, steamId, true);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Persona] " + ex.Message);
                return string.Empty;
            }
        }

        private static string GetSteamPersonaName(
            System.Type steamFriendsType,
            System.Type cSteamIdType,
            object steamIdObject,
            ulong steamId)
        {
            return QuerySteamPersonaName(steamFriendsType, cSteamIdType, steamIdObject, steamId, true);
        }

        /// <summary>
        /// With requestIfMissing false, it returns after the first read. Otherwise the second read
        /// follows the request directly, with no wait.
        /// </summary>
        private static string QuerySteamPersonaName(
            System.Type steamFriendsType,
            System.Type cSteamIdType,
            object steamIdObject,
            ulong steamId,
            bool requestIfMissing)
        {
            string name = ReadSteamPersonaName(steamFriendsType, cSteamIdType, steamIdObject, steamId);
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            if (!requestIfMissing)
            {
                return string.Empty;
            }

            RequestSteamPersonaName(steamFriendsType, cSteamIdType, steamIdObject);
            return ReadSteamPersonaName(steamFriendsType, cSteamIdType, steamIdObject, steamId);
        }

        /// <summary>
        /// Makes one GetFriendPersonaName read and normalizes it, so placeholder names come back
        /// empty.
        /// </summary>
        private static string ReadSteamPersonaName(
            System.Type steamFriendsType,
            System.Type cSteamIdType,
            object steamIdObject,
            ulong steamId)
        {
            return NormalizeSteamPersonaName(
                InvokeSteamStatic(
                    steamFriendsType,
                    "GetFriendPersonaName",
                    new[] { cSteamIdType },
                    new[] { steamIdObject }) as string,
                steamId);
        }

        private static string NormalizeSteamPersonaName(string value, ulong steamId)
        {
            string name = value?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            string unbracketed = name.Trim('[', ']', '<', '>').Trim();
            if (string.Equals(unbracketed, "unknown", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(unbracketed, "none", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(unbracketed, "null", System.StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            string steamIdText = steamId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.Equals(name, steamIdText, System.StringComparison.Ordinal) ? string.Empty : name;
        }

        /// <summary>
        /// Passes true for the second parameter of RequestUserInformation, which in Steamworks asks
        /// for the name only rather than full user data.
        /// </summary>
        private static void RequestSteamPersonaName(
            System.Type steamFriendsType,
            System.Type cSteamIdType,
            object steamIdObject)
        {
            InvokeSteamStatic(
                steamFriendsType,
                "RequestUserInformation",
                new[] { cSteamIdType, typeof(bool) },
                new[] { steamIdObject, true });
        }

        /// <summary>
        /// Builds presence step by step and returns what it has whenever a step fails: persona
        /// state first, then game info. IsInGame follows from resolving an app id, and IsInPeak
        /// from that id matching PeakSteamAppId. IsJoinable and LobbyId are set only for that game
        /// with a nonzero lobby. Exceptions are logged and the partial result is still returned.
        /// </summary>
        private static SteamFriendPresence QueryFriendPresence(ulong steamId)
        {
            SteamFriendPresence presence = SteamFriendPresence.Empty;
            // HasSteamId is set before the early return, so a zero id yields a presence with
            // HasSteamId false and PersonaState "-".
            presence.HasSteamId = steamId != 0ul;
            presence.PersonaState = "-";
            if (steamId == 0ul)
            {
                return presence;
            }

            try
            {
                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamFriends = FindSteamworksType("Steamworks.SteamFriends");
                if (cSteamIdType == null || steamFriends == null)
                {
                    return presence;
                }

                object steam = System.Activator.CreateInstance(cSteamIdType, new object[] { steamId });
                if (steam == null)
                {
                    return presence;
                }

                presence.PersonaState = QueryPersonaState(steamFriends, cSteamIdType, steam);
                presence.IsOnline = IsOnlinePersonaState(presence.PersonaState);

                if (!TryQueryFriendGameInfo(steam, cSteamIdType, steamFriends, out object gameInfo))
                {
                    return presence;
                }

                object gameId = GetFieldValue(gameInfo, "m_gameID");
                presence.IsInGame = TryGetGameAppId(gameId, out uint appId);
                presence.AppId = appId;
                presence.IsInPeak = presence.IsInGame && appId == PeakSteamAppId;
                presence.AppName = ResolveSteamAppName(appId);

                object lobby = GetFieldValue(gameInfo, "m_steamIDLobby");
                if (presence.IsInPeak && TryConvertSteamId(lobby, out ulong lobbyId) && lobbyId != 0ul)
                {
                    presence.IsJoinable = true;
                    presence.LobbyId = lobbyId;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Presence] " + ex.Message);
            }

            return presence;
        }

        /// <summary>
        /// This iterator does nothing until it is enumerated. The friend count is read once at the
        /// start, and the loop then walks indices 0..count-1 with the same flag value.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<SteamFriendInfo> QueryFriends()
        {
            System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
            System.Type steamFriends = FindSteamworksType("Steamworks.SteamFriends");
            if (cSteamIdType == null || steamFriends == null)
            {
                yield break;
            }

            object immediateFlag = GetFriendFlagImmediate();
            // The count and by-index methods are matched by name and parameter count only, while
            // the name lookup needs the exact CSteamID signature and may be null.
            MethodInfo getFriendCount = GetSteamFriendsMethod(steamFriends, "GetFriendCount", 1);
            MethodInfo getFriendByIndex = GetSteamFriendsMethod(steamFriends, "GetFriendByIndex", 2);
            MethodInfo getPersonaName = steamFriends.GetMethod("GetFriendPersonaName",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { cSteamIdType },
                null);
            if (immediateFlag == null || getFriendCount == null || getFriendByIndex == null)
            {
                yield break;
            }

            int count = System.Convert.ToInt32(getFriendCount.Invoke(null, new object[] { immediateFlag }),
                System.Globalization.CultureInfo.InvariantCulture);
            for (int i = 0; i < count; i++)
            {
                object steamIdObject = getFriendByIndex.Invoke(null, new object[] { i, immediateFlag });
                if (!TryConvertSteamId(steamIdObject, out ulong steamId) || steamId == 0ul)
                {
                    continue;
                }

                // Raw names are used here without NormalizeSteamPersonaName, and a blank name
                // falls back to the decimal id.
                string name = getPersonaName?.Invoke(null, new[] { steamIdObject }) as string;
                SteamFriendPresence presence = GetFriendPresence(steamId);
                yield return new SteamFriendInfo
                {
                    SteamId = steamId,
                    Name = string.IsNullOrWhiteSpace(name) ? steamId.ToString(System.Globalization.CultureInfo.InvariantCulture) : name,
                    Presence = presence
                };
            }
        }

        /// <summary>
        /// Finds the enum value by either member name. When neither exists, the raw value 4 is
        /// converted into the enum type.
        /// </summary>
        private static object GetFriendFlagImmediate()
        {
            System.Type enumType = FindSteamworksType("Steamworks.EFriendFlags");
            if (enumType == null)
            {
                return null;
            }

            string[] names = { "k_EFriendFlagImmediate", "Immediate" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    if (System.Enum.IsDefined(enumType, names[i]))
                    {
                        return System.Enum.Parse(enumType, names[i]);
                    }
                }
                catch
                {
                }
            }

            return System.Enum.ToObject(enumType, 4);
        }

        private static MethodInfo GetSteamFriendsMethod(System.Type steamFriendsType, string methodName, int parameterCount)
        {
            MethodInfo[] methods = steamFriendsType?.GetMethods(BindingFlags.Public | BindingFlags.Static);
            return methods?.FirstOrDefault(method => string.Equals(method.Name, methodName, System.StringComparison.Ordinal)
                && method.GetParameters().Length == parameterCount);
        }

        /// <summary>
        /// Calls GetFriendGamePlayed(CSteamID, out FriendGameInfo_t); after Invoke, the default
        /// struct in invokeArgs[1] is replaced by the filled one. Returns false when the call
        /// returns anything but true, or when it throws, which is logged.
        /// </summary>
        private static bool TryQueryFriendGameInfo(
            object steam,
            System.Type cSteamIdType,
            System.Type steamFriendsType,
            out object gameInfo)
        {
            gameInfo = null;
            try
            {
                System.Type friendGameInfoType = FindSteamworksType("Steamworks.FriendGameInfo_t");
                if (steam == null || cSteamIdType == null || steamFriendsType == null || friendGameInfoType == null)
                {
                    return false;
                }

                MethodInfo method = GetFriendGamePlayedMethod(steamFriendsType, cSteamIdType, friendGameInfoType);
                if (method == null)
                {
                    return false;
                }

                object[] invokeArgs = { steam, System.Activator.CreateInstance(friendGameInfoType) };
                object result = method.Invoke(null, invokeArgs);
                if (!(result is bool success) || !success)
                {
                    return false;
                }

                gameInfo = invokeArgs[1];
                return gameInfo != null;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Friend Game] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// GetFriendPersonaState is looked up by its exact CSteamID signature; when it is missing,
        /// the null result is formatted as "-".
        /// </summary>
        private static string QueryPersonaState(System.Type steamFriendsType, System.Type cSteamIdType, object steam)
        {
            MethodInfo method = steamFriendsType.GetMethod("GetFriendPersonaState",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { cSteamIdType },
                null);
            return FormatPersonaState(method?.Invoke(null, new[] { steam }));
        }

        /// <summary>
        /// Reduces an enum value to readable words: it keeps the text after the last dot, drops a
        /// k_EPersonaState prefix, then splits at case changes. Example:
        /// k_EPersonaStateLookingToPlay becomes "Looking To Play", while null or blank gives "-".
        /// </summary>
        private static string FormatPersonaState(object state)
        {
            if (state == null)
            {
                return "-";
            }

            string value = state.ToString();
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            int enumSeparator = value.LastIndexOf('.');
            if (enumSeparator >= 0 && enumSeparator + 1 < value.Length)
            {
                value = value.Substring(enumSeparator + 1);
            }

            if (value.StartsWith("k_EPersonaState", System.StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("k_EPersonaState".Length);
            }

            return SplitPascalCase(value);
        }

        /// <summary>
        /// Any state other than "-", Offline, Unknown or Invisible counts as online, so formatted
        /// states such as Away or Looking To Play are online.
        /// </summary>
        private static bool IsOnlinePersonaState(string state)
        {
            if (string.IsNullOrWhiteSpace(state) || state == "-")
            {
                return false;
            }

            return !state.Equals("Offline", System.StringComparison.OrdinalIgnoreCase)
                && !state.Equals("Unknown", System.StringComparison.OrdinalIgnoreCase)
                && !state.Equals("Invisible", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the overload whose parameters are exactly CSteamID and a by-ref FriendGameInfo_t,
        /// which is the shape TryQueryFriendGameInfo invokes.
        /// </summary>
        private static MethodInfo GetFriendGamePlayedMethod(
            System.Type steamFriendsType,
            System.Type cSteamIdType,
            System.Type friendGameInfoType)
        {
            return steamFriendsType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(method => string.Equals(method.Name, "GetFriendGamePlayed", System.StringComparison.Ordinal))
                .Select(method => new { method, parameters = method.GetParameters() })
                .Where(item => item.parameters.Length == 2
                    && item.parameters[0].ParameterType == cSteamIdType
                    && item.parameters[1].ParameterType == friendGameInfoType.MakeByRefType())
                .Select(item => item.method)
                .FirstOrDefault();
        }

        /// <summary>
        /// False when the game id field is missing or its app id differs from PeakSteamAppId.
        /// </summary>
        private static bool IsPeakGameInfo(object gameInfo)
        {
            return TryGetGameAppId(GetFieldValue(gameInfo, "m_gameID"), out uint appId)
                && appId == PeakSteamAppId;
        }

        /// <summary>
        /// Prefers an AppID method on the game id object. Only if that result does not convert does
        /// it fall back to the packed m_GameID field.
        /// </summary>
        private static bool TryGetGameAppId(object gameId, out uint appId)
        {
            appId = 0u;
            if (gameId == null)
            {
                return false;
            }

            MethodInfo method = gameId.GetType().GetMethod("AppID",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object methodAppId = method?.Invoke(gameId, null);
            if (TryConvertAppId(methodAppId, out appId))
            {
                return true;
            }

            object fieldValue = GetFieldValue(gameId, "m_GameID");
            if (!TryConvertUInt64(fieldValue, out ulong packedGameId))
            {
                return false;
            }

            // Steam packed GameID: AppID is the low 24 bits.
            appId = (uint)(packedGameId & 0xFFFFFFul);
            // Example: a packed value of 0x01000000002A1B3C masks to 0x2A1B3C. When the masked
            // bits are zero, the method returns false.
            return appId != 0u;
        }

        /// <summary>
        /// Accepts a plain uint, a wrapper struct with a uint m_AppId field, or anything whose text
        /// parses as an unsigned integer.
        /// </summary>
        private static bool TryConvertAppId(object value, out uint appId)
        {
            appId = 0u;
            if (value == null)
            {
                return false;
            }

            if (value is uint unsignedAppId)
            {
                appId = unsignedAppId;
                return true;
            }

            object field = GetFieldValue(value, "m_AppId");
            if (field is uint fieldAppId)
            {
                appId = fieldAppId;
                return true;
            }

            return uint.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out appId);
        }

        /// <summary>
        /// Id 0 gives empty text and PeakSteamAppId gives a fixed label, and neither is cached.
        /// Other ids map through GetKnownSteamAppName or fall back to "App &lt;id&gt;". At the cap,
        /// the cache is emptied before storing, so the 257th distinct id leaves exactly one entry.
        /// </summary>
        private static string ResolveSteamAppName(uint appId)
        {
            if (appId == 0u)
            {
                return string.Empty;
            }

            if (appId == PeakSteamAppId)
            {
                return "PEAK";
            }

            if (AppNameCache.TryGetValue(appId, out string cached))
            {
                return cached;
            }

            string resolved = GetKnownSteamAppName(appId);
            string value = string.IsNullOrEmpty(resolved)
                ? "App " + appId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : resolved;
            if (AppNameCache.Count >= MaximumAppNameCacheEntries)
            {
                AppNameCache.Clear();
            }

            AppNameCache[appId] = value;
            return value;
        }

        /// <summary>
        /// Holds a single fixed id-to-name pair. Every other id returns empty, which
        /// ResolveSteamAppName turns into "App &lt;id&gt;".
        /// </summary>
        private static string GetKnownSteamAppName(uint appId)
        {
            return appId == 3241660u ? "R.E.P.O." : string.Empty;
        }

        /// <summary>
        /// Reports true once the overlay call returns without throwing; it does not check whether
        /// the overlay actually opened.
        /// </summary>
        private static bool ActivateGameOverlayToUser(string dialog, ulong steamId)
        {
            try
            {
                System.Type cSteamIdType = FindSteamworksType("Steamworks.CSteamID");
                System.Type steamFriends = FindSteamworksType("Steamworks.SteamFriends");
                if (cSteamIdType == null || steamFriends == null)
                {
                    return false;
                }

                object steam = System.Activator.CreateInstance(cSteamIdType, new object[] { steamId });
                if (steam == null)
                {
                    return false;
                }

                MethodInfo method = steamFriends.GetMethod("ActivateGameOverlayToUser",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(string), cSteamIdType },
                    null);
                if (method == null)
                {
                    return false;
                }

                method.Invoke(null, new object[] { dialog, steam });
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Overlay] " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Runs only when the cache already holds maximumEntries items, and removes the one entry
        /// with the smallest timestamp by a linear scan. Example: with 512 entries and a cap of
        /// 512, one entry is removed, leaving 511, and the following insert brings the count back
        /// to 512.
        /// </summary>
        private static void EvictOldest<TKey, TValue>(
            Dictionary<TKey, TValue> cache,
            int maximumEntries,
            System.Func<TValue, float> checkedAt)
        {
            if (cache.Count < maximumEntries)
            {
                return;
            }

            TKey oldestKey = default;
            float oldestTime = float.MaxValue;
            bool foundKey = false;
            foreach (KeyValuePair<TKey, TValue> entry in cache)
            {
                float time = checkedAt(entry.Value);
                if (!foundKey || time < oldestTime)
                {
                    oldestKey = entry.Key;
                    oldestTime = time;
                    foundKey = true;
                }
            }

            if (foundKey)
            {
                cache.Remove(oldestKey);
            }
        }

        /// <summary>
        /// Reads SteamUser.GetSteamID() and returns true only for a nonzero converted id; failures
        /// are logged and return false.
        /// </summary>
        public static bool TryGetLocalSteamId(out ulong steamId)
        {
            steamId = 0UL;
            try
            {
                System.Type steamUser = FindSteamworksType("Steamworks.SteamUser");
                if (steamUser == null)
                {
                    return false;
                }

                MethodInfo method = steamUser.GetMethod("GetSteamID",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    System.Type.EmptyTypes,
                    null);
                if (method == null)
                {
                    return false;
                }

                return TryConvertSteamId(method.Invoke(null, null), out steamId) && steamId != 0ul;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Steam Local ID] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns fallback when the method is missing, returns null, or gives a result that cannot
        /// convert to int. Exceptions from the call itself are not caught here.
        /// </summary>
        private static int InvokeSteamInt(System.Type type, string methodName, System.Type[] parameterTypes, object[] args, int fallback)
        {
            object result = InvokeSteamStatic(type, methodName, parameterTypes, args);
            if (result == null)
            {
                return fallback;
            }

            try
            {
                return System.Convert.ToInt32(result, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Resolves a public static method by exact parameter types on every call. A missing method
        /// gives null rather than an exception, while an exception thrown by the invoked method
        /// propagates.
        /// </summary>
        private static object InvokeSteamStatic(System.Type type, string methodName, System.Type[] parameterTypes, object[] args)
        {
            if (type == null || string.IsNullOrWhiteSpace(methodName))
            {
                return null;
            }

            MethodInfo method = type.GetMethod(methodName,
                BindingFlags.Public | BindingFlags.Static,
                null,
                parameterTypes,
                null);
            return method?.Invoke(null, args);
        }

        /// <summary>
        /// Inserts a space before an uppercase letter that follows a lowercase one, so runs of
        /// capitals stay together. Example: LookingToTrade becomes "Looking To Trade", and ABCd is
        /// unchanged.
        /// </summary>
        private static string SplitPascalCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            List<char> chars = new List<char>(value.Length + 4);
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (i > 0 && char.IsUpper(current) && char.IsLower(value[i - 1]))
                {
                    chars.Add(' ');
                }

                chars.Add(current);
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// Passes a value that already is a CSteamID through unchanged. Anything else must convert
        /// to a nonzero ulong and is wrapped in a new CSteamID.
        /// </summary>
        private static bool EnsureSteamIdObject(object value, System.Type cSteamIdType, out object steamIdObject)
        {
            steamIdObject = null;
            if (cSteamIdType == null)
            {
                return false;
            }

            if (value != null && cSteamIdType.IsInstanceOfType(value))
            {
                steamIdObject = value;
                return true;
            }

            return TryConvertSteamId(value, out ulong steamId)
                && steamId != 0ul
                && TryCreateSteamIdObject(steamId, cSteamIdType, out steamIdObject);
        }

        /// <summary>
        /// Any failure in the CSteamID constructor, including a missing ulong constructor, returns
        /// false instead of throwing.
        /// </summary>
        private static bool TryCreateSteamIdObject(ulong steamId, System.Type cSteamIdType, out object steamIdObject)
        {
            steamIdObject = null;
            if (steamId == 0ul || cSteamIdType == null)
            {
                return false;
            }

            try
            {
                steamIdObject = System.Activator.CreateInstance(cSteamIdType, new object[] { steamId });
                return steamIdObject != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries a direct ulong or uint, then an m_SteamID field, then the value's own text. A zero
        /// result still returns true, so callers check for nonzero themselves.
        /// </summary>
        private static bool TryConvertSteamId(object value, out ulong steamId)
        {
            steamId = 0UL;
            if (value == null)
            {
                return false;
            }

            if (TryConvertUInt64(value, out ulong converted))
            {
                steamId = converted;
                return true;
            }

            try
            {
                object field = GetFieldValue(value, "m_SteamID");
                if (field != null
                    && ulong.TryParse(field.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out steamId))
                {
                    return true;
                }
            }
            catch
            {
            }

            return ulong.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out steamId);
        }

        /// <summary>
        /// Other types are converted through their text with NumberStyles.Integer, so negative
        /// numbers fail for ulong and return false.
        /// </summary>
        private static bool TryConvertUInt64(object value, out ulong result)
        {
            result = 0UL;
            if (value is ulong unsignedLong)
            {
                result = unsignedLong;
                return true;
            }

            if (value is uint unsignedInt)
            {
                result = unsignedInt;
                return true;
            }

            return value != null
                && ulong.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Looks up public and non-public instance fields; a null target or a missing field gives
        /// null.
        /// </summary>
        private static object GetFieldValue(object target, string name)
        {
            FieldInfo field = target?.GetType().GetField(name, InstanceFlags);
            return field == null ? null : field.GetValue(target);
        }

        /// <summary>
        /// Reads a property the same way GetFieldValue reads a field, with the same flags and null
        /// handling.
        /// </summary>
        private static object GetPropertyValue(object target, string name)
        {
            PropertyInfo property = target?.GetType().GetProperty(name, InstanceFlags);
            return property == null ? null : property.GetValue(target, null);
        }

        /// <summary>
        /// Resolves a type by full name, first through Type.GetType and then by scanning every
        /// loaded assembly, skipping assemblies that throw. Only hits are cached. A miss repeats
        /// the full scan on every call, so a type whose assembly loads later can still be found.
        /// </summary>
        private static System.Type FindSteamworksType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            if (SteamworksTypeCache.TryGetValue(fullName, out System.Type cached))
            {
                return cached;
            }

            System.Type type = System.Type.GetType(fullName);
            if (type != null)
            {
                SteamworksTypeCache[fullName] = type;
                return type;
            }

            foreach (Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    type = assembly.GetType(fullName);
                    if (type != null)
                    {
                        SteamworksTypeCache[fullName] = type;
                        return type;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Static caches shared by every caller: presence and lobby info are capped through
        /// EvictOldest, app names are cleared at their cap, and type lookups never expire.
        /// </summary>
        private static readonly Dictionary<ulong, SteamFriendPresence> PresenceCache = new Dictionary<ulong, SteamFriendPresence>();
        private static readonly Dictionary<ulong, SteamLobbyInfoCacheEntry> LobbyInfoCache =
            new Dictionary<ulong, SteamLobbyInfoCacheEntry>();
        private static readonly Dictionary<uint, string> AppNameCache = new Dictionary<uint, string>();
        private static readonly Dictionary<string, System.Type> SteamworksTypeCache =
            new Dictionary<string, System.Type>(System.StringComparer.Ordinal);
        private static readonly System.Collections.Generic.List<SteamFriendInfo> FriendsCache = new System.Collections.Generic.List<SteamFriendInfo>();
        /// <summary>
        /// Starts far in the past, so the first GetFriends call always queries Steam, since
        /// unscaledTime starts near zero.
        /// </summary>
        private static float _friendsCacheAt = -999f;

        /// <summary>
        /// Lobby snapshot returned by the lobby info readers. PlayerCount -1 means unknown and
        /// PlayerLimit 0 means no known limit. After a successful read, string fields are empty
        /// where the lobby data has no value.
        /// </summary>
        public struct SteamLobbyInfo
        {
            private const string EmptyRunId = "00000000-0000-0000-0000-000000000000";

            public ulong LobbyId;
            public int PlayerCount;
            public int PlayerLimit;
            public ulong OwnerSteamId;
            public string OwnerName;
            public string Region;
            public string Place;
            public string Biome;
            public string Level;
            public string Ascent;
            public string MetadataSummary;
            public bool IsCurrentLobby;
            public string GameVersion;
            public string Scene;
            public string RunId;
            /// <summary>
            /// Returns -1 when the limit or count is unknown, otherwise the remaining room clamped
            /// at zero. Example: limit 4 and count 3 give 1, while count 5 gives 0.
            /// </summary>
            public int FreeSlots
            {
                get
                {
                    if (PlayerLimit <= 0 || PlayerCount < 0)
                    {
                        return -1;
                    }

                    return System.Math.Max(0, PlayerLimit - PlayerCount);
                }
            }
            /// <summary>
            /// A lobby counts as in a run if it has a run id other than EmptyRunId, with spaces and
            /// braces trimmed, or a scene name containing Island or Level_ in any case.
            /// </summary>
            public bool IsInRun => HasActiveRunId || IsGameplayScene;
            public bool HasActiveRunId =>
                !string.IsNullOrWhiteSpace(RunId)
                && RunId.Trim().Trim('{', '}') != EmptyRunId;
            private bool IsGameplayScene => !string.IsNullOrWhiteSpace(Scene)
                && (Scene.Trim().IndexOf("Island", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || Scene.Trim().IndexOf("Level_", System.StringComparison.OrdinalIgnoreCase) >= 0);
            public bool HasRegion => !string.IsNullOrWhiteSpace(Region);
            /// <summary>
            /// Example: count 2 and limit 4 give "2 / 4", count -1 and limit 4 give "Unknown / 4",
            /// and count 2 with limit 0 gives "2".
            /// </summary>
            public string PlayerCountText
            {
                get
                {
                    string count = PlayerCount < 0
                        ? "Unknown"
                        : PlayerCount.ToString(CultureInfo.InvariantCulture);
                    return PlayerLimit <= 0
                        ? count
                        : count + " / " + PlayerLimit.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Valid is stored beside Info, so failed lookups are cached too and return false without a
        /// Steam call until the entry expires.
        /// </summary>
        private struct SteamLobbyInfoCacheEntry
        {
            public float CheckedAt;
            public bool Valid;
            public SteamLobbyInfo Info;
        }

        public struct SteamFriendPresence
        {
            public bool HasSteamId;
            public float CheckedAt;
            public bool IsOnline;
            public bool IsInGame;
            public bool IsInPeak;
            public bool IsJoinable;
            public ulong LobbyId;
            public uint AppId;
            public string PersonaState;
            public string AppName;
            /// <summary>
            /// Empty has PersonaState "-" and every flag false. Because the struct is a value type,
            /// assigning it gives each caller its own copy to fill in.
            /// </summary>
            public static readonly SteamFriendPresence Empty = new SteamFriendPresence { PersonaState = "-" };

            /// <summary>
            /// Checks in order and returns "-" when not in a game, the fixed label for the
            /// PeakSteamAppId game, the resolved app name, or a fallback built from the id.
            /// </summary>
            public string GameText
            {
                get
                {
                    if (!IsInGame)
                    {
                        return "-";
                    }

                    if (IsInPeak)
                    {
                        return "PEAK";
                    }

                    if (!string.IsNullOrWhiteSpace(AppName))
                    {
                        return AppName;
                    }

                    return AppId == 0u ? "In game" : "App " + AppId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        public struct SteamFriendInfo
        {
            public ulong SteamId;
            public string Name;
            public SteamFriendPresence Presence;
        }
    }
}
