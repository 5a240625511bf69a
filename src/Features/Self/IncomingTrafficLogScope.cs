/*
 * Harmony patch around PhotonNetwork.OnEvent that exposes the event being dispatched on the
 * current thread through Current. The prefix saves the previous value and the finalizer restores
 * it, so nested dispatches unwind even if a handler throws.
 */
using HarmonyLib;
namespace TelvaRen.Features.Self;

[HarmonyPatch(typeof(Photon.Pun.PhotonNetwork), "OnEvent", new[] { typeof(ExitGames.Client.Photon.EventData) })]
internal static class IncomingTrafficLogScope
{
    [ThreadStatic]
    internal static ExitGames.Client.Photon.EventData? Current;

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Prefix(ExitGames.Client.Photon.EventData photonEvent, out ExitGames.Client.Photon.EventData? __state)
    {
        __state = Current;
        Current = photonEvent;
    }

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
    private static void Finalizer(ExitGames.Client.Photon.EventData? __state) => Current = __state;
}
