// Stand-in for Photon PUN (Photon.Pun): the connection state the Host page's and the actions' checks read. Being in a
// room means being connected.
namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        // IsConnected: see Connection.cs (issue 7), which follows the client state (joined while in a room).
    }
}
