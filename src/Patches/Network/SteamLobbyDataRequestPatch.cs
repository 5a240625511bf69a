/*
 * Filters Steam lobby data callbacks before SteamLobbyHandler handles them. The join prefix stores
 * the requested lobby id, and the update prefix lets the original run only for lobby-wide updates
 * whose lobby matches the stored id when joining from a session, or the lobby currently being
 * fetched otherwise.
 */
using HarmonyLib;
using Steamworks;
using Zorro.Core;

namespace TelvaRen.Patches.Network;

[HarmonyPatch(typeof(SteamLobbyHandler))]
internal static class SteamLobbyDataRequestPatch
{
    /// <summary>
    /// TryParse writes 0 when the id string fails to parse, and 0 never passes the session check.
    /// </summary>
    private static ulong _sessionLobbyId;

    [HarmonyPatch("TryJoinLobbyDuringSession", MethodType.Normal)]
    [HarmonyPrefix]
    private static void SessionRequest(string idString)
    {
        ulong.TryParse(idString, out _sessionLobbyId);
    }

    [HarmonyPatch("OnLobbyDataUpdate", MethodType.Normal)]
    [HarmonyPrefix]
    private static bool MatchResponse(
        Steamworks.LobbyDataUpdate_t param,
        bool ____joiningFromSession,
        Optionable<CSteamID> ___m_currentlyFetchingGameVersion)
    {
        LobbyDataUpdate_t response = param;
        Optionable<CSteamID> requestedLobby = ___m_currentlyFetchingGameVersion;

        // Member and lobby ids differ on per-member data updates; those are dropped before the
        // original sees them.
        if (response.m_ulSteamIDMember != response.m_ulSteamIDLobby)
        {
            return false;
        }

        if (____joiningFromSession)
        {
            return _sessionLobbyId != 0 &&
                   response.m_ulSteamIDLobby == _sessionLobbyId;
        }

        if (requestedLobby.IsNone)
        {
            return false;
        }

        CSteamID lobby = requestedLobby.Value;
        return response.m_ulSteamIDLobby == lobby.m_SteamID;
    }
}
