/*
 * Menu toggle whose state is kept in MenuFeatures.HostOnlyKiosk: enabling and disabling write that
 * flag, and the constructor reads it back into Enabled.
 */
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Host
{
    public class HostOnlyKiosk : Feature
    {
        public HostOnlyKiosk()
        {
            Name = "Host Only Kiosk";
            Description = "While you host, only you can start an expedition from the kiosk. Does nothing when you are not the host.";
            Enabled = MenuFeatures.HostOnlyKiosk;
        }

        protected override void OnEnable()
        {
            MenuFeatures.HostOnlyKiosk = true;
        }

        protected override void OnDisable()
        {
            MenuFeatures.HostOnlyKiosk = false;
            // Unlike OnEnable, disabling also resets HostOnlyKioskSettings' host start request
            // after the flag is cleared.
            HostOnlyKioskSettings.ResetHostStartRequest();
        }
    }
}
