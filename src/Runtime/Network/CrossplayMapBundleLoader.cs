/*
 * Holds a non-master client's Photon scene load for a Level_<number> scene until the matching map
 * bundle has loaded, then reissues that load. BeforeLoad returns false to hold a load, records a
 * PendingLoad and pauses Photon's message queue. Tick is called repeatedly; it polls the bundle,
 * checks that the bundle carries the scene, and calls PhotonNetwork.LoadLevel again. While that
 * call runs, _resuming marks it so BeforeLoad lets it through. Cancel and Fail both drop the held
 * load and put the message queue back the way it was when the load was held.
 */
using System;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.Runtime.Network
{
    /// <summary>
    /// Ensures the moderator's expedition bundle is loaded locally before the
    /// guest enters the same scene-loading path. Photon still loads the scene.
    /// </summary>
    internal static class CrossplayMapBundleLoader
    {
        private static PendingLoad _pending;
        private static PendingLoad _resuming;

        internal static bool BeforeLoad(string scene, bool runOriginal)
        {
            // Passes the load through when the guard is off, when runOriginal is already false, or
            // when this is Tick's own reissued LoadLevel for the same scene and Room object.
            if (!CrossplaySceneGuard.Enabled || !runOriginal ||
                (_resuming != null && _resuming.Scene == scene &&
                 ReferenceEquals(_resuming.Room, PhotonNetwork.CurrentRoom)))
            {
                return true;
            }
            // A repeat request for the scene already being prepared stays held instead of starting
            // a second bundle load.
            if (_pending != null && _pending.Scene == scene && IsCurrent(_pending))
                return false;
            // Any other held load is dropped first, which restores the queue, so at most one load
            // is held at a time.
            Cancel();

            // Only a guest in a room is held, and only for a scene whose name parses as
            // Level_<digits>; the master and every other scene load normally.
            if (!HasRoomContext() || PhotonNetwork.IsMasterClient ||
                !TryGetMapIndex(scene, out int index))
            {
                return true;
            }

            var pending = new PendingLoad(
                PhotonNetwork.CurrentRoom, scene);
            _pending = pending;
            // Pausing the queue stops room events from being handled until the scene is ready. The
            // earlier value was captured just above by the PendingLoad constructor, and Cancel
            // puts it back.
            PhotonNetwork.IsMessageQueueRunning = false;
            try
            {
                // A missing service and a null bundle both end in Fail, which releases the queue.
                // The load still returns false here, so it stays skipped and the player is told to
                // rejoin.
                pending.Bundle = GameHandler.GetService<MapBundleService>()
                    ?.LoadBundlesNearestIndex(index, false);
                if (pending.Bundle == null)
                    Fail(pending, "No installed map bundle is available for this expedition.");
                else
                    Plugin.Log?.LogInfo("[Crossplay Network Fix] Preparing the map bundle for '" + scene + "' before Photon loads its scene.");
            }
            catch (Exception error)
            {
                Fail(pending, error.GetBaseException().Message);
            }
            return false;
        }

        /// <summary>
        /// Each call either keeps waiting, fails, or finishes the single held load.
        /// </summary>
        internal static void Tick()
        {
            PendingLoad pending = _pending;
            if (pending == null) return;
            if (!IsCurrent(pending)) { Cancel(pending); return; }
            // Deadline is 120 seconds of real time after the load was held. For example, a load
            // held at 30 s fails on the first Tick at or after 150 s.
            if (pending.Bundle.Loading)
            {
                if (Time.realtimeSinceStartup >= pending.Deadline)
                    Fail(pending, "Timed out waiting for the map bundle.");
                return;
            }
            try
            {
                // Two checks apply. The bundle must list a scene whose file name equals the
                // requested name, and Unity must accept that name as loadable.
                if (!ContainsScene(pending.Bundle, pending.Scene) ||
                    !Application.CanStreamedLevelBeLoaded(pending.Scene))
                {
                    Fail(pending, "The requested map bundle did not provide the requested scene.");
                    return;
                }
            }
            catch (Exception error)
            {
                Fail(pending, error.GetBaseException().Message);
                return;
            }
            // _pending is cleared and _resuming is set before LoadLevel, so a BeforeLoad call for
            // this scene and room during that call passes through instead of being held again.
            _pending = null;
            _resuming = pending;
            try { PhotonNetwork.LoadLevel(pending.Scene); }
            catch (Exception error)
            {
                // The queue is restored only if no newer load was held in the meantime; otherwise
                // that newer load owns the queue state.
                if (_pending == null) PhotonNetwork.IsMessageQueueRunning = pending.QueueWasRunning;
                Plugin.Log?.LogWarning("[Crossplay Network Fix] Could not load '" +
                    pending.Scene + "': " + error.GetBaseException().Message);
            }
            finally { _resuming = null; }
        }

        internal static void Cancel()
        { if (_pending != null) Cancel(_pending); }

        /// <summary>
        /// Only the load that is currently held can be cancelled. A stale reference does nothing,
        /// so it cannot restore the queue over a newer load.
        /// </summary>
        private static void Cancel(PendingLoad pending)
        {
            if (!ReferenceEquals(_pending, pending)) return;
            _pending = null;
            PhotonNetwork.IsMessageQueueRunning = pending.QueueWasRunning;
        }

        private static void Fail(PendingLoad pending, string reason)
        {
            Plugin.Log?.LogWarning("[Crossplay Network Fix] Cannot prepare '" +
                pending.Scene + "': " + reason + " Leave and rejoin after checking the map files.");
            Cancel(pending);
        }

        /// <summary>
        /// Any change to the guard, the master role, the Room object, or the room's curScn value
        /// since the load was held means the held load no longer applies.
        /// </summary>
        private static bool IsCurrent(PendingLoad pending)
        {
            return CrossplaySceneGuard.Enabled && HasRoomContext() &&
                !PhotonNetwork.IsMasterClient &&
                ReferenceEquals(PhotonNetwork.CurrentRoom, pending.Room) &&
                Equals(pending.Room.CustomProperties["curScn"],
                    pending.RoomScene);
        }

        private static bool HasRoomContext()
        {
            return PhotonNetwork.CurrentRoom != null &&
                PhotonNetwork.NetworkClientState is ClientState.Joined
                    or ClientState.Leaving;
        }

        /// <summary>
        /// Reads the private bundle field through LoadedBundle; a missing or destroyed bundle
        /// counts as not containing the scene. Paths compare by file name only, so a path ending in
        /// Level_3.unity matches Level_3.
        /// </summary>
        private static bool ContainsScene(MapBundleService.MapBundleData data, string scene)
        {
            AssetBundle bundle = LoadedBundle(data);
            if (!bundle) return false;
            string[] paths = bundle.GetAllScenePaths();
            for (int i = 0; i < paths.Length; i++)
            if (string.Equals(Path.GetFileNameWithoutExtension(paths[i]),
                    scene, StringComparison.Ordinal))
                return true;
            return false;
        }

        /// <summary>
        /// Parses the text after the six-character Level_ prefix. NumberStyles.None rejects signs
        /// and spaces, so Level_12 gives 12, while Level_-1, Level_ and Level_ 3 fail, as does a
        /// number too large for int.
        /// </summary>
        private static bool TryGetMapIndex(string scene, out int index)
        {
            index = -1;
            return scene != null && scene.StartsWith("Level_", StringComparison.Ordinal) &&
                int.TryParse(scene.Substring(6), NumberStyles.None,
                    CultureInfo.InvariantCulture, out index) && index >= 0;
        }

        /// <summary>
        /// A snapshot taken when the load is held. Room and the curScn value identify the request,
        /// Deadline limits the wait, and QueueWasRunning is what Cancel restores.
        /// </summary>
        private sealed class PendingLoad
        {
            internal readonly Room Room;
            internal readonly object RoomScene;
            internal readonly string Scene;
            internal readonly float Deadline;
            internal readonly bool QueueWasRunning;
            internal MapBundleService.MapBundleData Bundle;

            public PendingLoad(Room room, string scene)
            {
                Room = room;
                RoomScene = room.CustomProperties["curScn"];
                Scene = scene;
                Deadline = Time.realtimeSinceStartup + 120f;
                QueueWasRunning = PhotonNetwork.IsMessageQueueRunning;
            }
        }

        /// <summary>
        /// Harmony field reference to MapBundleData's private m_assetBundle field, used by
        /// ContainsScene.
        /// </summary>
        private static readonly AccessTools.FieldRef<MapBundleService.MapBundleData, AssetBundle>
            LoadedBundle = AccessTools.FieldRefAccess<MapBundleService.MapBundleData, AssetBundle>("m_assetBundle");
    }
}
