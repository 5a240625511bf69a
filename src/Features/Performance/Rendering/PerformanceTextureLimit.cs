/*
 * A slider that stores a whole-number texture mipmap limit from 0 to 3 in PerformanceRuntime, with
 * text entry turned off.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Performance.Rendering;

public class PerformanceTextureLimit : MigratedPerformanceNumberFeature
{
    public override string KeybindId => "TelvaRen.Features.Performance.PerformanceTextureLimit";
    public override bool AllowTextInput => false;

    public PerformanceTextureLimit()
    {
        Name = "Texture Mipmap Limit";
        Description = "Uses lower-resolution texture mipmaps while Performance Preset is enabled; higher values save more memory.";
        Min = 0f;
        Max = 3f;
        Value = PerformanceRuntime.TextureMipmapLimit;
        Step = 1f;
        Decimals = 0;
    }

    protected override void OnValueChanged(float newValue)
    {
        // Rounded to the nearest int and then clamped: 2.6 becomes 3, and 4 also becomes 3.
        PerformanceRuntime.TextureMipmapLimit = Mathf.Clamp(Mathf.RoundToInt(newValue), (int)Min, (int)Max);
    }
}
