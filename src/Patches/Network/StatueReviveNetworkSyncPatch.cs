/*
 * Hooks the revive RPC and, for statue revives of this client's own character, schedules a
 * LocalNetworkStateResync. IsLocalCharacter tries progressively broader checks and accepts the
 * first one that confirms the character is local.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Patches.Network
{
    // After a statue revive of the local character, schedule a resync of its
    // network state.
    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition))]
    internal static class StatueReviveNetworkSyncPatch
    {
        private static void Postfix(
            Character __instance,
            Vector3 position,
            bool applyStatus,
            int statueSegment)
        {
            // Negative statue segments are ignored, as are revives of other players' characters.
            if (statueSegment < 0 || !IsLocalCharacter(__instance))
                return;

            Runtime.Network.LocalNetworkStateResync.Schedule("statue revive");
        }

        private static bool IsLocalCharacter(Character character)
        {
            if (!character)
                return false;

            Character local = Character.localCharacter;
            if (local && local == character)
                return true;

            // An exception from IsLocal is swallowed, and the PhotonView checks below then decide.
            try
            {
                if (character.IsLocal)
                    return true;
            }
            catch { }

            // Falls back to a PhotonView on the object or its children when refs provides none.
            PhotonView view = character.refs?.view;
            if (!view)
            {
                view = character.GetComponent<PhotonView>()
                    ?? character.GetComponentInChildren<PhotonView>();
            }

            return view && view.IsMine;
        }
    }
}
