/*
 * Number setting for the Performance Preset frame cap, 30 to 600 fps in steps of 5, stored in
 * `PerformanceRuntime.TargetFrameRate`, which `FpsBoostMode` clamps to 30–240 when applying.
 */
using UnityEngine;
using TelvaRen.UI;

namespace TelvaRen.Features.Performance.Frame_Rate
{
    public class PerformanceTargetFps : MigratedPerformanceNumberFeature
    {
        public override string KeybindId => "TelvaRen.Features.Performance.PerformanceTargetFps";

        public PerformanceTargetFps()
        {
            Name = "Target Frame Rate";
            Description = "Application frame-rate cap used while Performance Preset is enabled.";
            Min = 30f;
            Max = 600f;
            // Starts from the stored value, so the slider reflects the current setting when it is
            // created.
            Value = PerformanceRuntime.TargetFrameRate;
            Step = 5f;
            Decimals = 0;
            Unit = "fps";
        }

        protected override void OnValueChanged(float newValue)
        {
            // Rounds and then clamps; for example 62.4 is stored as 62.
            PerformanceRuntime.TargetFrameRate = Mathf.Clamp(Mathf.RoundToInt(newValue), (int)Min, (int)Max);
        }
    }
}
