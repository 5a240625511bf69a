/*
 * Host toggle that keeps the current Steam lobby non-joinable while it is on. Enabling sets the
 * lobby non-joinable once, OnTick reapplies that at most every three seconds of unscaled time, and
 * disabling sets it joinable again. Not being master client, whether at enable time or on any
 * tick, switches the toggle off.
 */
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Host
{
    public class SteamLobbyLock : Feature
    {
        /// <summary>
        /// Unscaled time of the next reapply; it starts at 0, so the first tick reapplies straight
        /// away.
        /// </summary>
        private float _nextRefreshAt;

        public SteamLobbyLock()
        {
            Name = "Steam Lobby Lock";
            Description = "Locks the Steam lobby so new scouts cannot join until it is unlocked.";
        }

        protected override void OnEnable()
        {
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                NotificationSystem.Push("Steam Lobby Lock", "Only the host can lock the Steam lobby.", NotificationKind.Warning);
                Enabled = false;
                return;
            }

            if (SetJoinable(false))
                NotificationSystem.Push("Steam Lobby Lock", "Steam lobby locked.", NotificationKind.Info);
        }

        protected override void OnDisable()
        {
            SetJoinable(true);
        }

        public override void OnTick()
        {
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                Enabled = false;
                return;
            }

            if (Time.unscaledTime < _nextRefreshAt) return;
            // Three-second throttle: a tick at 10.2s reapplies, and the next reapply happens at or
            // after 13.2s.
            _nextRefreshAt = Time.unscaledTime + 3f;
            SetJoinable(false);
        }

        private static bool SetJoinable(bool joinable)
        {
            // Returns whether the Steam call took effect; a failure also posts a warning from
            // here.
            bool applied = TelvaRen.Runtime.Player.SteamPlayerActions.SetCurrentLobbyJoinable(joinable);
            if (!applied)
                NotificationSystem.Push("Steam Lobby Lock", "Steam lobby was not available.", NotificationKind.Warning);
            return applied;
        }
    }
}
