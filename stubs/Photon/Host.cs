// Stand-in for Photon PUN and Realtime: the room requests the Host page's More Scouts patches watch (one log line
// each), room-owned item instances, a view's controller, and RPCs to All run at once on the sender too.

namespace Photon.Realtime
{
    public partial class RoomOptions
    {
        public int MaxPlayers { get; set; }
    }

    public partial class TypedLobby { }

    public enum MatchmakingMode : byte { FillRoom = 0, SerialMatching = 1, RandomMatching = 2 }
}

namespace Photon.Pun
{
    using Photon.Realtime;
    using UnityEngine;

    /// <summary>Marks a method that PUN may run when an RPC of that name reaches the view's object.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static partial class PhotonNetwork
    {
        // Room requests go to the Photon servers: each is one log line (the host line `room` does the creating).
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null)
        {
            Debug.Log("Photon: CreateRoom " + roomName + " (max " + roomOptions?.MaxPlayers + ")");
            return true;
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null)
        {
            Debug.Log("Photon: JoinOrCreateRoom " + roomName + " (max " + roomOptions?.MaxPlayers + ")");
            return true;
        }

        public static bool JoinRandomOrCreateRoom(ExitGames.Client.Photon.Hashtable expectedCustomRoomProperties = null, byte expectedMaxPlayers = 0, MatchmakingMode matchingType = MatchmakingMode.FillRoom, TypedLobby typedLobby = null, string sqlLobbyFilter = null, string roomName = null, RoomOptions roomOptions = null, string[] expectedUsers = null)
        {
            Debug.Log("Photon: JoinRandomOrCreateRoom " + expectedMaxPlayers + " (max " + roomOptions?.MaxPlayers + ")");
            return true;
        }

        /// <summary>A room-owned networked item appears at that pose (one log line per instance).</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation)
        {
            var item = new GameObject(prefabName, typeof(PhotonView));
            item.transform.position = position;
            Debug.Log("Photon: InstantiateItemRoom " + prefabName + " at " + position);
            return item;
        }
    }

    public partial class PhotonView
    {
        public Player Controller { get; set; }
        public int ControllerActorNr => Controller?.ActorNumber ?? OwnerActorNr;

        /// <summary>PUN runs an RPC sent to All at once on the sender too: the [PunRPC] method of that name on the view's
        /// object.</summary>
        internal void RunLocally(string methodName, RpcTarget target, object[] parameters)
        {
            if (target != RpcTarget.All) return;
            foreach (var component in gameObject.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.gameObject == gameObject))
            {
                var method = component.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (method != null && method.IsDefined(typeof(PunRPC), false)) method.Invoke(component, parameters);
            }
        }
    }
}
