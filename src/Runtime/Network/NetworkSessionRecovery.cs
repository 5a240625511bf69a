using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Runtime.Network;

/// <summary>
/// Sends the client back to the title screen after a kick, a failed create or join, or a failed
/// Steam join, so it is never left half inside a room. One recovery runs at a time: while it runs,
/// further requests are only logged and the join flows keep their hands off the connection.
/// </summary>
public static class NetworkSessionRecovery
{
    /// <summary>
    /// Real seconds a recovery counts as running, long enough for the game to leave the room and
    /// load the title scene.
    /// </summary>
    private const float RecoveryWindowSeconds = 5f;

    private static float _recoveringUntil = float.NegativeInfinity;

    public static bool IsRecovering => Time.realtimeSinceStartup < _recoveringUntil;

    public static void RecoverToTitle(string reason, bool notify)
    {
        if (IsRecovering)
        {
            Plugin.Log?.LogInfo("[Session Recovery] Already returning to the title screen; " + reason);
            return;
        }

        // Marked first, so the leave below and the patches it runs see a recovery in progress.
        _recoveringUntil = Time.realtimeSinceStartup + RecoveryWindowSeconds;
        Plugin.Log?.LogWarning("[Session Recovery] Returning to the title screen: " + reason);
        if (notify)
            NotificationSystem.Push("Session Recovery", "Returning to the main menu: " + reason, NotificationKind.Warning);

        try
        {
            // Pending joins would otherwise pull the client into another room after the leave.
            SteamLobbyJoinCoordinator.Cancel("session recovery: " + reason);
            RoomCodeJoinRuntime.Cancel();
            Peak.Network.NetworkingUtilities.EnteringRoom = false;
            // The game's own leave: it leaves the Photon room and the Steam lobby and loads the
            // title scene.
            global::Player.LeaveCurrentGame();
        }
        catch (System.Exception exception)
        {
            Plugin.Log?.LogWarning("[Session Recovery] Could not return to the title screen: " +
                exception.GetBaseException().Message);
        }
    }
}
