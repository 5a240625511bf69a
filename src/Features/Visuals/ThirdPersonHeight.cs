/*
 * Slider from -1 to 2 m in 0.05 m steps that starts at ThirdPersonRuntime.Height and writes each
 * change back to it, so negative values are allowed.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals
{
    public class ThirdPersonHeight : NumberFeature
    {
        public ThirdPersonHeight()
        {
            Name = "Third Person Height";
            Description = "Controls the vertical offset for the third-person camera.";
            Min = -1f;
            Max = 2f;
            Value = ThirdPersonRuntime.Height;
            Step = 0.05f;
            Decimals = 2;
            Unit = "m";
        }

        protected override void OnValueChanged(float newValue)
        {
            ThirdPersonRuntime.Height = newValue;
        }
    }
}
