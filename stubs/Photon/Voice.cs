// Stand-in for Photon Voice (Photon.Voice, Photon.Voice.PUN, Photon.Voice.Unity): the game's voice client
// (PunVoiceClient) with its connection state, the voice view on each character with its speaker and recorder, and the
// view owner that maps a voice view to its room player. The host sets the states; connect and disconnect calls are
// logged.
using Photon.Realtime;

namespace Photon.Voice
{
    /// <summary>The voice client's own Photon connection.</summary>
    public class LoadBalancingTransport
    {
        public Room CurrentRoom { get; set; }
        public DisconnectCause DisconnectedCause { get; set; }
    }
}

namespace Photon.Voice.Unity
{
    public partial class Speaker : UnityEngine.MonoBehaviour
    {
        public bool IsLinked { get; set; }
    }

    public partial class Recorder : UnityEngine.MonoBehaviour { }
}

namespace Photon.Voice.PUN
{
    public partial class PunVoiceClient : UnityEngine.MonoBehaviour
    {
        public LoadBalancingTransport Client { get; set; } = new();
        public ClientState ClientState { get; set; } = ClientState.PeerCreated;

        public void Disconnect()
        {
            UnityEngine.Debug.Log("Photon Voice: Disconnect");
            ClientState = ClientState.Disconnected;
            Client.CurrentRoom = null;
            Client.DisconnectedCause = DisconnectCause.DisconnectByClientLogic;
        }

        /// <summary>Starts connecting to the voice room of the current game room; the host completes it.</summary>
        public bool ConnectAndJoinRoom()
        {
            UnityEngine.Debug.Log("Photon Voice: ConnectAndJoinRoom " + GetVoiceRoomName());
            ClientState = ClientState.ConnectingToGameServer;
            return true;
        }

        private string GetVoiceRoomName() => Photon.Pun.PhotonNetwork.CurrentRoom == null ? string.Empty : Photon.Pun.PhotonNetwork.CurrentRoom.Name + "_voice_";
    }

    public partial class PhotonVoiceView : Photon.Pun.MonoBehaviourPun
    {
        public Photon.Voice.Unity.Recorder RecorderInUse { get; set; }
        public Photon.Voice.Unity.Speaker SpeakerInUse { get; set; }
        public bool IsSpeaking { get; set; }
        public bool IsRecording { get; set; }
    }
}

namespace Photon.Pun
{
    public partial class PhotonView
    {
        public int OwnerActorNr { get; set; }
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr, false);
    }
}
