/*
 * Toggle whose enable and disable hooks only forward to AltTabFpsRecoveryRuntime, which snapshots
 * display and frame-pacing settings and writes them back after the window regains focus.
 */
namespace TelvaRen.Features.Performance
{
    public class AltTabFpsRecovery : MigratedPerformanceFeature
    {
        public AltTabFpsRecovery()
        {
            Name = "Restore Frame Pacing on Focus";
            Description = "Reapplies the selected display mode, v-sync setting, and frame-rate cap after PEAK regains focus.";
        }

        protected override void OnEnable()
        {
            AltTabFpsRecoveryRuntime.Enable();
        }

        protected override void OnDisable()
        {
            AltTabFpsRecoveryRuntime.Disable();
        }
    }
}
