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
