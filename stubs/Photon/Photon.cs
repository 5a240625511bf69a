// Stand-in for Photon PUN (Photon.Pun) and Photon Realtime: offline, not in a room, unless the host sets the state.
using Photon.Realtime;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static Room CurrentRoom { get; set; }
        public static string CloudRegion { get; set; }
        public static int GetPing() => PingForStandIn;
        public static int PingForStandIn { get; set; } // host hook: value GetPing() returns

        static PhotonNetwork() => UnityEngine.StandInEngine.Resetting += () =>
        {
            InRoom = false; CurrentRoom = null; CloudRegion = null; PingForStandIn = 0;
        };
    }
}

namespace Photon.Realtime
{
    public partial class Room
    {
        public Room(string roomName) => Name = roomName;
        public string Name { get; }
        public int MaxPlayers { get; set; }
        public int PlayerCount => Players.Count;
    }
}
