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

