/*
 * Slider from 250 to 3000 m in 50 m steps that starts at HdPeakRuntime.RenderDistance and writes
 * each change back to it. HdPeakQuality reads it on its next tick for both shadow distance and
 * camera far clip.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals
{
    public class HdPeakRenderDistance : NumberFeature
    {
        public HdPeakRenderDistance()
        {
            Name = "HD Render Distance";
            Description = "Controls shadow and camera render distance while HD Peak Quality is enabled.";
            Min = 250f;
            Max = 3000f;
            Value = HdPeakRuntime.RenderDistance;
            Step = 50f;
            Decimals = 0;
            Unit = "m";
        }

        protected override void OnValueChanged(float newValue)
        {
            HdPeakRuntime.RenderDistance = newValue;
        }
    }
}
