/*
 * Keeps a short-lived record that the host asked to start an expedition, plus a rate limit for log
 * lines about ignored starts. `MarkHostStartRequested` records a request only when the host-only
 * kiosk option is on and this client is master. `ConsumeHostStartRequest` returns true only if
 * that request is at most four seconds old, and it clears the request either way.
 * `NoteBlockedLoadMaster` logs at most once every 2.5 seconds.
 */
using Photon.Pun;
using UnityEngine;

using TelvaRen.UI;

namespace TelvaRen.Features.Host
{
    internal static class HostOnlyKioskSettings
    {
        private const float HostStartRequestSeconds = 4f;
        private const float BlockNotificationCooldownSeconds = 2.5f;

        private static bool _hostStartRequested;
        /// <summary>
        /// The -999 sentinel makes any elapsed-time check against these fields treat the event as
        /// long past, so the first notification is never suppressed.
        /// </summary>
        private static float _hostStartRequestedAt = -999f;
        private static float _lastBlockNotificationAt = -999f;

        public static bool ShouldEnforceAsHost =>
            MenuFeatures.HostOnlyKiosk && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        public static void MarkHostStartRequested()
        {
            if (!MenuFeatures.HostOnlyKiosk || !PhotonNetwork.IsMasterClient)
                return;

            _hostStartRequested = true;
            _hostStartRequestedAt = Time.realtimeSinceStartup;
        }

        public static bool ConsumeHostStartRequest()
        {
            // Example: marked at t=10 and consumed at t=13.5 gives 3.5 ≤ 4, so true; consumed at
            // t=14.2 gives false.
            bool valid = _hostStartRequested &&
                         Time.realtimeSinceStartup - _hostStartRequestedAt <= HostStartRequestSeconds;

            // Reset even when expired or valid, so one request can authorize at most one start.
            ResetHostStartRequest();
            return valid;
        }

        public static void ResetHostStartRequest()
        {
            _hostStartRequested = false;
            _hostStartRequestedAt = -999f;
        }

        public static void NoteBlockedLoadMaster()
        {
            float now = Time.realtimeSinceStartup;
            if (now - _lastBlockNotificationAt < BlockNotificationCooldownSeconds)
                return;

            _lastBlockNotificationAt = now;
            Plugin.Log?.LogInfo("[Host Only Kiosk] Ignored an expedition start that did not come from the host.");
        }
    }
}
