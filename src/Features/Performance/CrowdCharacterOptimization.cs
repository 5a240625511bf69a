/*
 * Feature wrapper that forwards enable, disable and tick calls to
 * CrowdCharacterOptimizationRuntime, which holds all the state; this class only decides when those
 * three entry points run.
 */
using TelvaRen.Runtime.Performance;

namespace TelvaRen.Features.Performance
{
    public sealed class CrowdCharacterOptimization : Core.Feature
    {
        public CrowdCharacterOptimization()
        {
            Name = "Automatic Crowd Optimization";
            Description = "When another player joins, reduces remote character skinning and ragdoll update cost. Local character quality and physics remain unchanged.";
        }

        protected override void OnEnable()
        {
            CrowdCharacterOptimizationRuntime.Enable();
        }

        protected override void OnDisable()
        {
            CrowdCharacterOptimizationRuntime.Disable();
        }

        /// <summary>
        /// Hands each tick to the runtime, which does the per-frame work.
        /// </summary>
        public override void OnTick()
        {
            CrowdCharacterOptimizationRuntime.Tick();
        }
    }
}
