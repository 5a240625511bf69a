// Stand-in for Photon PUN (Photon.Pun): the two instantiate calls the magic bean's vine spawn goes through. Each
// networked object that appears logs one line.
using UnityEngine;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            Debug.Log("Photon: InstantiateRoomObject " + prefabName + " at " + position);
            return new GameObject(prefabName, typeof(PhotonView));
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            Debug.Log("Photon: Instantiate " + prefabName + " at " + position);
            return new GameObject(prefabName, typeof(PhotonView));
        }
    }
}
