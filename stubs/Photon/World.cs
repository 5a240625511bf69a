// Stand-in for Photon PUN (Photon.Pun): the view members the World page's ping code names.
namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllViaServer, AllBuffered, AllBufferedViaServer }

    public partial class PhotonView : UnityEngine.MonoBehaviour
    {
        public bool IsMine { get; set; }
        public int ViewID { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            UnityEngine.Debug.Log("RPC " + methodName + " to " + target + " (" + string.Join(", ", parameters) + ")");
            RunLocally(methodName, target, parameters);
        }
    }
}
