/*
 * Photon callback component that keeps room-scoped state in step with joins, leaves, property
 * changes and host migration. Joining a room, leaving it or disconnecting resets the shared
 * stores, and joining also starts a staggered audit of players already present. Each arriving
 * remote player gets a coroutine that records them, runs spoof, known-cheater and blacklist checks
 * a frame later, and posts a join notice only if neither handler acted. While the local client is
 * master, Update reruns blacklist enforcement every three seconds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelvaRen.Features.Actions;
using TelvaRen.Features.Player;
using TelvaRen.Features.Self;
using TelvaRen.Runtime.Network;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TelvaRen.UI
{
    using Player = Photon.Realtime.Player;

    public class GameEventNotifier : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Running join coroutine for each actor number. It stops a second coroutine from starting
        /// for the same actor and lets a leave cancel the first.
        /// </summary>
        private readonly Dictionary<int, Coroutine> _pendingJoins = new Dictionary<int, Coroutine>();
        /// <summary>
        /// Property keys whose change means a player's identity may have changed, so the directory
        /// refresh and the blacklist and spoof checks run again.
        /// </summary>
        private static readonly string[] PlayerDirectoryPropertyKeys =
        {
            "UserID", "ProductUserID", "PlatformFamily", "steamid", "steamId", "SteamId", "SteamID"
        };
        /// <summary>
        /// realtimeSinceStartup value before which Update skips the audit; 0 lets it run on the
        /// next eligible frame.
        /// </summary>
        private float _nextBlacklistAudit;

        private void Update()
        {
            if (!PhotonNetwork.InRoom || !HostAuthority.IsLocalMaster() || Time.realtimeSinceStartup < _nextBlacklistAudit)
                return;

            // Limits the audit to once every 3 seconds of real time.
            _nextBlacklistAudit = Time.realtimeSinceStartup + 3f;
            PlayerBlacklistStore.EnforceCurrentRoomBlacklist();
        }

        public override void OnDisable()
        {
            base.OnDisable();
            // Disabling the component stops its coroutines, so room state is reset along with
            // them.
            ResetRoomState();
        }

        public override void OnJoinedRoom()
        {
            PlayerBlacklistStore.ResetEnforcementState();
            _nextBlacklistAudit = 0f;
            // Old coroutines are stopped first so work left from a previous room does not run
            // against the new one.
            CancelPendingLifecycleWork();
            PlayerOwnershipActions.ResetRoomState();
            PlayerDirectory.OnRoomChanged();
            CharacterEventNotifications.OnRoomChanged();
            PlayerFlagDetector.OnRoomChanged();
            NameSpoofProtectionRuntime.OnRoomChanged();
            ProfileNameColorRuntime.OnJoinedRoom();
            ChickenFeature.OnRoomJoined();
            IncomingRpcGuard.NoteRoomJoined();
            // Players already in the room raise no entered callbacks, so they are checked here
            // instead.
            StartCoroutine(AuditExistingPlayersAfterJoin());
            TelvaRen.Features.Host.LateJoinAntiFlingRuntime.NoteJoin(PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
        }

        public override void OnLeftRoom()
        {
            ResetRoomState();
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            ResetRoomState();
        }

        /// <summary>
        /// Mirrors the reset done on join, using the leave variants of the profile color, chicken,
        /// RPC guard and anti-fling hooks.
        /// </summary>
        private void ResetRoomState()
        {
            PlayerBlacklistStore.ResetEnforcementState();
            CancelPendingLifecycleWork();
            PlayerOwnershipActions.ResetRoomState();
            PlayerDirectory.OnRoomChanged();
            CharacterEventNotifications.OnRoomChanged();
            PlayerFlagDetector.OnRoomChanged();
            NameSpoofProtectionRuntime.OnRoomChanged();
            ProfileNameColorRuntime.OnLeftRoom();
            ChickenFeature.ResetRoomState();
            IncomingRpcGuard.NoteRoomLeft();
            TelvaRen.Features.Host.LateJoinAntiFlingRuntime.NoteRoomLeft();
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // These calls run for every entered player, including the local one and null, before
            // the filter below.
            ChickenFeature.RefreshPublishedState(newPlayer);
            IncomingRpcGuard.NotePlayerJoined(newPlayer);
            TelvaRen.Features.Host.LateJoinAntiFlingRuntime.NoteJoin(newPlayer?.ActorNumber ?? 0);
            PlayerDirectory.RequestImmediateRefresh();

            if (newPlayer == null || newPlayer.IsLocal)
            {
                return;
            }

            int actor = newPlayer.ActorNumber;
            // A block attempt happens at once and again in the join coroutine after a frame.
            PlayerBlacklistStore.TryBlock(newPlayer);
            // A repeated entered callback for an actor whose join work is still pending is
            // ignored.
            if (actor > 0 && _pendingJoins.ContainsKey(actor))
            {
                return;
            }

            Coroutine routine = StartCoroutine(ProcessPlayerJoined(newPlayer));
            // Actors numbered 0 or below are not tracked, so a leave cannot cancel their
            // coroutine.
            if (actor > 0)
            {
                _pendingJoins[actor] = routine;
            }
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            IncomingRpcGuard.NotePlayerLeft(otherPlayer);
            TelvaRen.Features.Host.LateJoinAntiFlingRuntime.NoteLeft(otherPlayer?.ActorNumber ?? 0);
            PlayerDirectory.RequestImmediateRefresh();

            if (otherPlayer == null || otherPlayer.IsLocal)
            {
                return;
            }

            int actor = otherPlayer.ActorNumber;
            // Cancels a join still pending so no "Player Joined" notice appears for someone who
            // has already left.
            if (actor > 0 && _pendingJoins.Remove(actor, out Coroutine pending) && pending != null)
            {
                StopCoroutine(pending);
            }

            StartCoroutine(ProcessPlayerLeft(otherPlayer));
        }

        public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            if (targetPlayer == null || changedProps == null || changedProps.Count == 0)
                return;

            if (changedProps.ContainsKey("TelvaRen.Chicken"))
            {
                ChickenFeature.RefreshPublishedState(targetPlayer);
            }

            // Both checks are computed once and reused below.
            bool nameAffected = ProfileNameColorRuntime.AffectsDisplayName(changedProps);
            bool flagsAffected = PlayerFlagDetector.ContainsKnownModFlagProperty(changedProps);
            if (nameAffected)
            {
                ProfileNameColorRuntime.OnPlayerPropertiesUpdate(targetPlayer, changedProps);
            }

            if (nameAffected || flagsAffected || ContainsDirectoryIdentityProperty(changedProps))
            {
                PlayerDirectory.RequestImmediateRefresh();
            }

            if (flagsAffected)
            {
                KnownCheaterProtectionRuntime.CheckKnownCheater(targetPlayer, "player properties update");
            }

            // Only name or identity changes lead to the blacklist and spoof recheck; a change to
            // flag properties alone stops here.
            if (!nameAffected && !ContainsDirectoryIdentityProperty(changedProps))
            {
                return;
            }

            PlayerBlacklistStore.TryBlock(targetPlayer);
            NameSpoofProtectionRuntime.CheckPlayer(targetPlayer, force: true);
        }

        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            TelvaRen.Features.Self.Protections.HostTakeoverProtectionPatch.OnMasterChanged(newMasterClient);
            PlayerDirectory.RequestImmediateRefresh();
            ProtectionLog.Write("INFO", "Host Authority", "Master client switched to " + GetPlayerName(newMasterClient) + ".");
            NotifyHostChanged(newMasterClient);
            // The full recheck and blacklist enforcement run only when the local client itself has
            // just become master.
            if (newMasterClient == null || !newMasterClient.IsLocal)
                return;

            KnownCheaterProtectionRuntime.CheckAll("local master migration");
            NameSpoofProtectionRuntime.CheckAll(force: true);
            PlayerBlacklistStore.EnforceCurrentRoomBlacklist();
        }

        private static void NotifyHostChanged(Player newMasterClient)
        {
            if (newMasterClient == null || !TelvaRen.Features.MenuFeatures.HostChangeNotifications)
                return;

            // The local master gets a fixed message; others are described without session tags.
            string value = newMasterClient.IsLocal ? "You are now the host" : PlayerTagText.DescribeForMenu(newMasterClient, false);
            NotificationSystem.Push("Host Changed", value, NotificationKind.Info);
        }

        private static string GetPlayerName(Player player)
        {
            return player == null
                ? "Unknown"
                : (string.IsNullOrWhiteSpace(player.NickName) ? "Player" : player.NickName)
                  + " #" + player.ActorNumber.ToString(CultureInfo.InvariantCulture);
        }

        private static bool ContainsDirectoryIdentityProperty(Hashtable changedProps)
        {
            foreach (string key in PlayerDirectoryPropertyKeys)
            {
                if (changedProps.ContainsKey(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Spreads the work over frames. It records the player after one frame, runs the checks
        /// after a second, and posts the notice after a third if the player is still there. If the
        /// player is gone before the checks, it only clears its tracking entry.
        /// </summary>
        private IEnumerator ProcessPlayerJoined(Player player)
        {
            int actor = player?.ActorNumber ?? 0;
            yield return null;
            RecentPlayersStore.Record(player);
            yield return null;

            if (!IsPlayerStillInRoom(player))
            {
                if (actor > 0)
                {
                    _pendingJoins.Remove(actor);
                }

                yield break;
            }

            NameSpoofProtectionRuntime.CheckPlayer(player, force: false);
            bool knownCheaterHandled = KnownCheaterProtectionRuntime.CheckKnownCheater(player, "room join");
            bool blacklistHandled = PlayerBlacklistStore.TryBlock(player);
            // Either handler acting on the player suppresses the join notice.
            bool handled = knownCheaterHandled || blacklistHandled;
            yield return null;

            // Presence is checked again because the player can leave during the extra frame.
            if (!handled && TelvaRen.Features.MenuFeatures.JoinLeaveNotifications && IsPlayerStillInRoom(player))
            {
                NotificationSystem.Push(
                    "Player Joined",
                    PlayerTagText.DescribeForMenu(player),
                    NotificationKind.Success);
            }

            // The entry is cleared when the coroutine finishes, so a later rejoin starts fresh.
            if (actor > 0)
            {
                _pendingJoins.Remove(actor);
            }
        }

        /// <summary>
        /// Runs on this component, so CancelPendingLifecycleWork also stops it. It yields after
        /// each player, handling at most one player per frame.
        /// </summary>
        private static System.Collections.IEnumerator AuditExistingPlayersAfterJoin()
        {
            yield return null;
            Player[] players;
            // Any failure reading the player list abandons the audit.
            try { players = PhotonNetwork.PlayerListOthers; }
            catch { yield break; }
            if (players == null) yield break;

            foreach (Player player in players)
            {
                if (IsPlayerStillInRoom(player))
                {
                    PlayerBlacklistStore.TryBlock(player);
                    NameSpoofProtectionRuntime.CheckPlayer(player, force: false);
                }

                yield return null;
            }
        }

        /// <summary>
        /// Leave notices ignore handled state and presence; the player is recorded after one frame
        /// and the notice follows a frame later.
        /// </summary>
        private static IEnumerator ProcessPlayerLeft(Player player)
        {
            yield return null;
            RecentPlayersStore.Record(player);
            yield return null;

            if (TelvaRen.Features.MenuFeatures.JoinLeaveNotifications)
            {
                NotificationSystem.Push(
                    "Player Left",
                    PlayerTagText.DescribeForMenu(player),
                    NotificationKind.Warning);
            }
        }

        /// <summary>
        /// Requires a positive actor number, an active player and an open room. The room lookup for
        /// that actor must also return this same Player instance.
        /// </summary>
        private static bool IsPlayerStillInRoom(Player player)
        {
            if (player == null || player.ActorNumber <= 0 || player.IsInactive || !PhotonNetwork.InRoom)
                return false;

            try { return PhotonNetwork.CurrentRoom?.GetPlayer(player.ActorNumber, false) == player; }
            catch { return false; }
        }

        private void CancelPendingLifecycleWork()
        {
            // Stops every coroutine on this component, including the existing-player audit, so the
            // pending map is cleared to match.
            StopAllCoroutines();
            _pendingJoins.Clear();
        }
    }
}
