/*
 * Screens incoming Photon object events so a duplicate instantiation or destroy cannot claim or
 * remove an object that came with a loaded scene. It also clears unused cached items before the
 * master leaves the Airport. AllowInstantiation rejects an instantiation whose view IDs already
 * belong to scene views and records those views in Preserved. AllowEvent then drops destroy events
 * for recorded IDs while the same view is still present. Preserved is emptied when the Room object
 * changes or the guard is disabled, and it is trimmed per scene on unload.
 * CrossplayAirportCleanup, run by the master when leaving an Airport scene for an island or Level_
 * destination, destroys loose ground items it owns as room objects and then flushes outgoing
 * commands.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Runtime.Network
{
    /// <summary>
    /// Protects moderator/guest scene synchronisation from rare duplicate Photon
    /// object events. An authored scene view keeps its ViewID: an incoming
    /// instantiation or destroy for that ViewID is treated as an obsolete duplicate.
    /// </summary>
    internal static class CrossplaySceneGuard
    {
        /// <summary>
        /// Event code that AllowEvent screens; events with any other code pass untouched.
        /// </summary>
        private const byte DestroyEventCode = 204;

        /// <summary>
        /// Record of a scene view that a duplicate instantiation tried to claim. Scene lets
        /// ForgetScene drop the record on unload, and DestroyWarningLogged limits the
        /// ignored-destroy warning to one per record.
        /// </summary>
        private sealed class PreservedSceneView
        {
            internal readonly Scene Scene;
            internal readonly PhotonView View;
            internal bool DestroyWarningLogged;

            internal PreservedSceneView(PhotonView view)
            {
                View = view;
                Scene = view.gameObject.scene;
            }
        }

        /// <summary>
        /// Keyed by ViewID. It holds records only for the room stored in _room.
        /// </summary>
        private static readonly Dictionary<int, PreservedSceneView> Preserved =
            new Dictionary<int, PreservedSceneView>();
        private static Room _room;

        internal static bool Enabled { get; private set; }

        /// <summary>
        /// A call with the current value does nothing, so the sceneUnloaded handler is never added
        /// twice or removed when absent.
        /// </summary>
        internal static void SetEnabled(bool enabled)
        {
            if (Enabled == enabled) return;
            Enabled = enabled;
            if (enabled)
            {
                ObserveRoom();
                SceneManager.sceneUnloaded += ForgetScene;
            }
            else
            {
                SceneManager.sceneUnloaded -= ForgetScene;
                Preserved.Clear();
                _room = null;
            }
        }

        /// <summary>
        /// Rooms compare by reference, so rejoining yields a new Room object and clears every
        /// record from the old one.
        /// </summary>
        internal static void ObserveRoom()
        {
            if (ReferenceEquals(_room, PhotonNetwork.CurrentRoom)) return;
            Preserved.Clear();
            _room = PhotonNetwork.CurrentRoom;
        }

        internal static bool AllowInstantiation(InstantiateParameters parameters,
            bool instantiateEvent)
        {
            // Only instantiation events with explicit view IDs are checked; other calls and
            // anything outside a room pass.
            if (!Enabled || !PhotonNetwork.InRoom || !instantiateEvent ||
                parameters.viewIDs == null)
            {
                return true;
            }

            ObserveRoom();
            bool rejectedAny = false;
            for (int i = 0; i < parameters.viewIDs.Length; i++)
            {
                int viewId = parameters.viewIDs[i];
                // Zero and negative IDs are skipped.
                if (viewId <= 0) continue;
                PhotonView existing = PhotonNetwork.GetPhotonView(viewId);
                // Only a live view that was not instantiated at runtime, meaning one that came
                // with the scene, blocks the event. A runtime object holding the same ID is left
                // to Photon.
                if (!existing || existing.isRuntimeInstantiated) continue;

                // One clashing ID rejects the whole instantiation. For example, with IDs [1001, 5]
                // where 5 is a scene view, the method returns false even though 1001 is free.
                rejectedAny = true;
                // A record and a warning are created only for a view not yet recorded, so repeated
                // duplicates for the same view log once.
                if (!Preserved.TryGetValue(viewId, out PreservedSceneView preserved) ||
                    !ReferenceEquals(preserved.View, existing))
                {
                    Preserved[viewId] = new PreservedSceneView(existing);
                    Plugin.Log?.LogWarning(
                        "[Crossplay Network Fix] Skipped incoming '" +
                        parameters.prefabName + "': view " + viewId +
                        " belongs to scene object '" + existing.name + "'.");
                }
            }
            return !rejectedAny;
        }

        internal static bool AllowEvent(EventData photonEvent)
        {
            if (!Enabled || !PhotonNetwork.InRoom ||
                photonEvent == null || photonEvent.Code != DestroyEventCode) return true;
            ObserveRoom();

            // The view ID is read from key 0 of the event's hashtable. Any other data shape, or an
            // ID with no record, passes.
            if (!(photonEvent.CustomData is Hashtable data) ||
                !(data[(byte)0] is int viewId) ||
                !Preserved.TryGetValue(viewId, out PreservedSceneView preserved))
            {
                return true;
            }

            PhotonView current = PhotonNetwork.GetPhotonView(viewId);
            // If the recorded view is gone or another object now holds the ID, the record is
            // stale; it is dropped and the destroy goes ahead.
            if (!current || current.isRuntimeInstantiated ||
                !ReferenceEquals(current, preserved.View))
            {
                Preserved.Remove(viewId);
                return true;
            }

            // Each record warns once, however many destroys it drops.
            if (!preserved.DestroyWarningLogged)
            {
                preserved.DestroyWarningLogged = true;
                Plugin.Log?.LogWarning(
                    "[Crossplay Network Fix] Ignored ambiguous destroy for view " +
                    viewId + "; preserving scene object '" + current.name + "'.");
            }
            return false;
        }

        /// <summary>
        /// Runs on sceneUnloaded. IDs are gathered first because the dictionary cannot change while
        /// it is being enumerated. Records whose view is destroyed are removed as well, whatever
        /// their scene.
        /// </summary>
        private static void ForgetScene(Scene scene)
        {
            var remove = new List<int>();
            foreach (KeyValuePair<int, PreservedSceneView> pair in Preserved)
                if (!pair.Value.View || pair.Value.Scene == scene) remove.Add(pair.Key);
            for (int i = 0; i < remove.Count; i++) Preserved.Remove(remove[i]);
        }
    }

    /// <summary>
    /// Removes only unowned cached pickups from the Airport immediately before
    /// the master departs for an island level. Native destroys are sent
    /// before the scene change, so Photon can clean up the remaining cached spawns.
    /// </summary>
    internal static class CrossplayAirportCleanup
    {
        /// <summary>
        /// Does nothing unless the load is going ahead, the guard is on, and this client is the
        /// master in a room.
        /// </summary>
        internal static void BeforeLoad(string destination, bool runOriginal)
        {
            if (!runOriginal || !CrossplaySceneGuard.Enabled ||
                !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            Scene airport = SceneManager.GetActiveScene();
            // Both names are matched as case-sensitive substrings. The active scene must contain
            // Airport, and the destination must contain Island or Level_.
            if (airport.name == null || airport.name.IndexOf("Airport", StringComparison.Ordinal) < 0 ||
                destination == null ||
                (destination.IndexOf("Island", StringComparison.Ordinal) < 0 &&
                 destination.IndexOf("Level_", StringComparison.Ordinal) < 0))
            {
                return;
            }

            // Errors are logged and not rethrown, so BeforeLoad still returns normally.
            try { RemoveUnusedItems(airport); }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning("[Crossplay Network Fix] Airport cleanup could not finish: " +
                    error.Message);
            }
        }

        /// <summary>
        /// Candidates are collected first and destroyed in a second pass, so PhotonViewCollection
        /// is not changed while it is being enumerated.
        /// </summary>
        private static void RemoveUnusedItems(Scene airport)
        {
            Room room = PhotonNetwork.CurrentRoom;
            var roots = new List<PhotonView>();
            var seen = new HashSet<int>();
            foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
            {
                // Views are grouped by InstantiationId, and seen ensures each instantiation is
                // examined once even when it has several views. The root is the view whose ID
                // equals that InstantiationId.
                if (!view || !view.isRuntimeInstantiated ||
                    !view.IsRoomView || view.InstantiationId <= 0 ||
                    !seen.Add(view.InstantiationId)) continue;
                PhotonView root = PhotonNetwork.GetPhotonView(view.InstantiationId);
                if (IsUnusedAirportItem(root, airport)) roots.Add(root);
            }

            int removed = 0;
            for (int i = 0; i < roots.Count; i++)
            {
                // Checked before each destroy because a destroy can change the room, the master
                // role or the active scene. Once the check fails, the remaining candidates are
                // left alone.
                if (!CanClean(room, airport)) break;
                PhotonView root = roots[i];
                // A candidate that no longer qualifies, for example because an earlier destroy
                // removed or changed it, is skipped.
                if (!IsUnusedAirportItem(root, airport)) continue;
                int viewId = root.ViewID;
                try
                {
                    PhotonNetwork.Destroy(root.gameObject);
                    // A view still found under the same ID after Destroy counts as a failure, not
                    // a removal.
                    if (PhotonNetwork.GetPhotonView(viewId)) Plugin.Log?.LogWarning(
                        "[Crossplay Network Fix] Airport item view " + viewId +
                        " was not removed.");
                    else removed++;
                }
                catch (Exception error)
                {
                    Plugin.Log?.LogWarning(
                        "[Crossplay Network Fix] Could not remove airport item view " +
                        viewId + ": " + error.Message);
                }
            }

            // Flushing sends the queued destroys now, ahead of the scene change.
            if (roots.Count > 0 && CanClean(room, airport))
            {
                PhotonNetwork.SendAllOutgoingCommands();
                Plugin.Log?.LogInfo("[Crossplay Network Fix] Removed " + removed +
                    " unused airport room item(s) and their cached spawns before departure.");
            }
        }

        /// <summary>
        /// Repeats the entry conditions and also requires the same Room object and the same active
        /// Airport scene.
        /// </summary>
        private static bool CanClean(Room room, Scene airport)
        {
            return CrossplaySceneGuard.Enabled && PhotonNetwork.InRoom &&
                PhotonNetwork.IsMasterClient && ReferenceEquals(room,
                    PhotonNetwork.CurrentRoom) &&
                SceneManager.GetActiveScene() == airport;
        }

        /// <summary>
        /// A candidate must be a live runtime room view owned by this client, be its own
        /// instantiation root, sit in the Airport scene, and carry an Item lying on the ground with
        /// no holder, no wearer, and no Character or Player parent.
        /// </summary>
        private static bool IsUnusedAirportItem(PhotonView root, Scene airport)
        {
            if (!root || !root.isRuntimeInstantiated || !root.IsRoomView ||
                !root.IsMine || root.InstantiationId <= 0 ||
                root.ViewID != root.InstantiationId ||
                !ReferenceEquals(PhotonNetwork.GetPhotonView(root.ViewID), root) ||
                root.gameObject.scene != airport)
            {
                return false;
            }

            Item item = root.GetComponent<Item>();
            return item && item.itemState == ItemState.Ground &&
                !item.holderCharacter && !item.wearerCharacter &&
                !root.GetComponentInParent<Character>() &&
                !root.GetComponentInParent<global::Player>();
        }
    }
}
