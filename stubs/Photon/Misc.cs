// Stand-in for Photon PUN (Photon.Pun), Photon Realtime and ExitGames: the server settings a connection is made
// with, which the Misc page's "Use WSS Transport" row changes. Connecting is one Debug.Log line.
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }
}

namespace Photon.Realtime
{
    public class AppSettings
    {
        public ConnectionProtocol Protocol { get; set; } = ConnectionProtocol.Udp;
    }
}

namespace Photon.Pun
{
    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    public static partial class PhotonNetwork
    {
        public static ServerSettings PhotonServerSettings { get; set; } = new ServerSettings();

        public static bool ConnectUsingSettings()
        {
            UnityEngine.Debug.Log("Photon: connecting using settings over " + PhotonServerSettings.AppSettings.Protocol);
            return true;
        }
    }
}

namespace Photon.Pun
{
    public struct InstantiateParameters
    {
        public string prefabName;
        public int[] viewIDs;
    }

    public partial class PhotonView
    {
        public bool isRuntimeInstantiated { get; set; }
        public bool IsRoomView { get; set; }
        public int InstantiationId { get; set; }
    }

    public static partial class PhotonNetwork
    {
        public static bool IsMessageQueueRunning { get; set; } = true;

        public static IEnumerable<PhotonView> PhotonViewCollection =>
            UnityEngine.Object.FindObjectsByType<PhotonView>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None);

        public static PhotonView GetPhotonView(int viewID) => PhotonViewCollection.FirstOrDefault(view => view.ViewID == viewID);

        public static void LoadLevel(string levelName) => UnityEngine.Debug.Log("PhotonNetwork.LoadLevel: " + levelName);

        public static void Destroy(UnityEngine.GameObject targetGo)
        {
            UnityEngine.Debug.Log("Photon: destroy " + targetGo.name);
            UnityEngine.Object.DestroyImmediate(targetGo);
        }

        public static bool SendAllOutgoingCommands()
        {
            UnityEngine.Debug.Log("Photon: outgoing commands sent");
            return true;
        }

        /// <summary>A destroy event (204) removes the view whose ID is under key 0.</summary>
        public static void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != 204 || photonEvent.CustomData is not Hashtable data || data[(byte)0] is not int viewId) return;
            var view = GetPhotonView(viewId);
            UnityEngine.Debug.Log("Photon: destroy event for view " + viewId);
            if (view) UnityEngine.Object.DestroyImmediate(view.gameObject);
        }

        /// <summary>Creates the object with its views as the instantiate event asks.</summary>
        public static UnityEngine.GameObject NetworkInstantiate(InstantiateParameters parameters, bool roomObject = false, bool instantiateEvent = false)
        {
            UnityEngine.Debug.Log("Photon: instantiate " + parameters.prefabName);
            var go = new UnityEngine.GameObject(parameters.prefabName);
            var view = go.AddComponent<PhotonView>();
            view.ViewID = parameters.viewIDs?.FirstOrDefault() ?? 0;
            view.isRuntimeInstantiated = true;
            view.IsRoomView = roomObject;
            return go;
        }
    }
}
