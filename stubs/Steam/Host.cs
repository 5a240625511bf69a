// Stand-in for Steamworks.NET (SteamMatchmaking): the lobby creation that the Host page's More Scouts patch raises
// (one log line).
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
    }
}
