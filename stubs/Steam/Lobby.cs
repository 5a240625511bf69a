// Stand-in for Steamworks.NET: Steam matchmaking lobbies (SteamMatchmaking), the lobby callbacks and their result
// types, and Callback<T>. Lobbies are what the host (GameHost's lobby lines, or a test) puts in SteamLobbyHost; the
// stand-in answers from them and logs every call that would reach Steam.
using UnityEngine;

namespace Steamworks
{
    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5,
        k_EChatRoomEnterResponseBanned = 6,
        k_EChatRoomEnterResponseLimited = 7,
        k_EChatRoomEnterResponseClanDisabled = 8,
        k_EChatRoomEnterResponseCommunityBan = 9,
        k_EChatRoomEnterResponseMemberBlockedYou = 10,
        k_EChatRoomEnterResponseYouBlockedMember = 11,
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    /// <summary>A registered Steam callback; SteamLobbyHost raises it as Steam's callback pump would.</summary>
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> Registered = new();
        private DispatchDelegate _func;

        static Callback() => StandInEngine.Resetting += Registered.Clear;

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T> { _func = func };
            Registered.Add(callback);
            return callback;
        }

        public void Dispose() => Registered.Remove(this);

        internal static void Raise(T param)
        {
            foreach (var callback in Registered.ToList()) callback._func?.Invoke(param);
        }
    }

    public static partial class SteamMatchmaking
    {
        public static void JoinLobby(CSteamID steamIDLobby) => Debug.Log("Steam: JoinLobby " + steamIDLobby);

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            Debug.Log("Steam: LeaveLobby " + steamIDLobby);
            if (SteamLobbyHost.CurrentLobby == steamIDLobby.m_SteamID) SteamLobbyHost.CurrentLobby = 0;
        }

        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            Debug.Log("Steam: RequestLobbyData " + steamIDLobby);
            return steamIDLobby.IsValid();
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => SteamLobbyHost.Find(steamIDLobby)?.Members ?? 0;
        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => SteamLobbyHost.Find(steamIDLobby)?.MemberLimit ?? 0;
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => new(SteamLobbyHost.Find(steamIDLobby)?.Owner ?? 0);
        public static int GetLobbyDataCount(CSteamID steamIDLobby) => SteamLobbyHost.Find(steamIDLobby)?.Data.Count ?? 0;

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            SteamLobbyHost.Find(steamIDLobby)?.Data.GetValueOrDefault(pchKey) ?? string.Empty;

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            Debug.Log("Steam: SetLobbyJoinable " + steamIDLobby + " " + bLobbyJoinable);
            return SteamLobbyHost.Find(steamIDLobby) != null;
        }

        public static bool InviteUserToLobby(CSteamID steamIDLobby, CSteamID steamIDInvitee)
        {
            Debug.Log("Steam: InviteUserToLobby " + steamIDLobby + " " + steamIDInvitee);
            return SteamLobbyHost.Find(steamIDLobby) != null;
        }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            Debug.Log("Steam: SetLobbyMemberLimit " + steamIDLobby + " " + cMaxMembers);
            var lobby = SteamLobbyHost.Find(steamIDLobby);
            if (lobby != null) lobby.MemberLimit = cMaxMembers;
            return lobby != null;
        }
    }

    /// <summary>One Steam lobby as the host describes it.</summary>
    public sealed class StandInLobby
    {
        public ulong Id;
        public ulong Owner;
        public int Members;
        public int MemberLimit;
        public Dictionary<string, string> Data = new();
    }

    /// <summary>
    /// The host's side of Steam lobbies: the lobbies Steam knows, the one the local user is in, and the callbacks Steam
    /// raises. Only GameHost lines and tests call it.
    /// </summary>
    public static class SteamLobbyHost
    {
        public static readonly Dictionary<ulong, StandInLobby> Lobbies = new();
        public static ulong CurrentLobby { get; set; }

        static SteamLobbyHost() => StandInEngine.Resetting += () => { Lobbies.Clear(); CurrentLobby = 0; };

        public static StandInLobby Find(CSteamID id) => Lobbies.GetValueOrDefault(id.m_SteamID);

        public static StandInLobby Add(ulong id, ulong owner, int members, int memberLimit)
        {
            var lobby = new StandInLobby { Id = id, Owner = owner, Members = members, MemberLimit = memberLimit };
            Lobbies[id] = lobby;
            return lobby;
        }

        /// <summary>Steam answers a lobby-data request: LobbyDataUpdate_t for the lobby.</summary>
        public static void RaiseLobbyData(ulong id) =>
            Callback<LobbyDataUpdate_t>.Raise(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDMember = id, m_bSuccess = (byte)(Lobbies.ContainsKey(id) ? 1 : 0) });

        /// <summary>A member of the current lobby sends a chat message (LobbyChatMsg_t).</summary>
        public static void RaiseLobbyChat(ulong user) =>
            Callback<LobbyChatMsg_t>.Raise(new LobbyChatMsg_t { m_ulSteamIDLobby = CurrentLobby, m_ulSteamIDUser = user });

        /// <summary>Steam reports the result of entering a lobby: LobbyEnter_t; on success it is the current lobby.</summary>
        public static void RaiseLobbyEnter(ulong id, EChatRoomEnterResponse response)
        {
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) CurrentLobby = id;
            Callback<LobbyEnter_t>.Raise(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)response });
        }
    }
}
