/*
 * Sends the client back to the title screen through NetworkSessionRecovery when it is kicked, or
 * when a Photon create, join or random join fails. Each call passes a reason string and true. A
 * JoinRoom prefix also refuses a blank room name: it pushes an error notification, recovers the
 * same way and makes JoinRoom return false without running the original.
 */
using HarmonyLib;
using Photon.Pun;

namespace TelvaRen.Patches.Network
{
    /// <summary>
    /// Patched by method name. The postfix runs after the state's own Enter has finished.
    /// </summary>
    [HarmonyPatch(typeof(KickedState), "Enter")]
    internal static class KickedStateRecoveryPatch
    {
        private static void Postfix()
        {
            Runtime.Network.NetworkSessionRecovery.RecoverToTitle("kicked from room", true);
        }
    }

    [HarmonyPatch(typeof(NetworkConnector), "OnCreateRoomFailed")]
    internal static class NetworkConnectorCreateFailureRecoveryPatch
    {
        private static void Postfix(short returnCode, string message)
        {
            // A null message becomes empty. For example, code 5 with a null message gives "Photon
            // create room failed 5: ".
            Runtime.Network.NetworkSessionRecovery.RecoverToTitle(
                "Photon create room failed " + returnCode + ": " + (message ?? string.Empty),
                true);
        }
    }

    [HarmonyPatch(typeof(NetworkConnector), "OnJoinRoomFailed")]
    internal static class NetworkConnectorJoinFailureRecoveryPatch
    {
        private static void Postfix(short returnCode, string message)
        {
            Runtime.Network.NetworkSessionRecovery.RecoverToTitle(
                "Photon join failed " + returnCode + ": " + (message ?? string.Empty),
                true);
        }
    }

    [HarmonyPatch(typeof(NetworkConnector), "OnJoinRandomFailed")]
    internal static class NetworkConnectorJoinRandomFailureRecoveryPatch
    {
        private static void Postfix(short returnCode, string message)
        {
            Runtime.Network.NetworkSessionRecovery.RecoverToTitle(
                "Photon random join failed " + returnCode + ": " + (message ?? string.Empty),
                true);
        }
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.JoinRoom),
        new[] { typeof(string), typeof(string[]) })]
    internal static class PhotonJoinRoomValidatePatch
    {
        private static bool Prefix(string roomName, ref bool __result)
        {
            // Whitespace-only names count as blank, so "  " is blocked just as null is.
            if (!string.IsNullOrWhiteSpace(roomName))
                return true;

            // Setting __result to false tells the caller that the join did not start.
            __result = false;
            Plugin.Log?.LogWarning(
                "[Room Join] Blocked join attempt with empty/null room name — returning to title screen.");
            UI.NotificationSystem.Push(
                "Room Join Failed",
                "Received an empty room code. Returning to main menu.",
                UI.NotificationKind.Error);
            ReturnToTitle();
            return false;
        }

        private static void ReturnToTitle()
        {
            Runtime.Network.NetworkSessionRecovery.RecoverToTitle("empty Photon room name", true);
        }
    }
}
