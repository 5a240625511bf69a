/*
 * Exposes five slider settings that set how often remote character ragdolls update in three
 * distance bands: a near rate, a medium-distance threshold, a medium rate, a far-distance
 * threshold and a far rate. Each constructor seeds its slider from the matching static in
 * EntityPerformanceSettings, so the UI opens at whatever that static holds. Each OnValueChanged
 * writes the new value back to that static. Those statics are the only state the classes share.
 */
using TelvaRen.Core;
using TelvaRen.Runtime.Performance;
using UnityEngine;

namespace TelvaRen.Features.Performance
{
    public class RagdollNearUpdateSpeed : MigratedPerformanceNumberFeature
    {
        public RagdollNearUpdateSpeed()
        {
            Name = "Near Update Speed";
            Description = "Remote character ragdoll updates per second before the medium-distance threshold. Base game is about 60.";
            Min = 0;
            Max = 60;
            // Opens at the current shared value, which defaults to 5 updates per second.
            Value = EntityPerformanceSettings.CharacterUpdateSpeed;
            Step = 1;
            Decimals = 0;
            Unit = "/s";
        }

        protected override void OnValueChanged(float newValue)
        {
            // The value is clamped again on write, so anything outside the slider range still
            // lands inside it. For example, 75 becomes 60 and -3 becomes 0, and 0 itself is
            // allowed.
            EntityPerformanceSettings.CharacterUpdateSpeed = Mathf.Clamp(newValue, Min, Max);
        }
    }

    public class RagdollMediumDistance : MigratedPerformanceNumberFeature
    {
        public RagdollMediumDistance()
        {
            Name = "Medium Distance";
            Description = "Distance where remote ragdolls switch from near update speed to medium update speed.";
            Min = 5;
            Max = 250;
            // Defaults to 30 m, and with Step 5 the slider moves in 5 m increments between 5 and
            // 250.
            Value = EntityPerformanceSettings.CharacterMediumDistance;
            Step = 5;
            Decimals = 0;
            Unit = "m";
        }

        protected override void OnValueChanged(float newValue)
        {
            // Each distance is clamped only against its own range, so 2 becomes 5 here.
            EntityPerformanceSettings.CharacterMediumDistance = Mathf.Clamp(newValue, Min, Max);
        }
    }

    public class RagdollMediumUpdateSpeed : MigratedPerformanceNumberFeature
    {
        public RagdollMediumUpdateSpeed()
        {
            Name = "Medium Update Speed";
            Description = "Remote character ragdoll updates per second after the medium-distance threshold.";
            Min = 0;
            Max = 60;
            Value = EntityPerformanceSettings.CharacterMediumUpdateSpeed;
            Step = 1;
            Decimals = 0;
            Unit = "/s";
        }

        protected override void OnValueChanged(float newValue)
        {
            EntityPerformanceSettings.CharacterMediumUpdateSpeed = Mathf.Clamp(newValue, Min, Max);
        }
    }

    public class RagdollFarDistance : MigratedPerformanceNumberFeature
    {
        public RagdollFarDistance()
        {
            Name = "Far Distance";
            Description = "Distance where remote ragdolls switch from medium update speed to far update speed.";
            Min = 10;
            Max = 500;
            // Defaults to 60 m, twice the default medium distance, and can range from 10 to 500.
            Value = EntityPerformanceSettings.CharacterFarDistance;
            Step = 5;
            Decimals = 0;
            Unit = "m";
        }

        protected override void OnValueChanged(float newValue)
        {
            EntityPerformanceSettings.CharacterFarDistance = Mathf.Clamp(newValue, Min, Max);
        }
    }

    public class RagdollFarUpdateSpeed : MigratedPerformanceNumberFeature
    {
        public RagdollFarUpdateSpeed()
        {
            Name = "Far Update Speed";
            Description = "Remote character ragdoll updates per second after the far-distance threshold.";
            Min = 0;
            Max = 60;
            Value = EntityPerformanceSettings.CharacterFarUpdateSpeed;
            Step = 1;
            Decimals = 0;
            Unit = "/s";
        }

        protected override void OnValueChanged(float newValue)
        {
            EntityPerformanceSettings.CharacterFarUpdateSpeed = Mathf.Clamp(newValue, Min, Max);
        }
    }
}
