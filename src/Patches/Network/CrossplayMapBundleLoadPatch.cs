/*
 * Hands every PhotonNetwork.LoadLevel(string) call to CrossplayMapBundleLoader first, and its
 * return value decides whether the original load runs.
 */
using HarmonyLib;
using Photon.Pun;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), new[] { typeof(string) })]
    internal static class CrossplayMapBundleLoadPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(string levelName, bool __runOriginal) =>
            Runtime.Network.CrossplayMapBundleLoader.BeforeLoad(levelName, __runOriginal);
    }
}
