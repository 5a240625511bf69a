/*
 * Gates incoming Photon events and network instantiation through CrossplaySceneGuard. When the
 * guard answers false, PhotonNetwork's original method is skipped.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.OnEvent), new[] { typeof(EventData) })]
    internal static class CrossplaySceneDestroyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EventData photonEvent) =>
            Runtime.Network.CrossplaySceneGuard.AllowEvent(photonEvent);
    }

    [HarmonyPatch(
        typeof(PhotonNetwork),
        nameof(PhotonNetwork.NetworkInstantiate),
        new[] { typeof(InstantiateParameters), typeof(bool), typeof(bool) })]
    internal static class CrossplaySceneInstantiatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(
            InstantiateParameters parameters,
            bool instantiateEvent,
            ref GameObject __result)
        {
            if (Runtime.Network.CrossplaySceneGuard.AllowInstantiation(parameters, instantiateEvent))
                return true;

            // When instantiation is refused, the caller receives null instead of a GameObject, so
            // callers of NetworkInstantiate must handle a null result.
            __result = null;
            return false;
        }
    }
}
