/*
 * Once per second, finds every GrassRenderer, including those on inactive objects, records its
 * enabled flag the first time it is seen, and switches it off. Turning the toggle off sets each
 * surviving renderer back to its recorded flag and forgets all records. Records are keyed by
 * instance ID and pruned of destroyed renderers after each scan.
 */
using TelvaRen.Core;
using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Features.Performance
{
    /// <summary>
    /// Disables PEAK's local compute grass renderers and releases their GPU buffers.
    /// This intentionally does not destroy Photon, player, or gameplay objects.
    /// </summary>
    public sealed class DisableGrassRendering : Feature
    {
        /// <summary>
        /// Seconds of unscaled time between scans, so pausing or time scaling does not change the
        /// rate.
        /// </summary>
        private const float RefreshInterval = 1f;

        private float _nextRefreshAt;
        private readonly List<int> _staleIds = new();
        /// <summary>
        /// WasEnabled is the flag from before this feature touched the renderer; later scans see it
        /// off but keep the first record.
        /// </summary>
        private readonly Dictionary<int, GrassRendererState> _states = new();

        public DisableGrassRendering()
        {
            Name = "Disable Grass Rendering";
            Description = "Disables PEAK's local compute grass renderers and releases their GPU buffers. Does not destroy Photon or gameplay objects.";
        }

        protected override void OnEnable()
        {
            // Zeroing the timer and scanning here disables grass immediately rather than after a
            // second.
            _nextRefreshAt = 0f;
            Refresh();
        }

        protected override void OnDisable()
        {
            RestoreAll();
            _nextRefreshAt = 0f;
        }

        public override void OnTick()
        {
            if (Time.unscaledTime < _nextRefreshAt)
                return;

            Refresh();
        }

        private void Refresh()
        {
            _nextRefreshAt = Time.unscaledTime + RefreshInterval;

            GrassRenderer[] renderers = UnityEngine.Object.FindObjectsByType<GrassRenderer>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (int i = 0; i < renderers.Length; i++)
            {
                GrassRenderer renderer = renderers[i];
                if (!renderer)
                    continue;

                int id = renderer.GetInstanceID();
                // A record is made only for an unseen ID or when the ID now refers to another
                // object; otherwise the old record is kept, preserving the true original flag.
                if (!_states.TryGetValue(id, out GrassRendererState state) || state.Renderer != renderer)
                    _states[id] = new GrassRendererState(renderer, renderer.enabled);

                if (renderer.enabled)
                    renderer.enabled = false; // calls OnDisable, which releases grass GPU buffers
            }

            // Example: a renderer destroyed by a scene unload loses its record on the next scan.
            RemoveDestroyedStates();
        }

        private void RemoveDestroyedStates()
        {
            _staleIds.Clear();
            // IDs are gathered first because a Dictionary cannot be modified while it is
            // enumerated.
            foreach (var pair in _states)
            {
                if (!pair.Value.Renderer)
                    _staleIds.Add(pair.Key);
            }

            for (int i = 0; i < _staleIds.Count; i++)
                _states.Remove(_staleIds[i]);
        }

        private void RestoreAll()
        {
            foreach (GrassRendererState state in _states.Values)
            {
                // Writes only when the current flag differs from the recorded one.
                if (state.Renderer && state.Renderer.enabled != state.WasEnabled)
                    state.Renderer.enabled = state.WasEnabled;
            }

            _states.Clear();
            _staleIds.Clear();
        }

        private sealed class GrassRendererState
        {
            public readonly GrassRenderer Renderer;
            public readonly bool WasEnabled;

            public GrassRendererState(GrassRenderer renderer, bool wasEnabled)
            {
                Renderer = renderer;
                WasEnabled = wasEnabled;
            }
        }
    }
}
