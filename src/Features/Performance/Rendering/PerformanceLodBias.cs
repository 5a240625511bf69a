/*
 * A slider that stores the LOD bias in PerformanceRuntime, kept within 0.25 to 1.25 in steps of
 * 0.05.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Performance.Rendering;

public class PerformanceLodBias : MigratedPerformanceNumberFeature
{
    public override string KeybindId => "TelvaRen.Features.Performance.PerformanceLodBias";

    public PerformanceLodBias()
    {
        Name = "LOD Detail Bias";
        Description = "Controls how quickly distant models switch to lower-detail levels while Performance Preset is enabled.";
        Min = 0.25f;
        Max = 1.25f;
        Value = PerformanceRuntime.LodBias;
        Step = 0.05f;
        Decimals = 2;
        Unit = "x";
    }

    protected override void OnValueChanged(float newValue)
    {
        // Clamped before storing, so a typed 2.0 is saved as 1.25.
        PerformanceRuntime.LodBias = Mathf.Clamp(newValue, Min, Max);
    }
}
