/*
 * Exposes the in-world profile card scale as a menu slider from 0.65x to 1.50x in 0.05 steps. It
 * starts from ProfileCardSettings.Scale and writes each change back there.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals.Profile_Cards
{
    public class ProfileCardScale : NumberFeature
    {
        public ProfileCardScale()
        {
            Name = "Profile Card Scale";
            Description = "Controls the size of in-world profile cards.";
            Min = 0.65f;
            Max = 1.50f;
            Value = ProfileCardSettings.Scale;
            Step = 0.05f;
            Decimals = 2;
            Unit = "x";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.ProfileCardScale";

        protected override void OnValueChanged(float newValue)
        {
            // Clamping here keeps ProfileCardSettings.Scale within Min and Max whatever value is
            // passed in.
            ProfileCardSettings.Scale = Mathf.Clamp(newValue, Min, Max);
        }
    }
}
