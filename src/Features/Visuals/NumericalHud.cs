/*
 * Menu features that write HUD number options into NumericalHudSettings and ask
 * NumericalHudRuntime to rebuild. NumericalHud owns the on/off state and the scale: enabling
 * stores the clamped scale and rebuilds, disabling clears, and every tick is forwarded to the
 * runtime. The affliction and altitude toggles only flip their setting, and they rebuild only when
 * the value actually changes.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals;

public class NumericalHud : NumberBoolFeature
{
    public NumericalHud()
    {
        Name = "Numerical HUD";
        Description = "Toggle numbers on PEAK's HUD and adjust their scale.";
        Min = 0.7f;
        Max = 1.6f;
        Value = NumericalHudSettings.Scale;
        Step = 0.05f;
        Decimals = 2;
        Unit = "x";
    }

    protected override void OnEnable()
    {
        NumericalHudSettings.Scale = Mathf.Clamp(Value, Min, Max);
        NumericalHudRuntime.Enabled = true;
        NumericalHudRuntime.Rebuild();
    }

    protected override void OnDisable()
    {
        NumericalHudRuntime.Enabled = false;
        NumericalHudRuntime.Clear();
    }

    public override void OnTick()
    {
        NumericalHudRuntime.Tick();
    }

    protected override void OnValueChanged(float newValue)
    {
        var scale = Mathf.Clamp(newValue, Min, Max);
        // A slider change that clamps to the stored scale, such as pushing past 1.6 while already
        // at 1.6, causes no rebuild.
        if (Mathf.Approximately(NumericalHudSettings.Scale, scale)) return;

        NumericalHudSettings.Scale = scale;
        // While disabled, the scale is only stored; OnEnable rebuilds with it later.
        if (Enabled) NumericalHudRuntime.Rebuild();
    }
}

public class NumericalHudAfflictions : Feature
{
    public NumericalHudAfflictions()
    {
        Name = "Numerical HUD Afflictions";
        Description = "Includes affliction numbers on the existing affliction HUD icons.";
        Enabled = true;
    }

    protected override void OnEnable()
    {
        // The guard skips a rebuild when the setting already matches, such as when the feature is
        // re-enabled while the flag is still set.
        if (NumericalHudSettings.ShowAfflictions) return;

        NumericalHudSettings.ShowAfflictions = true;
        NumericalHudRuntime.Rebuild();
    }

    protected override void OnDisable()
    {
        if (!NumericalHudSettings.ShowAfflictions) return;

        NumericalHudSettings.ShowAfflictions = false;
        NumericalHudRuntime.Rebuild();
    }
}

public class NumericalHudAltitude : Feature
{
    public NumericalHudAltitude()
    {
        Name = "Numerical HUD Altitude";
        Description = "Shows your local altitude directly above the stamina bar while Numerical HUD is enabled.";
        Enabled = true;
    }

    protected override void OnEnable()
    {
        if (NumericalHudSettings.ShowAltitude) return;

        NumericalHudSettings.ShowAltitude = true;
        NumericalHudRuntime.Rebuild();
    }

    protected override void OnDisable()
    {
        // The same guard in reverse: disabling rebuilds only if altitude display was actually on.
        if (!NumericalHudSettings.ShowAltitude) return;

        NumericalHudSettings.ShowAltitude = false;
        NumericalHudRuntime.Rebuild();
    }
}
