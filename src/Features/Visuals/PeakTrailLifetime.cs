/*
 * Slider setting, 5 to 300 whole seconds, for how long trail segments stay visible, applied at
 * once.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals;

public class PeakTrailLifetime : NumberFeature
{
    public PeakTrailLifetime()
    {
        Name = "Trail Lifetime";
        Description = "How long trail segments remain visible, up to five minutes.";
        Min = 5f;
        Max = 300f;
        Value = PeakTrailSettings.Lifetime;
        Step = 1f;
        Decimals = 0;
        Unit = "s";
    }

    protected override void OnValueChanged(float newValue)
    {
        // Clamped again before saving, then the trail runtime is told to update.
        PeakTrailSettings.Lifetime = Mathf.Clamp(newValue, Min, Max);
        PeakTrailRuntime.Update();
    }
}
