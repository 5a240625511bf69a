/*
 * Toggle for the shared MenuFeatures.FilterRedundantPhysics flag, which the physics-write code
 * checks. Unlike the other toggles here, it starts enabled.
 */
namespace TelvaRen.Features.Performance
{
    public sealed class RedundantPhysicsFilter : Core.Feature
    {
        public RedundantPhysicsFilter()
        {
            Name = "Redundant Physics Filter";
            Description = "Avoids body-part velocity and movement-force writes only when the calculated operation is an exact no-op.";
            Enabled = true;
        }

        protected override void OnEnable() => MenuFeatures.FilterRedundantPhysics = true;
        protected override void OnDisable() => MenuFeatures.FilterRedundantPhysics = false;
    }
}
