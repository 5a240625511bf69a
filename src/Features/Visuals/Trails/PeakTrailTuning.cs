/*
 * Provides two trail menu sliders: lifetime from 5 to 300 seconds in whole-second steps, and width
 * from 0.01 to 0.35 metres in steps of 0.01. Each change is clamped into PeakTrailSettings, then
 * PeakTrailRuntime.Update runs at once. Existing trails notice the new value through the settings
 * comparison there, without waiting for the next tick.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals.Trails
{
    public class PeakTrailLifetime : NumberFeature
    {
        public PeakTrailLifetime()
        {
            Name = "Trail Lifetime";
            Description = "How long trail segments remain visible, up to five minutes.";
            Min = 5.0f;
            Max = 300.0f;
            Value = PeakTrailSettings.Lifetime;
            Step = 1.0f;
            Decimals = 0;
            Unit = "s";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.PeakTrailLifetime";

        protected override void OnValueChanged(float newValue)
        {
            PeakTrailSettings.Lifetime = Mathf.Clamp(newValue, Min, Max);
            // Running Update right after the store reconfigures live trails immediately with the
            // new lifetime.
            PeakTrailRuntime.Update();
        }
    }

    public class PeakTrailWidth : NumberFeature
    {
        public PeakTrailWidth()
        {
            Name = "Trail Width";
            Description = "How wide player trails appear.";
            Min = 0.010f;
            Max = 0.350f;
            Value = PeakTrailSettings.Width;
            Step = 0.01f;
            Decimals = 2;
            Unit = "m";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.PeakTrailWidth";

        protected override void OnValueChanged(float newValue)
        {
            PeakTrailSettings.Width = Mathf.Clamp(newValue, Min, Max);
            // Running Update right after the store reconfigures live trails immediately with the
            // new width.
            PeakTrailRuntime.Update();
        }
    }
}
