/*
 * Lets the user recolor lava locally on three channels: surface (0), rising (1) and drip (2). Each
 * option forwards its color to one static runtime that they all share, which keeps the current
 * color and an active flag per channel. While any channel differs from its default, Tick rescans
 * the scene at most every 2 seconds. The scan binds each renderer material slot whose material
 * name contains "Lava" to a channel, and Tick pushes the colors to those bindings at most every
 * 0.25 seconds. Reset clears every flag, passes false to every bound tint and drops all tracking.
 */
using System;
using System.Collections.Generic;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals.Lava;

public abstract class LavaColorOption : ColorFeature, IDisposable
{
    /// <summary>
    /// Reads the abstract Channel while the base constructor runs; this works because every
    /// subclass returns a constant and needs no state of its own.
    /// </summary>
    protected LavaColorOption() => Value = LavaColorRuntime.Defaults[Channel];
    public override bool TickWhenDisabled => true;
    protected abstract int Channel { get; }
    /// <summary>
    /// Disposing any one option resets the shared runtime for all three channels, not just its own.
    /// </summary>
    public void Dispose() => LavaColorRuntime.Reset();
    protected override void OnColorChanged(Color newColor) => LavaColorRuntime.Set(Channel, newColor);
    /// <summary>
    /// All three options call the same Tick; the 0.25-second gate inside it means only the first
    /// call in each window does any work.
    /// </summary>
    public override void OnTick() => LavaColorRuntime.Tick();
}

public sealed class LavaSurfaceColor : LavaColorOption
{
    public LavaSurfaceColor()
    {
        Name = "Surface Color";
        Description = "Local color of lava pools, surfaces, bubbles, and haze.";
    }
    /// <summary>
    /// Channel 0 is also the fallback Classify returns for lava materials that match neither the
    /// rising nor the drip rules.
    /// </summary>
    protected override int Channel => 0;
}

public sealed class LavaRisingColor : LavaColorOption
{
    public LavaRisingColor()
    {
        Name = "Rising Color";
        Description = "Local color of rising lava and its effects. Does not affect rising gloom or ghosts.";
    }
    protected override int Channel => 1;
}

public sealed class LavaDripColor : LavaColorOption
{
    public LavaDripColor()
    {
        Name = "Drip Color";
        Description = "Local color of flowing and dripping lava streams and their effects.";
    }
    protected override int Channel => 2;
}

public sealed class ResetLavaColors : ButtonFeature
{
    public ResetLavaColors()
    {
        Name = "Reset Colors";
        ButtonLabel = "Reset";
        Description = "Restores original lava colors.";
    }
    /// <summary>
    /// Find can return null, and that option is then skipped. The Reset at the end clears the
    /// runtime whether or not the SetColor calls reached Set.
    /// </summary>
    public override void Execute()
    {
        FeatureManager.Current.Find<LavaSurfaceColor>()?.SetColor(LavaColorRuntime.Defaults[0]);
        FeatureManager.Current.Find<LavaRisingColor>()?.SetColor(LavaColorRuntime.Defaults[1]);
        FeatureManager.Current.Find<LavaDripColor>()?.SetColor(LavaColorRuntime.Defaults[2]);
        LavaColorRuntime.Reset();
    }
}

internal static class LavaColorRuntime
{
    /// <summary>
    /// Indexed by channel; Set compares against these to decide whether a channel counts as
    /// overridden.
    /// </summary>
    internal static readonly Color[] Defaults = { new(.95f,.25f,.02f), new(.95f,.30f,.04f), new(1f,.40f,.02f) };
    /// <summary>
    /// A copy, so writing a user color never changes the defaults used for comparison.
    /// </summary>
    private static readonly Color[] Colors = (Color[])Defaults.Clone();
    private static readonly bool[] Active = new bool[3];
    /// <summary>
    /// Keyed by renderer and material slot, so a renderer with several lava materials gets one
    /// binding per slot.
    /// </summary>
    private static readonly Dictionary<(Renderer, int), Binding> Bindings = new();
    /// <summary>
    /// Dead keys are gathered here and removed after the loop, because removing from a Dictionary
    /// while enumerating it throws.
    /// </summary>
    private static readonly List<(Renderer, int)> Stale = new();
    /// <summary>
    /// A reused buffer for GetSharedMaterials, so no new array is allocated per renderer.
    /// </summary>
    private static readonly List<Material> Materials = new();
    private static readonly List<Transform> RisingRoots = new();
    private static float _nextDiscoveryAt;
    private static float _nextApplyAt;
    private static bool HasOverrides => Active[0] || Active[1] || Active[2];

