/*
 * Blocks the kiosk's island-master load while host enforcement is on, unless a local StartGame
 * call has first armed a start request that this load consumes. It also refreshes the ascent HUD
 * after an ascent sync and applies the chosen map before a boarding pass starts the game.
 */
using TelvaRen.Features.Host;
using HarmonyLib;

namespace TelvaRen.Patches.Host;

[HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.LoadIslandMaster), new[] { typeof(int), typeof(byte[]) })]
internal static class HostOnlyKioskLoadIslandMasterPatch
{
    private static bool Prefix()
    {
        if (!HostOnlyKioskSettings.ShouldEnforceAsHost)
        {
            // With enforcement off the load always proceeds, and any pending start request is
            // cleared first.
            HostOnlyKioskSettings.ResetHostStartRequest();
            return true;
        }

        if (HostOnlyKioskSettings.ConsumeHostStartRequest()) return true;
        // A client-side hook/RPC cannot legitimately cause this master-only vanilla call.
        HostOnlyKioskSettings.NoteBlockedLoadMaster();
        return false;
    }
}

[HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.StartGame), new[] { typeof(int) })]
internal static class HostOnlyKioskStartGamePatch
{
    // Arms the request that the LoadIslandMaster prefix consumes, so StartGame must run before
    // that load for it to pass under enforcement.
    private static void Prefix() => HostOnlyKioskSettings.MarkHostStartRequested();
}

[HarmonyPatch(typeof(GameUtils), nameof(GameUtils.RPC_SyncAscent))]
internal static class HostAscentSyncPatch
{
    private static void Postfix() => HostAscentRuntime.RefreshAscentHud();
}

[HarmonyPatch(typeof(BoardingPass), "StartGame")]
internal static class HostMapSelectionPatch
{
    private static void Prefix() => HostMapSelectionRuntime.ApplySelectedMapForStart();
}
