/*
 * Toggle, starting enabled, that leaves the local player out of trails by setting
 * MenuFeatures.PeakTrailsExcludeSelf and calling PeakTrailRuntime.Update at once. The local trail
 * is removed or created without waiting for a tick. Its OnTick also calls Update, which changes
 * nothing when the trails already match the settings.
 */
using TelvaRen.Core;

namespace TelvaRen.Features.Visuals.Trails
{
    public class PeakTrailsSelectedPlayer : Feature
    {
        public PeakTrailsSelectedPlayer()
        {
            Name = "Exclude Self";
            Description = "Hides your local player trail while Trails is enabled.";
            Enabled = true;
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.PeakTrailsSelectedPlayer";

        protected override void OnEnable()
        {
            MenuFeatures.PeakTrailsExcludeSelf = true;
            // The flag is set before Update, so the same call drops the local player's trail
            // through RemoveUnwanted.
            PeakTrailRuntime.Update();
        }

        protected override void OnDisable()
        {
            MenuFeatures.PeakTrailsExcludeSelf = false;
            // With the flag cleared, this Update creates a trail for the local player if trails
            // are on.
            PeakTrailRuntime.Update();
        }

        public override void OnTick()
        {
            PeakTrailRuntime.Update();
        }
    }
}
