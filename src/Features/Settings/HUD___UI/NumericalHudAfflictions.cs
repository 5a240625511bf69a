/*
 * Three feature toggles copy their state into MenuFeatures flags and have NumericalHudRuntime
 * rebuild. The two sub-toggles return early when their flag already matches, so a repeated enable
 * or disable triggers no extra rebuild. NumericalHud also holds a scale in the 0.7 to 1.6 range,
 * stored in NumericalHudSettings.Scale. Disabling it clears the runtime instead of rebuilding, and
 * its OnTick forwards to NumericalHudRuntime.Tick.
 */
using TelvaRen.Core;
using TelvaRen.Features.Inventory;
using TelvaRen.Features.Visuals;
using UnityEngine;

namespace TelvaRen.Features.Settings.HUD___UI;

public class NumericalHudAfflictions : Feature
{
    public NumericalHudAfflictions()
    {
        Name = "Numerical HUD Afflictions";
        Description = "Includes affliction numbers on the existing affliction HUD icons.";
        Enabled = true;
    }

    public override string KeybindId => "TelvaRen.Features.Visuals.NumericalHudAfflictions";

    protected override void OnEnable()
    {
        // If the flag is already set, the rebuild is skipped.
        if (MenuFeatures.NumericalHudAfflictions)
        {
            return;
        }

        MenuFeatures.NumericalHudAfflictions = true;
        NumericalHudRuntime.Rebuild();
    }

    protected override void OnDisable()
    {
        // If the flag is already clear, the rebuild is skipped.
        if (!MenuFeatures.NumericalHudAfflictions)
        {
            return;
        }

        MenuFeatures.NumericalHudAfflictions = false;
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

    public override string KeybindId => "TelvaRen.Features.Visuals.NumericalHudAltitude";

    protected override void OnEnable()
    {
        if (MenuFeatures.NumericalHudAltitude)
        {
            return;
        }

        MenuFeatures.NumericalHudAltitude = true;
        NumericalHudRuntime.Rebuild();
    }

    protected override void OnDisable()
    {
        if (!MenuFeatures.NumericalHudAltitude)
        {
            return;
        }

        MenuFeatures.NumericalHudAltitude = false;
        NumericalHudRuntime.Rebuild();
    }
}

public class NumericalHud : NumberBoolFeature
{
    public NumericalHud()
    {
        Name = "Numerical HUD";
        Description = "Toggle numbers on PEAK's HUD and adjust their scale.";
        Min = 0.7f;
        Max = 1.6f;
        // The slider starts at the stored scale, so a previously chosen value is shown.
        Value = NumericalHudSettings.Scale;
        Step = 0.05f;
        Decimals = 2;
        Unit = "x";
    }

    public override string KeybindId => "TelvaRen.Features.Visuals.NumericalHud";

    protected override void OnEnable()
    {
        // The current value is clamped into range and stored before the flag is set and the
        // rebuild runs, so the rebuild sees the final scale.
        NumericalHudSettings.Scale = Mathf.Clamp(Value, Min, Max);
        MenuFeatures.NumericalHud = true;
        NumericalHudRuntime.Rebuild();
    }

    protected override void OnDisable()
    {
        MenuFeatures.NumericalHud = false;
        // Disabling clears the runtime instead of rebuilding it.
        NumericalHudRuntime.Clear();
    }

    public override void OnTick()
    {
        NumericalHudRuntime.Tick();
    }

    protected override void OnValueChanged(float newValue)
    {
        var clamped = Mathf.Clamp(newValue, Min, Max);
        // Values within floating-point tolerance of the stored scale cause no rebuild. While the
        // feature is disabled, the new scale is only stored.
        if (Mathf.Approximately(NumericalHudSettings.Scale, clamped))
        {
            return;
        }

        NumericalHudSettings.Scale = clamped;
        if (Enabled)
        {
            NumericalHudRuntime.Rebuild();
        }
    }
}
