/*
 * Prefix on PlayerConnectionLog's left-room handler. When ProtectionKickRegistry yields an entry
 * for the leaving actor number, a kick notice with the stored name and reason is pushed, and
 * returning false skips the vanilla leave message. In every other case, including a null player,
 * the original runs.
 */
using HarmonyLib;
using TelvaRen.Features.Self;
using TelvaRen.UI;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.Patches.Network;

using Player = Photon.Realtime.Player;

[HarmonyPatch(typeof(PlayerConnectionLog))]
internal static class PlayerConnectionLogKickPatch
{
    [HarmonyPatch("OnPlayerLeftRoom", MethodType.Normal)]
    [HarmonyPrefix]
    private static bool Prefix(Player newPlayer)
    {
        if (newPlayer is null)
        {
            return true;
        }

        if (!ProtectionKickRegistry.TryConsume(
                newPlayer.ActorNumber,
                out string characterName,
                out string reason))
        {
            return true;
        }

        GameNotificationText.Push($"{characterName} has been kicked! Reason: {reason}");
        return false;
    }
}
