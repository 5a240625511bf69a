using System;
using System.Collections.Generic;
using TelvaRen.Core;
using TelvaRen.Features.Game;
using UnityEngine;

namespace TelvaRen.Features.Actions;

/// <summary>
/// Mutes the bugle locally: every audio source on a bugle item in the scene (found by its shown or
/// prefab name, as the item groups match "bugle") is muted while the row is on, and gets its own
/// mute state back when the row is turned off.
/// </summary>
public sealed class DisableBugleSFX : Feature, IDisposable
{
    /// <summary>
    /// New bugles (spawned, dropped, picked up by others) are looked for twice a second.
    /// </summary>
    private const float DiscoveryInterval = 0.5f;

    private readonly Dictionary<AudioSource, bool> _originalMute = new();
    private float _nextDiscoveryAt;

    public DisableBugleSFX()
    {
        Name = "Disable Bugle SFX";
        Description = "Silences every bugle on this client, yours and other scouts'.";
    }

    protected override void OnEnable()
    {
        _nextDiscoveryAt = 0f;
        MuteBugles();
    }

    protected override void OnDisable() => Restore();

    public void Dispose() => Restore();

    public override void OnTick()
    {
        if (Time.unscaledTime < _nextDiscoveryAt) return;
        MuteBugles();
    }

    private void MuteBugles()
    {
        _nextDiscoveryAt = Time.unscaledTime + DiscoveryInterval;
        foreach (Item item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!IsBugle(item)) continue;
            foreach (AudioSource source in item.GetComponentsInChildren<AudioSource>(true))
            {
                if (!source) continue;
                // The first sighting keeps the source's own state, so a later pass never records
                // the mute set here.
                if (!_originalMute.ContainsKey(source)) _originalMute[source] = source.mute;
                source.mute = true;
            }
        }
    }

    private static bool IsBugle(Item item) =>
        item && (GameActions.GetItemName(item).IndexOf("bugle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 item.name.IndexOf("bugle", StringComparison.OrdinalIgnoreCase) >= 0);

    private void Restore()
    {
        foreach (KeyValuePair<AudioSource, bool> pair in _originalMute)
            if (pair.Key) pair.Key.mute = pair.Value;
        _originalMute.Clear();
    }
}
