/*
 * Holds the shared state behind the ping features: the ghost-ping and distance-display flags, a
 * cached list of PointPing objects and a per-view cooldown for ghost pings. Setting either flag
 * calls UpdateLifecycle, which keeps scene load and unload handlers attached only while at least
 * one flag is on and clears the caches on each change. The same handlers clear the caches on every
 * scene change. GetActivePings rescans the scene at most every half second. TryGhostPing sends a
 * ping RPC for a local character who is not fully conscious, and GetPingTag labels pings from dead
 * or downed characters.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;

namespace TelvaRen.Features.Visuals
{
    internal static class PingVisualRuntime
    {
        /// <summary>
        /// The minimum gap, in unscaled seconds, between two ghost pings from the same PhotonView.
        /// </summary>
        private const float GhostPingCooldown = 0.45f;

        /// <summary>
        /// Keyed by PhotonView.ViewID; the value is the unscaled time of that view's last sent
        /// ghost ping.
        /// </summary>
        private static readonly Dictionary<int, float> LastGhostPingByView = new Dictionary<int, float>();
        private static readonly List<PointPing> Pings = new List<PointPing>();
        /// <summary>
        /// Until this unscaled time, GetActivePings returns the cached list; a value of zero forces
        /// a rescan on the next call.
        /// </summary>
        private static float _nextPingRefreshAt;
        /// <summary>
        /// Records whether the scene handlers are attached, so they are never added or removed
        /// twice.
        /// </summary>
        private static bool _sceneSubscribed;

        public static bool GhostPing
        {
            get => MenuFeatures.GhostPing;
            set
            {
                MenuFeatures.GhostPing = value;
                // Dropping the cooldowns lets a re-enabled ghost ping fire at once.
                if (!value) LastGhostPingByView.Clear();
                UpdateLifecycle();
            }
        }

        public static bool ShowDistance
        {
            get => MenuFeatures.PingDistanceDisplay;
            set
            {
                MenuFeatures.PingDistanceDisplay = value;
                UpdateLifecycle();
            }
        }
        public static float ScaleMultiplier = 1f;

        public static IReadOnlyList<PointPing> GetActivePings()
        {
            // With both features off, the list is neither refreshed nor cleared, so callers get
            // whatever was last cached.
            if (!MenuFeatures.PingDistanceDisplay && !MenuFeatures.GhostPing)
                return Pings;

            if (Time.unscaledTime < _nextPingRefreshAt)
                return Pings;

            // For example, a refresh at 10.2s sets the next one to 10.7s. Calls in between get the
            // same list, which may hold pings destroyed since, so callers check each entry.
            _nextPingRefreshAt = Time.unscaledTime + 0.5f;
            Pings.Clear();
            // This overload skips inactive objects and does not sort the results.
            Pings.AddRange(Object.FindObjectsByType<PointPing>(FindObjectsSortMode.None));
            return Pings;
        }

        private static void UpdateLifecycle()
        {
            bool needed = MenuFeatures.PingDistanceDisplay || MenuFeatures.GhostPing;
            // Handlers change only when the state moves between "any feature on" and "all off".
            // Toggling one flag while the other stays on changes nothing here and keeps the
            // caches.
            if (needed == _sceneSubscribed) return;

            _sceneSubscribed = needed;
            if (needed)
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
                SceneManager.sceneUnloaded += OnSceneUnloaded;
            }
            else
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                SceneManager.sceneUnloaded -= OnSceneUnloaded;
            }

            // The caches are cleared both on subscribe and on unsubscribe, so pings and cooldowns
            // from before never carry over.
            ClearCaches();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Scene content can still be activating, so rebuild at the next feature render.
            ClearCaches();
        }

        private static void OnSceneUnloaded(Scene scene) => ClearCaches();

        private static void ClearCaches()
        {
            Pings.Clear();
            LastGhostPingByView.Clear();
            _nextPingRefreshAt = 0f;
        }

        public static void TryGhostPing(PointPinger pinger)
        {
            if (!GhostPing || !pinger || !pinger.character) return;
            // No ping is sent while the menu is capturing input, so clicking inside the menu does
            // not also ping.
            if (TelvaRen.UI.MenuInputCapture.BlocksPlayerInput) return;

            Character character = pinger.character;
            // The character's own view is preferred, with a view on the pinger object as fallback.
            // Only a view owned by the local client may send.
            PhotonView view = character.refs?.view ? character.refs.view : pinger.GetComponent<PhotonView>();
            if (!view || !view.IsMine) return;
            // Fully conscious characters are left out, so this path only acts for downed or dead
            // ones. A missing data object does not block the ping.
            if (character.data && character.data.fullyConscious) return;

            bool gamepadPress = character.input && character.input.pingWasPressed;
            // Either the character's ping input or a middle mouse click this frame counts as a
            // press.
            if (!gamepadPress && !Input.GetMouseButtonDown(2)) return;

            int viewId = view.ViewID;
            float now = Time.unscaledTime;
            // For example, after a ping sent at 5.0s, a press at 5.3s is dropped (0.3 < 0.45) and
            // a press at 5.5s goes through.
            if (LastGhostPingByView.TryGetValue(viewId, out float previous) && now - previous < GhostPingCooldown)
                return;

            Camera camera = Camera.main;
            if (!camera) return;

            // The ray runs from the mouse position through the main camera, with a range of 1000
            // units on all layers and trigger colliders ignored. Without a hit, nothing is sent
            // and no cooldown starts.
            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            if (!Physics.Raycast(ray, out RaycastHit hit, 1000f, ~0, QueryTriggerInteraction.Ignore))
                return;

            LastGhostPingByView[viewId] = now;
            // Calls the pinger's ReceivePoint_Rpc on every client, including this one, passing the
            // hit point and the surface normal.
            view.RPC(nameof(PointPinger.ReceivePoint_Rpc), RpcTarget.All, hit.point, hit.normal);
        }

        public static string GetPingTag(PointPing ping)
        {
            Character character = ping && ping.pointPinger ? ping.pointPinger.character : null;
            if (!character || character.data == null) return null;
            // Dead is checked before consciousness, so a dead character gets "GHOST". Conscious
            // senders get null, and so no label.
            if (character.data.dead) return "GHOST";
            if (!character.data.fullyConscious) return "DOWNED";
            return null;
        }

        public static bool Approximately(Vector3 left, Vector3 right)
        {
            // Each axis is compared separately with a fixed 0.0001 tolerance. For example, (1, 0,
            // 0) and (1.00005, 0, 0) count as equal.
            return Mathf.Abs(left.x - right.x) <= 0.0001f &&
                   Mathf.Abs(left.y - right.y) <= 0.0001f &&
                   Mathf.Abs(left.z - right.z) <= 0.0001f;
        }
    }
}
