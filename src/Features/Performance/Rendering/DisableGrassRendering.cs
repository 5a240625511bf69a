/*
 * Disables every GrassRenderer it can find, including inactive ones, once on enable and then once
 * per unscaled second. Before a renderer is first turned off, its earlier enabled state is stored
 * by instance ID. Entries for destroyed renderers are dropped after each pass. Disabling restores
 * each stored state and then clears the map.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Performance.Rendering;

public sealed class DisableGrassRendering : Feature
{
    public override string KeybindId => "TelvaRen.Features.Performance.DisableGrassRendering";

    private const float RefreshInterval = 1f;
    private readonly Dictionary<int, GrassRendererState> _states = new Dictionary<int, GrassRendererState>();
    private readonly List<int> _staleIds = new List<int>();
    private float _nextRefreshAt;

    public DisableGrassRendering()
    {
        Name = "Disable Grass Rendering";
        Description = "Disables PEAK's local compute grass renderers and releases their GPU buffers. " +
                      "Does not destroy Photon or gameplay objects.";
    }

    protected override void OnEnable()
    {
        // With zero, the next OnTick refreshes as well.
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
        // The next refresh is scheduled first, one second from now.
        _nextRefreshAt = Time.unscaledTime + RefreshInterval;

        GrassRenderer[] renderers =
            Object.FindObjectsByType<GrassRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int index = 0; index < renderers.Length; index++)
        {
            GrassRenderer renderer = renderers[index];
            if (!renderer)
                continue;

            int id = renderer.GetInstanceID();
            // A snapshot is made only for a new ID or a replaced object, so the value saved before
            // the first disable survives later passes that see the renderer already off.
            if (!_states.TryGetValue(id, out GrassRendererState state) || state.Renderer != renderer)
                _states[id] = new GrassRendererState(renderer, renderer.enabled);

            // Disabling GrassRenderer triggers Unity's OnDisable path, which releases local GPU memory.
            if (renderer.enabled)
                renderer.enabled = false;
        }

        RemoveDestroyedStates();
    }

    private void RemoveDestroyedStates()
    {
        _staleIds.Clear();
        foreach (KeyValuePair<int, GrassRendererState> pair in _states)
        {
            if (!pair.Value.Renderer)
                _staleIds.Add(pair.Key);
        }

        // Removed after the loop, because a Dictionary cannot be changed during foreach.
        for (int index = 0; index < _staleIds.Count; index++)
            _states.Remove(_staleIds[index]);
    }

    private void RestoreAll()
    {
        foreach (GrassRendererState state in _states.Values)
        {
            // Only restores live renderers whose current state differs from the saved one.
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
