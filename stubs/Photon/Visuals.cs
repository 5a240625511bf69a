// Stand-in for Photon PUN (Photon.Pun): the RPC info the fog-sync patches read (who sent a spawn RPC).
using Photon.Realtime;

namespace Photon.Pun
{
    public partial struct PhotonMessageInfo
    {
        public readonly Player Sender;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) => Sender = player;
    }
}

namespace Photon.Pun
{
    public partial class PhotonView
    {
        public Photon.Realtime.Player Owner { get; set; }      // set by the host
        public Photon.Realtime.Player Controller { get; set; } // set by the host
    }
}
