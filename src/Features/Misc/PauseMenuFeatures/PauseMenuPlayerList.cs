/*
 * Adds a toggle feature, on by default, that forwards its enable and disable events to
 * PauseMenuPlayerListRuntime.SetEnabled as true or false. The player list itself is left to that
 * runtime.
 */
using TelvaRen.Core;

namespace TelvaRen.Features.Misc.PauseMenuFeatures
{
    public sealed class PauseMenuPlayerList : Feature
    {
        public PauseMenuPlayerList()
        {
            Name = "Pause Menu Player List";
            Description = "Shows compact avatar, name, and volume rows with clickable Steam profiles; scrolls when more than 12 players are present.";
            Enabled = true;
        }

        protected override void OnEnable() => TelvaRen.Patches.Misc.PauseMenuPlayerListRuntime.SetEnabled(true);
        protected override void OnDisable() => TelvaRen.Patches.Misc.PauseMenuPlayerListRuntime.SetEnabled(false);
    }
}
