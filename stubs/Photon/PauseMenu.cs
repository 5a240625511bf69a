// Stand-in for Photon PUN (Photon.Pun): the internal RPC entry the pause-menu list's buffered-RPC patch names.
namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        internal static void RPC(PhotonView view, string methodName, RpcTarget target, Photon.Realtime.Player player, bool encrypt, object[] parameters) =>
            UnityEngine.Debug.Log("RPC " + methodName + " to " + target + " (" + string.Join(", ", parameters ?? new object[0]) + ")");
    }
}