    /// <summary>
    /// Example: moving channel 1 back to its default while 0 and 2 are already default makes
    /// HasOverrides false, so Reset releases every tint. Otherwise both timers are zeroed, so the
    /// Tick call rediscovers and applies at once.
    /// </summary>
    public static void Set(int channel, Color color)
    {
        Colors[channel] = color;
        Active[channel] = color != Defaults[channel];
        if (!HasOverrides) { Reset(); return; }
        _nextDiscoveryAt = _nextApplyAt = 0f;
        Tick();
    }

    public static void Tick()
    {
        if (!HasOverrides || Time.unscaledTime < _nextApplyAt) return;
        _nextApplyAt = Time.unscaledTime + .25f;
        if (Time.unscaledTime >= _nextDiscoveryAt) { _nextDiscoveryAt = Time.unscaledTime + 2f; Discover(); }
        Stale.Clear();
        foreach (KeyValuePair<(Renderer, int), Binding> item in Bindings)
        {
            // Unity's bool conversion is false for destroyed renderers, so their bindings are
            // queued for removal instead of being tinted.
            if (!item.Key.Item1) { Stale.Add(item.Key); continue; }
            item.Value.Tint.Set(Active[item.Value.Channel], Colors[item.Value.Channel]);
        }
        foreach ((Renderer, int) key in Stale)
            Bindings.Remove(key);
    }

    /// <summary>
    /// Rising roots are rebuilt first because Classify reads them for every material slot in the
    /// renderer pass below.
    /// </summary>
    private static void Discover()
    {
        RisingRoots.Clear();
        foreach (LavaRising rising in UnityEngine.Object.FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (rising.risingFieldType == LavaRising.RisingFieldType.LAVA && rising.lava)
                RisingRoots.Add(rising.lava.transform);
        foreach (MovingLava lava in UnityEngine.Object.FindObjectsByType<MovingLava>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            RisingRoots.Add(lava.transform);

        foreach (Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            renderer.GetSharedMaterials(Materials);
            for (int slot = 0; slot < Materials.Count; slot++)
            {
                Material material = Materials[slot];
                var key = (renderer, slot);
                int channel = Classify(renderer, material);
                // An existing binding is kept only if the slot still classifies as lava and its
                // tint still matches the same material. Its channel is refreshed in case the
                // hierarchy changed; any other binding is released and removed before a new one
                // may be added.
                if (Bindings.TryGetValue(key, out Binding? binding))
                {
                    if (channel >= 0 && binding.Tint.Matches(material))
                    {
                        binding.Channel = channel;
                        continue;
                    }
                    binding.Tint.Set(false, default);
                    Bindings.Remove(key);
                }
                if (channel >= 0)
                    Bindings.Add(key, new Binding(channel, new Runtime.Visuals.LocalMaterialTint(material, renderer, slot)));
            }
        }
    }

    /// <summary>
    /// Order sets precedence: -1 if the material is missing or its name lacks "Lava" or contains
    /// "Vine", then 1 under a rising root, then 2 for "Stream" or a LavaRiver parent, else 0.
    /// Example: "LavaStream" under a MovingLava returns 1.
    /// </summary>
    private static int Classify(Renderer renderer, Material material)
    {
        if (!material || material.name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) < 0 || material.name.IndexOf("Vine", StringComparison.OrdinalIgnoreCase) >= 0)
            return -1;
        foreach (Transform root in RisingRoots)
            if (root && (renderer.transform == root || renderer.transform.IsChildOf(root)))
                return 1;
        if (material.name.IndexOf("Stream", StringComparison.OrdinalIgnoreCase) >= 0 || renderer.GetComponentInParent<LavaRiver>())
            return 2;
        return 0;
    }

    public static void Reset()
    {
        Array.Clear(Active, 0, Active.Length);
        foreach (Binding binding in Bindings.Values)
            binding.Tint.Set(false, default);
        Bindings.Clear();
        Materials.Clear();
        RisingRoots.Clear();
        Stale.Clear();
        // Zeroed timers make the next override discover and apply right away.
        _nextDiscoveryAt = _nextApplyAt = 0f;
    }

    /// <summary>
    /// Channel is mutable because Discover reclassifies surviving bindings in place.
    /// </summary>
    private sealed class Binding
    {
        public readonly Runtime.Visuals.LocalMaterialTint Tint;
        public int Channel;
        public Binding(int channel, Runtime.Visuals.LocalMaterialTint tint)
        {
            Tint = tint;
            Channel = channel;
        }
    }
}
