/*
 * Slider from 1.2 to 8 m in 0.1 m steps that starts at ThirdPersonRuntime.Distance and writes each
 * change straight back to it.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals
{
    public class ThirdPersonDistance : NumberFeature
    {
        public ThirdPersonDistance()
        {
            Name = "Third Person Distance";
            Description = "Controls how far behind your character the third-person camera sits.";
            Min = 1.2f;
            Max = 8f;
            Value = ThirdPersonRuntime.Distance;
            Step = 0.1f;
            Decimals = 1;
            Unit = "m";
        }

        protected override void OnValueChanged(float newValue)
        {
            ThirdPersonRuntime.Distance = newValue;
        }
    }
}
