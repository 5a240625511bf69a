// Stand-in for Photon PUN (Photon.Pun), Photon Realtime and ExitGames: the server settings a connection is made
// with, which the Misc page's "Use WSS Transport" row changes. Connecting is logged and reaches the master server at once.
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
            // The stub jumps straight to ConnectedToMasterServer, unlike PUN, which only starts an
            // asynchronous connect and reaches the master server later.
            NetworkClientState = ClientState.ConnectedToMasterServer;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public partial class PhotonView
    {
        public bool isRuntimeInstantiated { get; set; }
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
            // The object is destroyed at once and locally, with no ownership check and no network
            // event, unlike PUN.
            UnityEngine.Object.DestroyImmediate(targetGo);
        }
    }
}
