/*
 * Holds two profile card menu options that store settings and draw nothing themselves. The first
 * is a toggle, starting enabled, that mirrors its state into MenuFeatures.ProfileCardsExcludeSelf.
 * The second is a slider from 1 to 1000 metres in steps of 10 that writes the clamped maximum
 * drawing distance into ProfileCardSettings.MaxDistance.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals.Profile_Cards
{
    public class ProfileCardsSelectedOnly : Feature
    {
        public ProfileCardsSelectedOnly()
        {
            Name = "Exclude Self";
            Description = "Hides your local player card while profile cards are enabled.";
            // Starts in the enabled state.
            Enabled = true;
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.ProfileCardsSelectedOnly";

        protected override void OnEnable()
        {
            MenuFeatures.ProfileCardsExcludeSelf = true;
        }

        protected override void OnDisable()
        {
            MenuFeatures.ProfileCardsExcludeSelf = false;
        }
    }

    public class ProfileCardsMaxDistance : NumberFeature
    {
        public ProfileCardsMaxDistance()
        {
            Name = "Profile Card Distance";
            Description = "Maximum distance for drawing profile cards.";
            Min = 1.0f;
            Max = 1000.0f;
            // The slider starts from the current stored distance rather than a fixed default.
            Value = ProfileCardSettings.MaxDistance;
            Step = 10.0f;
            Decimals = 0;
            Unit = "m";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.ProfileCardsMaxDistance";

        protected override void OnValueChanged(float newValue)
        {
            // Clamping here keeps ProfileCardSettings.MaxDistance between 1 and 1000 whatever
            // value is passed in.
            ProfileCardSettings.MaxDistance = Mathf.Clamp(newValue, Min, Max);
        }
    }
}
