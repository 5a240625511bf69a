/*
 * Menu toggle that passes its on/off state to MoreScoutsRuntime.SetExtraCampfireFood; turning it
 * off also posts an info notification, while turning it on does not.
 */
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Host
{
    public class ExtraCampfireFood : Feature
    {
        public ExtraCampfireFood()
        {
            Name = "Extra Campfire Food";
            Description = "Adds marshmallows and hotdogs at each biome's campfire when the expedition started with more than 4 scouts. The amount is fixed at the start of the run, so scouts joining or leaving mid-run never change it. Host only.";
            // The starting state is read from the stored MenuFeatures.ExtraCampfireFood flag
            // through SetEnabledSilently, not by assigning Enabled.
            SetEnabledSilently(MenuFeatures.ExtraCampfireFood);
        }

        protected override void OnEnable()
        {
            MoreScoutsRuntime.SetExtraCampfireFood(true);
        }

        protected override void OnDisable()
        {
            MoreScoutsRuntime.SetExtraCampfireFood(false);
            NotificationSystem.Push("Extra Campfire Food", "Disabled. Food already spawned stays where it is.", NotificationKind.Info);
        }
    }
}
