/*
 * Gives ropes four local color channels: preview and placed for normal ropes (0, 1) and for
 * anti-gravity ropes (2, 3). Each option forwards its color to a static runtime that they all
 * share. A Harmony postfix on RopeBoneVisualizer.LateUpdate reapplies tints every frame, and Tick
 * scans visualizers and RopeAnchors once per second. New visualizers and anchors become tracked
 * only while some channel is overridden. Reset clears the flags, reapplies every tracked state so
 * each tint receives false, and then forgets them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TelvaRen.Core;

namespace TelvaRen.Features.Visuals.Rope;

public abstract class RopeColorOption : ColorFeature, IDisposable
{
    protected RopeColorOption()
    {
        // Subclasses set only Name, so the normal and anti-rope options share the names "Preview
        // Color" and "Placed Color".
        Value = RopeColorRuntime.Defaults[Channel];
        Description = "Local color for all matching ropes, regardless of who placed them. Independent of Infinite Rope.";
    }
    public override bool TickWhenDisabled => true;
    protected abstract int Channel { get; }
    public void Dispose() => RopeColorRuntime.Reset();
    protected override void OnColorChanged(Color newColor) => RopeColorRuntime.Set(Channel, newColor);
    public override void OnTick() => RopeColorRuntime.Tick();
}

public sealed class RopePreviewColor : RopeColorOption
{
    public RopePreviewColor() => Name = "Preview Color";
    protected override int Channel => 0;
    public override string KeybindId => "TelvaRen.Features.Self.Items.Charges.RopeVisualColor";
}

public sealed class RopePlacedColor : RopeColorOption
{
    public RopePlacedColor() => Name = "Placed Color";
    protected override int Channel => 1;
    public override string KeybindId => "TelvaRen.Features.Self.Items.Charges.PlacedRopeColor";
}

public sealed class AntiRopePreviewColor : RopeColorOption
{
    public AntiRopePreviewColor() => Name = "Preview Color";
    protected override int Channel => 2;
}

public sealed class AntiRopePlacedColor : RopeColorOption
{
    public AntiRopePlacedColor() => Name = "Placed Color";
    protected override int Channel => 3;
}

public sealed class ResetRopeColors : ButtonFeature
{
    public ResetRopeColors()
    {
        Name = "Reset Colors";
        ButtonLabel = "Reset";
        Description = "Restores original rope and anti-rope colors.";
    }
    /// <summary>
    /// Any RopeColorOption that is not one of the first three types falls through to Defaults[3].
    /// </summary>
    public override void Execute()
    {
        foreach (TelvaRen.Core.Feature feature in FeatureManager.Current.All)
            if (feature is RopeColorOption option)
                option.SetColor(option is RopePreviewColor ? RopeColorRuntime.Defaults[0] : option is RopePlacedColor ? RopeColorRuntime.Defaults[1] : option is AntiRopePreviewColor ? RopeColorRuntime.Defaults[2] : RopeColorRuntime.Defaults[3]);
        RopeColorRuntime.Reset();
    }
}

internal static class RopeColorRuntime
{
    /// <summary>
    /// Channels 0 and 2 have identical defaults, so normal and anti-rope previews start with the
    /// same color.
    /// </summary>
    internal static readonly Color[] Defaults = { new(.100f,.600f,1f), new(.650f,.450f,.25f), new(.100f,.600f,1f), new(.600f,.300f,.800f) };
    private static readonly Color[] Colors = (Color[])Defaults.Clone();
    private static readonly bool[] Active = new bool[4];
    /// <summary>
    /// Both dictionaries are keyed by Unity objects; Tick prunes destroyed keys.
    /// </summary>
    private static readonly Dictionary<RopeBoneVisualizer, RopeColors> Ropes = new();
    private static readonly Dictionary<RopeAnchor, AnchorColors> Anchors = new();
    private static float _nextDiscoveryAt;
    private static bool HasOverrides => Active[0] || Active[1] || Active[2] || Active[3];

    /// <summary>
    /// Same rule as the lava runtime: clearing the last override resets everything, and otherwise
    /// the zeroed timer forces an immediate scan.
    /// </summary>
    public static void Set(int channel, Color color)
    {
        Colors[channel] = color;
        Active[channel] = color != Defaults[channel];
        if (!HasOverrides) { Reset(); return; }
        _nextDiscoveryAt = 0f;
        Tick();
    }

    /// <summary>
    /// With no overrides, only visualizers already tracked are updated, and they receive their
    /// inactive flags; untracked ones are left alone. State is created lazily on the first call
    /// while an override exists.
    /// </summary>
    public static void Apply(RopeBoneVisualizer? visualizer)
    {
        if (!visualizer || (!HasOverrides && !Ropes.ContainsKey(visualizer)))
            return;
        if (!Ropes.TryGetValue(visualizer, out RopeColors? state))
        {
            state = new RopeColors(visualizer);
            Ropes.Add(visualizer, state);
        }
        state.Apply();
    }

    public static void Tick()
    {
        // Keeps running while tracked entries remain, even with no overrides, so those entries
        // still get pruned.
        if ((!HasOverrides && Ropes.Count == 0 && Anchors.Count == 0) || Time.unscaledTime < _nextDiscoveryAt) return;
        _nextDiscoveryAt = Time.unscaledTime + 1f;
        // Skips inactive visualizers, but the anchor scan below includes inactive anchors.
        foreach (RopeBoneVisualizer visualizer in UnityEngine.Object.FindObjectsByType<RopeBoneVisualizer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            Apply(visualizer);

        foreach (RopeAnchor anchor in UnityEngine.Object.FindObjectsByType<RopeAnchor>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!Anchors.TryGetValue(anchor, out AnchorColors? state))
            {
                // A new anchor is only tracked while an override exists.
                if (!HasOverrides)
                    continue;
                state = new AnchorColors(anchor);
                Anchors.Add(anchor, state);
            }
            state.Apply();
        }

        // Keys are copied into a list because removing from a Dictionary during enumeration
        // throws; `!visualizer` is true for destroyed objects.
        foreach (RopeBoneVisualizer visualizer in new List<RopeBoneVisualizer>(Ropes.Keys))
            if (!visualizer)
                Ropes.Remove(visualizer);
        foreach (RopeAnchor anchor in new List<RopeAnchor>(Anchors.Keys))
            if (!anchor)
                Anchors.Remove(anchor);
    }

    /// <summary>
    /// Flags are cleared before the Apply calls, so each tint receives false for its channel before
    /// its state is dropped.
    /// </summary>
    public static void Reset()
    {
        Array.Clear(Active, 0, Active.Length);
        foreach (RopeColors state in Ropes.Values)
            state.Apply();
        foreach (AnchorColors state in Anchors.Values)
            state.Apply();
        Ropes.Clear();
        Anchors.Clear();
        _nextDiscoveryAt = 0f;
    }

    private sealed class RopeColors
    {
        private readonly Runtime.Visuals.LocalMaterialTint _preview;
        private readonly Runtime.Visuals.LocalMaterialTint _placed;
        /// <summary>
        /// May be null; Apply then uses the normal-rope channels.
        /// </summary>
        private readonly global::Rope? _rope;

        public RopeColors(RopeBoneVisualizer visualizer)
        {
            _rope = visualizer.GetComponent<global::Rope>();
            _preview = new Runtime.Visuals.LocalMaterialTint(visualizer.ghostMaterial, null, 0, vertexGhost: true);
            _placed = new Runtime.Visuals.LocalMaterialTint(visualizer.ropeMaterial, null, 0);
        }

        public void Apply()
        {
            // Example: an antigrav rope gives preview channel 2 and placed channel 3, and any
            // other rope gives 0 and 1.
            int channel = _rope && _rope.antigrav ? 2 : 0;
            _preview.Set(Active[channel], Colors[channel]);
            _placed.Set(Active[channel + 1], Colors[channel + 1]);
        }
    }

    private sealed class AnchorColors
    {
        private readonly bool _anti;
        private readonly List<Runtime.Visuals.LocalMaterialTint> _materials = new();

        public AnchorColors(RopeAnchor anchor)
        {
            // Decided once, from an Antigrav component or "Anti" in the name; later changes to the
            // anchor are not seen.
            _anti = anchor.GetComponent<Antigrav>() || anchor.name.IndexOf("Anti", StringComparison.OrdinalIgnoreCase) >= 0;
            // With no normalPart the tint list stays empty, and Apply does nothing.
            if (!anchor.normalPart)
                return;
            // Includes inactive children and skips null material slots.
            foreach (Renderer renderer in anchor.normalPart.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i])
                        _materials.Add(new Runtime.Visuals.LocalMaterialTint(materials[i], renderer, i));
            }
        }

        public void Apply()
        {
            int channel = _anti ? 3 : 1;
            foreach (Runtime.Visuals.LocalMaterialTint material in _materials)
                material.Set(Active[channel], Colors[channel]);
        }
    }
}

/// <summary>
/// The postfix runs after every LateUpdate, so tracked ropes get their tint reapplied each frame.
/// </summary>
[HarmonyPatch(typeof(RopeBoneVisualizer), "LateUpdate")]
internal static class LocalRopeColorPatch
{
    private static void Postfix(RopeBoneVisualizer __instance) => RopeColorRuntime.Apply(__instance);
}
