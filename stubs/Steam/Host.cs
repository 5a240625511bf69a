// Stand-in for Steamworks.NET (SteamMatchmaking): the lobby calls the Host page makes (lock, member limit) and the
// lobby creation its More Scouts patch raises. Each call is one log line; Steam answers yes.
namespace Steamworks
{
    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2, k_ELobbyTypeInvisible = 3 }

    public partial struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
    }

    public static partial class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            UnityEngine.Debug.Log("Steam: CreateLobby " + eLobbyType + " for " + cMaxMembers + " members");
            return default;
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            UnityEngine.Debug.Log("Steam: SetLobbyJoinable " + steamIDLobby + " " + bLobbyJoinable);
            return true;
        }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            UnityEngine.Debug.Log("Steam: SetLobbyMemberLimit " + steamIDLobby + " " + cMaxMembers);
            return true;
        }
    }
}
