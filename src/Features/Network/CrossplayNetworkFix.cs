/*
 * Turns the stutter-fix runtime and the crossplay scene guard on and off together with this
 * feature. On each OnTick it drives those two helpers and the map bundle loader. Disabling also
 * cancels any pending bundle load.
 */
using TelvaRen.Core;
using TelvaRen.Runtime.Network;

namespace TelvaRen.Features.Network;

/// <summary>
/// Network compatibility preset that drives the crossplay runtime helpers while enabled.
/// </summary>
public sealed class CrossplayNetworkFix : Feature
{
    public CrossplayNetworkFix()
    {
        Name = "Crossplay Network Fix";
        Description = "Repairs late joins, prepares missing expedition map bundles and protects Photon scene IDs; the host cleans up unused airport items before departure.";
        // Set in the constructor, so the preset starts out switched on.
        Enabled = true;
    }

    protected override void OnEnable()
    {
        StutterFixRuntime.SetEnabled(true);
        CrossplaySceneGuard.SetEnabled(true);
    }

    protected override void OnDisable()
    {
        StutterFixRuntime.SetEnabled(false);
        CrossplaySceneGuard.SetEnabled(false);
        // Only the loader has a cancel step; the other two helpers are simply switched off.
        CrossplayMapBundleLoader.Cancel();
    }

    public override void OnTick()
    {
        StutterFixRuntime.Tick();
        CrossplaySceneGuard.ObserveRoom();
        CrossplayMapBundleLoader.Tick();
    }
}
