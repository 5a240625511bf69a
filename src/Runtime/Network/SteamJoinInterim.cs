// Interim (issue 8): the members of the Steam join classes that SteamPlayerActions names, so that file builds for the
// Host page's lobby lock and member limit. The Network part 2 (issue 7) writes these classes for real (and brings
// Features/Actions/SteamLobbyJoinStatusRuntime.cs in); when it lands, this file leaves the build. No Host job joins a
// lobby, so joining is refused here.
namespace TelvaRen.Runtime.Network
{
    internal enum SteamJoinSource { TelvaRenMenu }

    internal static class SteamLobbyJoinCoordinator
    {
        public static bool RequestJoin(ulong lobbyId, SteamJoinSource source)
        {
            Plugin.Log?.LogWarning("[Steam Lobby] Joining lobbies is not in this build yet.");
            return false;
        }

        public static void Cancel(string reason) { }
    }

    internal static class RoomCodeJoinRuntime
    {
        public static void Cancel() { }
    }
}

namespace TelvaRen.Features.Actions
{
    internal sealed class SteamLobbyJoinStatusRuntime
    {
        public static void StopMonitoring(ulong lobbyId = 0) { }
    }
}
