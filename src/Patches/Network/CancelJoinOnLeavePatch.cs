using HarmonyLib;
using Steamworks;

namespace TelvaRen.Patches.Network
{
    // Leaving the current game cancels any pending join, unless the leave is
    // itself part of a join.
    [HarmonyPatch(typeof(Player), nameof(Player.LeaveCurrentGame))]
    internal static class CancelJoinOnLeavePatch
    {
        private static void Prefix()
        {
            // A leave started by the coordinator as part of a join must not cancel that same join.
            if (Runtime.Network.SteamLobbyJoinCoordinator.IsLeavingForJoin)
                return;

            Runtime.Player.SteamPlayerActions.CancelPendingJoin();
            Peak.Network.NetworkingUtilities.EnteringRoom = false;
        }
    }

    // Swallows the lobby-enter callback of a cancelled join and leaves the
    // Steam lobby if it was entered anyway.
    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.OnLobbyEnter))]
    internal static class IgnoreCancelledSteamJoinPatch
    {
        private static bool Prefix(LobbyEnter_t param)
        {
            LobbyEnter_t enter = param;
            if (!Runtime.Network.SteamLobbyJoinCoordinator.IsCancelledLobby(
                    enter.m_ulSteamIDLobby))
            {
                return true;
            }

            // Only a successful enter puts the client in the Steam lobby, so LeaveLobby is needed
            // only then.
            if ((EChatRoomEnterResponse)enter.m_EChatRoomEnterResponse
                == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                SteamMatchmaking.LeaveLobby(new CSteamID(enter.m_ulSteamIDLobby));
            }
            return false;
        }
    }

    // Steam invites are routed through the join coordinator instead of the
    // original handler.
    [HarmonyPatch(typeof(Peak.Network.SteamLobbyAPI), nameof(Peak.Network.SteamLobbyAPI.OnLobbyJoinRequested))]
    internal static class SteamLobbyApiOnLobbyJoinRequestedPatch
    {
        private static bool Prefix(GameLobbyJoinRequested_t param)
        {
            ulong lobbyId = param.m_steamIDLobby.m_SteamID;
            // A zero lobby id is left to the original handler.
            if (lobbyId == 0ul)
                return true;

            Runtime.Network.SteamLobbyJoinCoordinator.RequestJoin(
                lobbyId,
                Runtime.Network.SteamJoinSource.SteamInvite);
            return false;
        }
    }

    // Other lobby joins are routed through the join coordinator unless a
    // controlled join is bypassing it.
    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.TryJoinLobby))]
    internal static class SteamLobbyHandlerTryJoinLobbyPatch
    {
        private static bool Prefix(CSteamID lobbyID)
        {
            // While the bypass is active, the coordinator's own TryJoinLobby calls pass through.
            // Otherwise they would be routed straight back to it.
            if (Runtime.Network.SteamLobbyJoinCoordinator.BypassActive)
                return true;

            ulong lobbyId = lobbyID.m_SteamID;
            if (lobbyId == 0ul)
                return true;

            // Leave lobbies watched by the join status monitor to the original path.
            if (!Photon.Pun.PhotonNetwork.InRoom
                && Features.Actions.SteamLobbyJoinStatusRuntime.IsMonitoringLobby(lobbyId))
            {
                return true;
            }

            Runtime.Network.SteamLobbyJoinCoordinator.RequestJoin(
                lobbyId,
                Runtime.Network.SteamJoinSource.GameTryJoin);
            return false;
        }
    }
}
