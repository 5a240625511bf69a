/*
 * Toggle that mirrors its enabled state into MenuFeatures.ThrottleRemoteRagdolls. Because it is a
 * MigratedPerformanceFeature, its saved state and hotkey stay under the old Visuals key.
 */
namespace TelvaRen.Features.Performance
{
    public class RemoteRagdollThrottling : MigratedPerformanceFeature
    {
        public RemoteRagdollThrottling()
        {
            Name = "Remote Ragdoll Update Limit";
            Description = "Reduces non-local, non-scoutmaster ragdoll animation updates as characters move farther away.";
        }

        protected override void OnEnable()
        {
            MenuFeatures.ThrottleRemoteRagdolls = true;
        }

        protected override void OnDisable()
        {
            MenuFeatures.ThrottleRemoteRagdolls = false;
        }
    }
}
