/*
 * Switch for the third-person view that drives ThirdPersonRuntime.Enabled. Enabling sets the flag
 * at once through OnTick, every tick sets it again while on, and disabling clears it.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals
{
    public class ThirdPersonCamera : Feature
    {
        public ThirdPersonCamera()
        {
            Name = "Third Person";
            Description = "Moves the local camera behind your character while enabled.";
        }

        protected override void OnEnable()
        {
            OnTick();
        }

        protected override void OnDisable()
        {
            ThirdPersonRuntime.Enabled = false;
        }

        public override void OnTick()
        {
            ThirdPersonRuntime.Enabled = true;
        }
    }
}
