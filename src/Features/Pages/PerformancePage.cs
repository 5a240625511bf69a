/*
 * Defines the "Performance" page, with six submenus: frame rate, rendering, world entities, remote
 * characters, wind simulation, and runtime and physics. This class is sealed and uses lambda
 * callbacks, but each callback still receives a nested FeaturePageBuilder and fills it with Add
 * and AddBreak calls in display order.
 */
using TelvaRen.Core;
using TelvaRen.Features.Performance;
using TelvaRen.Features.Performance.Frame_Rate;
using TelvaRen.Features.Performance.Rendering;

namespace TelvaRen.Features.Pages;

public sealed class PerformancePage : TelvaRen.Core.FeaturePage
{
    public override string Name => "Performance";
    /// <summary>
    /// SortOrder 5 falls between Host (2) and Items (6).
    /// </summary>
    public override int SortOrder => 5;

    protected override void Build(FeaturePageBuilder page)
    {
        page.AddSubmenu("Frame Rate", (FeaturePageBuilder frameRate) =>
        {
            frameRate.Add<FpsBoostMode>();
            frameRate.Add<PerformanceTargetFps>();
            // The break separates the FPS mode and target entries from alt-tab recovery.
            frameRate.AddBreak();
            frameRate.Add<AltTabFpsRecovery>();
        });
        page.AddSubmenu("Rendering", (FeaturePageBuilder rendering) =>
        {
            rendering.Add<PerformanceRenderDistance>();
            rendering.Add<PerformanceLodBias>();
            rendering.Add<PerformanceTextureLimit>();
            rendering.Add<DisablePostProcessing>();
            rendering.Add<DisableGrassRendering>();
            rendering.Add<DisableAirportMirror>();
            rendering.Add<LeanMenuRendering>();
        });
        page.AddSubmenu("World Entities", (FeaturePageBuilder entities) =>
        {
            entities.Add<MobCullDistance>();
            entities.Add<OptimizedCenterOfMass>();
            entities.Add<CheapWorldItemRendering>();
            entities.Add<CheapThrownItemRendering>();
            entities.Add<DeadScoutColliderOptimization>();
        });
        page.AddSubmenu("Remote Characters", (FeaturePageBuilder characters) =>
        {
            characters.Add<CrowdCharacterOptimization>();
            characters.Add<SimplifiedCharacterSkinning>();
            characters.Add<RemoteRagdollThrottling>();
            characters.Add<ClampRemoteRagdollVelocity>();
            // Breaks split Remote Characters into four groups: general toggles, near update speed,
            // medium distance with its speed, and far distance with its speed.
            characters.AddBreak();
            characters.Add<RagdollNearUpdateSpeed>();
            characters.AddBreak();
            characters.Add<RagdollMediumDistance>();
            characters.Add<RagdollMediumUpdateSpeed>();
            characters.AddBreak();
            characters.Add<RagdollFarDistance>();
            characters.Add<RagdollFarUpdateSpeed>();
        });
        page.AddSubmenu("Wind Simulation", (FeaturePageBuilder wind) =>
        {
            wind.Add<SkipRemoteCharacterWind>();
            wind.Add<SkipItemWind>();
        });
        page.AddSubmenu("Runtime & Physics", (FeaturePageBuilder runtime) =>
        {
            runtime.Add<RuntimeStateSafeguards>();
            runtime.Add<RedundantPhysicsFilter>();
        });
    }
}
