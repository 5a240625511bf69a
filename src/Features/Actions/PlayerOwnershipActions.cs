/*
 * Sends a host-only kick for the player who controls a given character. KickFromLobby runs a chain
 * of checks: it needs a room, a resolvable PhotonView, and a controller with a positive actor
 * number. The target must not be the local player, and the local client must be the master. The
 * first failing check shows a warning and stops. Otherwise PlayerHandler.Kick receives the
 * controller's actor number.
 */
using Photon.Pun;
using Photon.Realtime;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Actions;

internal static class PlayerOwnershipActions
{
    /// <summary>
    /// Called on every room join, leave and disconnect. KickFromLobby below keeps nothing between
    /// calls, so there is no per-room state to clear.
    /// </summary>
    internal static void ResetRoomState()
    {
    }

    internal static void KickFromLobby(Character character)
    {
        if (!ActionRequirements.RequireRoom("Kick From Lobby")) return;
        var view = ActionTargets.GetCharacterView(character);
        if (!view)
        {
            ActionFeedback.NotifyWarning("Kick From Lobby Failed", "Target PhotonView was not found.");
            return;
        }

        // The actor number checked here is the one passed to PlayerHandler.Kick.
        if (view.Controller == null || view.ControllerActorNr <= 0)
        {
            ActionFeedback.NotifyWarning("Kick From Lobby Failed", "Target Photon controller was not found.");
            return;
        }

        if (view.Controller.IsLocal)
        {
            ActionFeedback.NotifyWarning("Kick From Lobby Failed", "Cannot kick your own local player.");
            return;
        }

        // The host check applies only when LocalPlayer is set. With no local player this condition
        // is false and the kick goes ahead.
        if (!PhotonNetwork.IsMasterClient && PhotonNetwork.LocalPlayer != null)
        {
            ActionFeedback.NotifyWarning("Kick From Lobby Failed", "Only the host can kick players from the lobby.");
            return;
        }

        PlayerHandler.Kick(view.ControllerActorNr);
        // The message confirms only that the request was sent, not that the player has left.
        NotificationSystem.Push("Kick From Lobby", $"Kick request sent for player: {view.Controller.NickName}", NotificationKind.Info);
    }
}
