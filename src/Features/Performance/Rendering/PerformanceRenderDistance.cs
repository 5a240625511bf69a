/*
 * A slider that stores the camera render distance in PerformanceRuntime, kept within 100 to 3000
 * m.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Performance.Rendering;

public class PerformanceRenderDistance : MigratedPerformanceNumberFeature
{
    public override string KeybindId => "TelvaRen.Features.Performance.PerformanceRenderDistance";

    public PerformanceRenderDistance()
    {
        Name = "Camera Render Distance";
        Description = "Camera render distance used while Performance Preset is enabled.";
        Min = 100f;
        Max = 3000f;
        Value = PerformanceRuntime.RenderDistance;
        Step = 50f;
        Decimals = 0;
        Unit = "m";
    }

    protected override void OnValueChanged(float newValue)
    {
        // Clamped before storing, so a typed 50 is saved as 100 m.
        PerformanceRuntime.RenderDistance = Mathf.Clamp(newValue, Min, Max);
    }
}
