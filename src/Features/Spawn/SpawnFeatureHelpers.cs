using Photon.Pun;

namespace TelvaRen.Features.Spawn;

/// <summary>
/// Network-object helpers of the spawn features.
/// </summary>
internal static class SpawnFeatureHelpers
{
    /// <summary>
    /// The master client destroys the view's object for everyone in the room. True when it did.
    /// </summary>
    public static bool TryDestroyNetworkObject(PhotonView view)
    {
        if (!view || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return false;

        PhotonNetwork.Destroy(view.gameObject);
        return true;
    }
}
