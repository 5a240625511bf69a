/*
 * Toggle that sets the shared MenuFeatures.ClampRemoteRagdollVelocity flag on enable and clears it
 * on disable; the velocity reset is done by code that reads that flag.
 */
namespace TelvaRen.Features.Performance
{
    public class ClampRemoteRagdollVelocity : MigratedPerformanceFeature
    {
        public ClampRemoteRagdollVelocity()
        {
            Name = "Remote Ragdoll Speed Guard";
            Description = "Resets remote character ragdoll rigidbodies exceeding 70 m/s to prevent physics destabilization and client lag.";
        }

        protected override void OnEnable()
        {
            MenuFeatures.ClampRemoteRagdollVelocity = true;
        }

        protected override void OnDisable()
        {
            MenuFeatures.ClampRemoteRagdollVelocity = false;
        }
    }
}
