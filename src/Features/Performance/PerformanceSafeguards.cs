/*
 * Toggle features for performance work, most of which only set or clear a shared MenuFeatures flag
 * in OnEnable and OnDisable; the classes that read those flags do the real work. The dead scout
 * feature also applies its change to characters that already exist, and undoes it on disable. The
 * mob sleep feature keeps its on/off flag separate from the distance it stores.
 * CheapWorldItemRendering does the work itself: every 4 seconds it finds active items and queues
 * any new ones. Each tick it processes up to 16 queued items. For each renderer it first saves the
 * original shadow, probe and motion-vector settings, then turns them down, and it puts the saved
 * values back on disable.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Performance;

/// <summary>
/// Starts enabled, unlike the other features here, and holds no state beyond the shared flag.
/// </summary>
public sealed class RuntimeStateSafeguards : Feature
{
    public RuntimeStateSafeguards()
    {
        Name = "Runtime State Safeguards";
        Description = "Skips isolated update frames when PEAK is still creating or replacing required runtime objects, preventing repeated exception overhead.";
        Enabled = true;
    }

    protected override void OnEnable() => MenuFeatures.RuntimeStateSafeguards = true;
    protected override void OnDisable() => MenuFeatures.RuntimeStateSafeguards = false;
}

public class SkipItemWind : MigratedPerformanceFeature
{
    public SkipItemWind()
    {
        Name = "Disable Item Wind";
        Description = "Skips wind-force simulation for world items.";
    }

    protected override void OnEnable() => MenuFeatures.SkipItemWind = true;
    protected override void OnDisable() => MenuFeatures.SkipItemWind = false;
}

public class SkipRemoteCharacterWind : MigratedPerformanceFeature
{
    public SkipRemoteCharacterWind()
    {
        Name = "Local-Only Character Wind";
        Description = "Applies wind-force simulation only to the local character.";
    }

    protected override void OnEnable() => MenuFeatures.SkipRemoteCharacterWind = true;
    protected override void OnDisable() => MenuFeatures.SkipRemoteCharacterWind = false;
}

public class DeadScoutColliderOptimization : MigratedPerformanceFeature
{
    public DeadScoutColliderOptimization()
    {
        Name = "Dead Scout Physics";
        Description = "Disables dead scout ragdoll colliders locally to reduce CPU-bound physics lag.";
        // The initial Enabled state follows whatever the shared flag holds when this object is
        // constructed.
        Enabled = MenuFeatures.DeadScoutColliderOptimization;
    }

    protected override void OnEnable()
    {
        MenuFeatures.DeadScoutColliderOptimization = true;
        // Existing characters are handled at once; disabling clears the flag and then calls the
        // matching restore.
        DeadScoutColliderOptimizationSettings.ApplyToExistingCharacters();
    }

    protected override void OnDisable()
    {
        MenuFeatures.DeadScoutColliderOptimization = false;
        DeadScoutColliderOptimizationSettings.RestoreModifiedCharacters();
    }
}

public class MobCullDistance : MigratedPerformanceNumberBoolFeature
{
    public MobCullDistance()
    {
        Name = "Distant Mob Sleep";
        Description = "Extends PEAK's mob sleep threshold to the selected camera distance and suppresses distant ambient raven updates.";
        Min = 100f;
        Max = 5000f;
        // The slider starts at the stored distance, so the shown value matches what is in effect.
        Value = EntityPerformanceSettings.MobSimulationDistance;
        Step = 50f;
        Decimals = 0;
        Unit = "m";
    }

    protected override void OnEnable() => MenuFeatures.SleepDistantMobs = true;
    protected override void OnDisable() => MenuFeatures.SleepDistantMobs = false;

    protected override void OnValueChanged(float newValue)
    {
        // Keeps the distance within 100 to 5000 m, so a typed 7000 is stored as 5000. The distance
        // is kept even while the sleep flag is off.
        EntityPerformanceSettings.MobSimulationDistance = Mathf.Clamp(newValue, Min, Max);
    }
}

public class CheapThrownItemRendering : MigratedPerformanceFeature
{
    public CheapThrownItemRendering()
    {
        Name = "Minimal Explosion Particles";
        Description = "Skips the decorative dynamite plume while preserving the explosion's gameplay behavior.";
    }

    protected override void OnEnable() => MenuFeatures.SkipExplosionPlume = true;
    protected override void OnDisable() => MenuFeatures.SkipExplosionPlume = false;
}

public class OptimizedCenterOfMass : MigratedPerformanceFeature
{
    public OptimizedCenterOfMass()
    {
        Name = "Rigid Body State Coalescing";
        Description = "Updates center-of-mass rigidbody values only when the calculated state has actually changed.";
    }

    protected override void OnEnable() => MenuFeatures.OptimizedCenterOfMass = true;
    protected override void OnDisable() => MenuFeatures.OptimizedCenterOfMass = false;
}

public sealed class CheapWorldItemRendering : MigratedPerformanceFeature
{
    /// <summary>
    /// Measured in unscaled seconds, so scans keep their pace when Time.timeScale is slowed or
    /// zero.
    /// </summary>
    private const float ScanInterval = 4f;
    /// <summary>
    /// Caps renderer work per tick. Destroyed items taken from the queue still count toward it.
    /// </summary>
    private const int MaxItemsPerFrame = 16;
    /// <summary>
    /// Original renderer settings, keyed by renderer instance ID, so OnDisable can restore them.
    /// </summary>
    private readonly Dictionary<int, RendererState> _rendererStates = new Dictionary<int, RendererState>();
    /// <summary>
    /// Items already seen, keyed by instance ID, so each scan only queues ones it has not seen
    /// before.
    /// </summary>
    private readonly Dictionary<int, Item> _knownItems = new Dictionary<int, Item>();
    private readonly Queue<Item> _pendingItems = new Queue<Item>();
    private readonly List<Renderer> _rendererBuffer = new List<Renderer>();
    /// <summary>
    /// Scratch list used by both prune methods one after the other, since a Dictionary cannot be
    /// edited while it is being enumerated.
    /// </summary>
    private readonly List<int> _deadIds = new List<int>(64);
    private float _nextScanAt;

    public CheapWorldItemRendering()
    {
        Name = "Simplified World Items";
        Description = "Reduces shadows, probes, and motion vectors on spawned item renderers. Enable when item-heavy levels are slow.";
    }

    protected override void OnEnable()
    {
        // The first periodic scan is due 4 s from now. The immediate scan fills the queue so work
        // can start on the next tick.
        _nextScanAt = Time.unscaledTime + ScanInterval;
        ScanForNewItems();
    }

    protected override void OnDisable()
    {
        // Restores the originals before the maps are cleared, because afterwards the saved values
        // are gone. A re-enable then scans and snapshots from scratch.
        foreach (RendererState state in _rendererStates.Values)
            state.Restore();

        _knownItems.Clear();
        _pendingItems.Clear();
        _rendererStates.Clear();
        _deadIds.Clear();
        _rendererBuffer.Clear();
        _nextScanAt = 0f;
    }

    public override void OnTick()
    {
        // While there is no live local character, nothing is scanned or processed. The queue is
        // kept for later.
        if (!Character.localCharacter)
            return;

        float now = Time.unscaledTime;
        if (now >= _nextScanAt)
        {
            _nextScanAt = now + ScanInterval;
            ScanForNewItems();
        }

        ProcessPendingItems();
    }

    private void ScanForNewItems()
    {
        // Only active items are found, so an inactive item is picked up by the first scan after it
        // becomes active.
        Item[] items = Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int index = 0; index < items.Length; index++)
        {
            Item item = items[index];
            if (!item)
                continue;

            int instanceId = item.GetInstanceID();
            // A new ID is recorded and queued. A known ID whose stored object differs is replaced
            // and queued. A known item with the same object is skipped, so it is optimized only
            // once while it stays known.
            if (!_knownItems.TryGetValue(instanceId, out Item knownItem))
            {
                _knownItems.Add(instanceId, item);
                _pendingItems.Enqueue(item);
            }
            else if (!ReferenceEquals(knownItem, item))
            {
                _knownItems[instanceId] = item;
                _pendingItems.Enqueue(item);
            }
        }

        // Pruning runs after the additions, so dead entries do not pile up between scans.
        PruneDeadItems();
        PruneDeadRenderers();
    }

    private void ProcessPendingItems()
    {
        int processed = 0;
        // With 40 items queued, ticks handle 16, 16 and then 8.
        while (_pendingItems.Count > 0 && processed < MaxItemsPerFrame)
        {
            Item item = _pendingItems.Dequeue();
            if (item)
                OptimizeItem(item);

            processed++;
        }
    }

    private void OptimizeItem(Item item)
    {
        // Includes renderers on inactive children. The shared buffer avoids a new list for every
        // item.
        item.GetComponentsInChildren(true, _rendererBuffer);
        for (int index = 0; index < _rendererBuffer.Count; index++)
            OptimizeRenderer(_rendererBuffer[index]);

        // Cleared so the buffer keeps no renderer references between items.
        _rendererBuffer.Clear();
    }

    private void OptimizeRenderer(Renderer renderer)
    {
        if (!renderer)
            return;

        int instanceId = renderer.GetInstanceID();
        // A snapshot is taken only for an unseen ID, or when the ID now maps to a different
        // object. An already-cheapened renderer therefore never overwrites its original values.
        if (!_rendererStates.TryGetValue(instanceId, out RendererState state) || !ReferenceEquals(state.Renderer, renderer))
        {
            state = new RendererState(renderer);
            _rendererStates[instanceId] = state;
        }

        ApplyCheapRendering(renderer);
    }

    private static void ApplyCheapRendering(Renderer renderer)
    {
        // Each property is written only when it differs from the target value.
        if (renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        if (renderer.receiveShadows)
            renderer.receiveShadows = false;

        if (renderer.reflectionProbeUsage != UnityEngine.Rendering.ReflectionProbeUsage.Off)
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        if (renderer.lightProbeUsage != UnityEngine.Rendering.LightProbeUsage.Off)
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

        if (renderer.motionVectorGenerationMode != MotionVectorGenerationMode.ForceNoMotion)
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
    }

    private void PruneDeadItems()
    {
        if (_knownItems.Count == 0)
            return;

        // IDs are collected first and removed afterwards, because removing from a Dictionary
        // during foreach throws.
        _deadIds.Clear();
        foreach (KeyValuePair<int, Item> pair in _knownItems)
        {
            // Unity's bool conversion is false for destroyed objects, so this finds destroyed
            // items.
            if (!pair.Value)
                _deadIds.Add(pair.Key);
        }

        for (int index = 0; index < _deadIds.Count; index++)
            _knownItems.Remove(_deadIds[index]);
    }

    private void PruneDeadRenderers()
    {
        if (_rendererStates.Count == 0)
            return;

        _deadIds.Clear();
        foreach (KeyValuePair<int, RendererState> pair in _rendererStates)
        {
            if (!pair.Value.IsAlive)
                _deadIds.Add(pair.Key);
        }

        for (int index = 0; index < _deadIds.Count; index++)
            _rendererStates.Remove(_deadIds[index]);
    }

    /// <summary>
    /// Snapshot of one renderer's five settings, taken before ApplyCheapRendering changes them.
    /// </summary>
    private sealed class RendererState
    {
        public readonly Renderer Renderer;
        private readonly UnityEngine.Rendering.ShadowCastingMode _shadowCastingMode;
        private readonly bool _receiveShadows;
        private readonly UnityEngine.Rendering.ReflectionProbeUsage _reflectionProbeUsage;
        private readonly UnityEngine.Rendering.LightProbeUsage _lightProbeUsage;
        private readonly MotionVectorGenerationMode _motionVectorGenerationMode;

        public RendererState(Renderer renderer)
        {
            Renderer = renderer;
            _shadowCastingMode = renderer.shadowCastingMode;
            _receiveShadows = renderer.receiveShadows;
            _reflectionProbeUsage = renderer.reflectionProbeUsage;
            _lightProbeUsage = renderer.lightProbeUsage;
            _motionVectorGenerationMode = renderer.motionVectorGenerationMode;
        }

        public bool IsAlive => Renderer;

        public void Restore()
        {
            // A destroyed renderer is skipped; its stale entry is dropped later by
            // PruneDeadRenderers.
            if (!Renderer)
                return;

            Renderer.shadowCastingMode = _shadowCastingMode;
            Renderer.receiveShadows = _receiveShadows;
            Renderer.reflectionProbeUsage = _reflectionProbeUsage;
            Renderer.lightProbeUsage = _lightProbeUsage;
            Renderer.motionVectorGenerationMode = _motionVectorGenerationMode;
        }
    }
}
