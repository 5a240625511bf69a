/*
 * After a Photon room is joined, looks up the Steam lobby tied to that room's name and, if one is
 * found, stores the pair in RoomCodeLobbyDirectory.
 */
using HarmonyLib;
using Photon.Pun;

namespace TelvaRen.Patches.Network
{
    // Records the Steam lobby of a room joined through a room code.
    [HarmonyPatch(typeof(NetworkConnector), nameof(NetworkConnector.OnJoinedRoom))]
    internal static class CurrentRoomLobbyInfoPatch
    {
        private static void Postfix()
        {
            // CurrentRoom may be null, and in that case nothing is recorded.
            string roomName = PhotonNetwork.CurrentRoom?.Name;
            if (roomName != null
                && Runtime.Network.RoomCodeJoinRuntime.TryGetCurrentLobbyId(
                    roomName,
                    out ulong lobbyId))
            {
                Runtime.Network.RoomCodeLobbyDirectory.Remember(lobbyId, roomName);
            }
        }
    }
}
