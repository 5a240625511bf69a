using HarmonyLib;

namespace TelvaRen.Patches.Network
{
    // When lobby info moves the connection into a specific room join, the lobby
    // is remembered under the requested room name.
    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.HandleMessage))]
    internal static class RoomCodeLobbyInfoPatch
    {
        /// <summary>
        /// Captures the state before HandleMessage so the postfix can tell whether this message
        /// replaced it.
        /// </summary>
        private static void Prefix(out ConnectionState __state)
        {
            __state = GameHandler.GetService<ConnectionService>().StateMachine.CurrentState;
        }

        private static void Postfix(
            SteamLobbyHandler.MessageType messageType,
            Steamworks.CSteamID lobbyID,
            ConnectionState __state)
        {
            // Only record when this message changed the connection state.
            ConnectionState currentState =
                GameHandler.GetService<ConnectionService>().StateMachine.CurrentState;

            // Uses ReferenceEquals, so a new state object counts as a change even when it has the
            // same type.
            if (messageType != SteamLobbyHandler.MessageType.LobbyInfo
                || ReferenceEquals(currentState, __state))
            {
                return;
            }

            if (currentState is JoinSpecificRoomState requested)
            {
                Runtime.Network.RoomCodeLobbyDirectory.Remember(
                    lobbyID.m_SteamID,
                    requested.RoomName);
            }
        }
    }
}
