// Stand-in for Steamworks.NET (Steamworks): the local Steam user, friends, persona names, avatars, the overlay and the
// lobby calls the Network > Players, Recent Players, Blacklist and Friends rows make. Friends and persona names are plain
// lists the host fills (GameHost `friend` line, tests); Steam never invents them. Calls that make Steam act are logged.
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public partial struct CSteamID : System.IEquatable<CSteamID>
    {
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();

        // Individual accounts carry account type 1 in bits 52-55 of the 64-bit id.
        public EAccountType GetEAccountType() => (EAccountType)((m_SteamID >> 52) & 0xF);
    }

    public enum EAccountType { k_EAccountTypeInvalid = 0, k_EAccountTypeIndividual = 1 }

    public enum EPersonaState
    {
        k_EPersonaStateOffline = 0, k_EPersonaStateOnline = 1, k_EPersonaStateBusy = 2, k_EPersonaStateAway = 3,
        k_EPersonaStateSnooze = 4, k_EPersonaStateLookingToTrade = 5, k_EPersonaStateLookingToPlay = 6, k_EPersonaStateInvisible = 7
    }

    [System.Flags]
    public enum EFriendFlags { k_EFriendFlagNone = 0, k_EFriendFlagImmediate = 4, k_EFriendFlagAll = 0xFFFF }

    public partial struct AppId_t { public uint m_AppId; public AppId_t(uint value) => m_AppId = value; }

    public partial struct CGameID
    {
        public ulong m_GameID;
        public CGameID(ulong id) => m_GameID = id;
        public AppId_t AppID() => new AppId_t((uint)(m_GameID & 0xFFFFFFul));
    }

    public partial struct FriendGameInfo_t
    {
        public CGameID m_gameID;
        public CSteamID m_steamIDLobby;
    }

    public partial struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
    }

    /// <summary>One friend of the local user, as the host put it in.</summary>
    public sealed class StandInFriend
    {
        public CSteamID Id;
        public string Name;
        public EPersonaState State = EPersonaState.k_EPersonaStateOnline;
        public uint AppId;
        public CSteamID Lobby;
    }

    public static partial class SteamUser
    {
        /// <summary>The local user's id; the host sets it (0 means Steam is not running).</summary>
        public static CSteamID LocalId;
        public static CSteamID GetSteamID() => LocalId;
    }

    public static partial class SteamFriends
    {
        public static readonly List<StandInFriend> Friends = new();
        /// <summary>Persona names of non-friends Steam knows (e.g. players in the same room).</summary>
        public static readonly Dictionary<ulong, string> PersonaNames = new();

        private static StandInFriend Find(CSteamID id) => Friends.Find(friend => friend.Id == id);

        public static string GetPersonaName() => PersonaNames.TryGetValue(SteamUser.LocalId.m_SteamID, out var name) ? name : string.Empty;
        public static int GetFriendCount(EFriendFlags iFriendFlags) => Friends.Count;
        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) => iFriend >= 0 && iFriend < Friends.Count ? Friends[iFriend].Id : CSteamID.Nil;

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            var friend = Find(steamIDFriend);
            if (friend != null) return friend.Name;
            return PersonaNames.TryGetValue(steamIDFriend.m_SteamID, out var name) ? name : "[unknown]";
        }

        public static EPersonaState GetFriendPersonaState(CSteamID steamIDFriend) => Find(steamIDFriend)?.State ?? EPersonaState.k_EPersonaStateOffline;

        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            var friend = Find(steamIDFriend);
            pFriendGameInfo = default;
            if (friend == null || friend.AppId == 0) return false;
            pFriendGameInfo.m_gameID = new CGameID(friend.AppId);
            pFriendGameInfo.m_steamIDLobby = friend.Lobby;
            return true;
        }

        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly) => false;

        /// <summary>No avatars are loaded on the stand-in: 0 means none.</summary>
        public static int GetLargeFriendAvatar(CSteamID steamIDFriend) => 0;

        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID)
            => Debug.Log($"Steam: overlay {pchDialog} for {steamID.m_SteamID}");
    }

    public static partial class SteamMatchmaking
    {
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            Debug.Log($"Steam: lobby {steamIDLobby.m_SteamID} chat message ({cubMsgBody} bytes: {System.Text.Encoding.ASCII.GetString(pvMsgBody, 0, cubMsgBody)})");
            return steamIDLobby.m_SteamID != 0;
        }
    }
}

namespace Steamworks
{
    /// <summary>
    /// The host's side of Steam: the users a session brings (the local user, other players, friends). Only GameHost lines
    /// and tests call it.
    /// </summary>
    public static class SteamHost
    {
        public const uint GameAppId = 3527290u; // the game's Steam app id
        private static ulong _users;

        /// <summary>A Steam user with that persona name (the next individual account id).</summary>
        public static CSteamID NewUser(string name)
        {
            var id = new CSteamID(76561198000000000ul + ++_users);
            SteamFriends.PersonaNames[id.m_SteamID] = name;
            return id;
        }

        /// <summary>A friend of the local user: online, or playing the game in that lobby (0: not in a lobby).</summary>
        public static StandInFriend AddFriend(string name, bool playing = false, ulong lobby = 0)
        {
            var friend = new StandInFriend { Id = NewUser(name), Name = name, AppId = playing ? GameAppId : 0, Lobby = new CSteamID(lobby) };
            SteamFriends.Friends.Add(friend);
            return friend;
        }
    }
}
