/*
 * Misc > Network > "Use WSS Transport" (the DisableClientSideTimeout row): while
 * MenuFeatures.DisableClientSideTimeout is on, each Photon connection started through
 * PhotonNetwork.ConnectUsingSettings uses secure WebSockets. The protocol the settings held before
 * is kept, and RestoreSettings puts it back when the row is turned off, so the next connection
 * uses it again. A connection already open keeps its transport until a reconnect.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using TelvaRen.Features;

namespace TelvaRen.Patches.Misc
{
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.ConnectUsingSettings), new Type[0])]
    internal static class DisableClientSideTimeoutPatch
    {
        /// <summary>
        /// Null while the settings hold their own protocol.
        /// </summary>
        private static ConnectionProtocol? _originalProtocol;

        [HarmonyPrefix]
        private static void Prefix()
        {
            if (!MenuFeatures.DisableClientSideTimeout) return;
            var settings = PhotonNetwork.PhotonServerSettings?.AppSettings;
            if (settings == null) return;
            _originalProtocol ??= settings.Protocol;
            settings.Protocol = ConnectionProtocol.WebSocketSecure;
        }

        public static void RestoreSettings()
        {
            var settings = PhotonNetwork.PhotonServerSettings?.AppSettings;
            if (_originalProtocol == null || settings == null) return;
            settings.Protocol = _originalProtocol.Value;
            _originalProtocol = null;
        }
    }
}
