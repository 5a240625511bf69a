/*
 * Slider from 0.5 to 6 in 0.1 steps that starts at HdPeakRuntime.LodBias and writes every change
 * back to it. HdPeakQuality clamps it to the same range and applies it on its next periodic tick.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals
{
    public class HdPeakLodBias : NumberFeature
    {
        public HdPeakLodBias()
        {
            Name = "HD LOD Bias";
            Description = "Controls how aggressively distant models keep higher detail when HD Peak Quality is enabled.";
            Min = 0.5f;
            Max = 6f;
            Value = HdPeakRuntime.LodBias;
            Step = 0.1f;
            Decimals = 1;
            Unit = "x";
        }

        protected override void OnValueChanged(float newValue)
        {
            HdPeakRuntime.LodBias = newValue;
        }
    }
}
