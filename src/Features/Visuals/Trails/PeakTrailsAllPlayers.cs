/*
 * Main trails toggle that sets MenuFeatures.PeakTrailsAllPlayers and calls PeakTrailRuntime.Update
 * at once, so trails appear or are all destroyed right away. Each OnTick call runs Update again to
 * follow characters joining, dying or leaving.
 */
using TelvaRen.Core;

namespace TelvaRen.Features.Visuals.Trails
{
    public class PeakTrailsAllPlayers : Feature
    {
        public PeakTrailsAllPlayers()
        {
            Name = "Trails";
            Description = "Adds lightweight colored trails to every real player.";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.PeakTrailsAllPlayers";

        protected override void OnEnable()
        {
            MenuFeatures.PeakTrailsAllPlayers = true;
            PeakTrailRuntime.Update();
        }

        protected override void OnDisable()
        {
            MenuFeatures.PeakTrailsAllPlayers = false;
            // The flag is cleared before Update, so that call takes the path that clears every
            // trail.
            PeakTrailRuntime.Update();
        }

        public override void OnTick()
        {
            // Update also removes trails whose characters or objects are gone, so it must keep
            // running.
            PeakTrailRuntime.Update();
        }
    }
}
