// Stand-in for Photon PUN (Photon.Pun): the view a networked game object carries, as far as the Performance page's
// patches look at it (a rope's photonView).
namespace Photon.Pun
{
    public partial class PhotonView : UnityEngine.MonoBehaviour { }

    public partial class MonoBehaviourPun : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView => gameObject.GetComponent<PhotonView>();
    }
}
