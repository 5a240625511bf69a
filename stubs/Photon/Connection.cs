// Stand-in for Photon PUN (Photon.Pun), Photon Realtime and ExitGames: the connection state and the calls that
// connect, disconnect, join and leave rooms, the matchmaking callbacks, and raised events (RaiseEvent, IOnEventCallback).
// Every call that would reach the Photon servers is logged; results come from what the host set (PhotonHost).
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public Dictionary<byte, object> Parameters = new();
        /// <summary>
        /// Sender and CustomData are plain fields here, set apart from Parameters; in ExitGames
        /// both are read from entries of Parameters.
        /// </summary>
        public int Sender;
        public object CustomData;
    }

    /// <summary>As in ExitGames, enumerating a Hashtable gives DictionaryEntry items.</summary>
    public partial class Hashtable
    {
        public new IEnumerator<System.Collections.DictionaryEntry> GetEnumerator()
        {
            foreach (var pair in (Dictionary<object, object>)this) yield return new System.Collections.DictionaryEntry(pair.Key, pair.Value);
        }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public bool Encrypt;
    }
}

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated, Authenticating, Authenticated, JoiningLobby, JoinedLobby, DisconnectingFromMasterServer,
        ConnectingToGameServer, ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer,
        ConnectingToMasterServer, Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToNameServer,
        ConnectedToNameServer, DisconnectingFromNameServer, ConnectWithFallbackProtocol,
    }

    public enum ServerConnection { MasterServer, GameServer, NameServer }

    public enum DisconnectCause
    {
        None, ExceptionOnConnect, DnsExceptionOnConnect, ServerAddressInvalid, Exception, ServerTimeout, ClientTimeout,
        DisconnectByServerLogic, DisconnectByServerReasonUnknown, InvalidAuthentication, CustomAuthenticationFailed,
        AuthenticationTicketExpired, MaxCcuReached, InvalidRegion, OperationNotAllowedInCurrentState,
        DisconnectByClientLogic, DisconnectByOperationLimit, DisconnectByDisconnectMessage, ApplicationQuit,
    }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    /// <summary>Photon's well-known actor property keys.</summary>
    public static class ActorProperties
    {
        public const byte PlayerName = 255;
    }
}

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        private static ClientState _clientState;

        /// <summary>Joined while in a room; otherwise what the last connect, leave or disconnect left.</summary>
        public static ClientState NetworkClientState
        {
            get => InRoom ? ClientState.Joined : _clientState;
            set => _clientState = value;
        }
        public static ServerConnection Server { get; set; } = ServerConnection.MasterServer;
        /// <summary>
        /// OfflineMode is not consulted here, unlike PUN, where offline mode counts as connected.
        /// </summary>
        public static bool IsConnected => NetworkClientState is not (ClientState.PeerCreated or ClientState.Disconnected);
        public static bool IsConnectedAndReady => NetworkClientState is ClientState.ConnectedToMasterServer or ClientState.JoinedLobby or ClientState.Joined;

        private static readonly bool ConnectionResetHooked = HookConnectionReset();

        private static bool HookConnectionReset()
        {
            UnityEngine.StandInEngine.Resetting += () =>
            {
                OfflineMode = false; _clientState = ClientState.PeerCreated; Server = ServerConnection.MasterServer;
            };
            return true;
        }

        public static void Disconnect()
        {
            UnityEngine.Debug.Log("Photon: Disconnect");
            InRoom = false;
            CurrentRoom = null;
            // The state changes at once, and no OnDisconnected callback follows, unlike PUN.
            NetworkClientState = ClientState.Disconnected;
        }

        public static bool ConnectToRegion(string region)
        {
            UnityEngine.Debug.Log("Photon: ConnectToRegion " + region);
            // Only logs and checks the region text; no connection starts and NetworkClientState
            // stays as it was, unlike PUN.
            return !string.IsNullOrWhiteSpace(region);
        }

        /// <summary>Sends the join request; the room is joined when the host answers (PhotonHost.CreateRoom).</summary>
        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            UnityEngine.Debug.Log("Photon: JoinRoom " + roomName);
            return IsConnectedAndReady && !InRoom;
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            UnityEngine.Debug.Log("Photon: LeaveRoom " + CurrentRoom?.Name);
            InRoom = false;
            CurrentRoom = null;
            NetworkClientState = ClientState.ConnectedToMasterServer;
            PhotonHost.RaiseLeft();
            return true;
        }

        /// <summary>Logs the event; with ReceiverGroup.All the server echoes it back to the sender as well.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var receivers = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            var content = eventContent is object[] array ? string.Join(", ", array) : eventContent;
            UnityEngine.Debug.Log("Photon: RaiseEvent " + eventCode + " to " + receivers + " (" + content + ")");
            // The echo skips NetworkingClient.OnEvent and PhotonNetwork.OnEvent and goes straight
            // to the IOnEventCallback targets; TargetActors, MasterClient and caching options are
            // ignored, unlike PUN.
            if (receivers == ReceiverGroup.All)
                PhotonHost.DeliverToEventTargets(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            return true;
        }
    }

    public partial class MonoBehaviourPunCallbacks
    {
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
    }

    public static partial class PhotonHost
    {
        internal static void RaiseLeft()
        {
            foreach (var target in Targets.OfType<MonoBehaviourPunCallbacks>().ToList()) target.OnLeftRoom();
        }

        /// <summary>An event reaches the local client: every IOnEventCallback target gets it, as PUN dispatches it.</summary>
        public static void DeliverToEventTargets(EventData photonEvent)
        {
            foreach (var target in Targets.OfType<IOnEventCallback>().ToList()) target.OnEvent(photonEvent);
        }

        /// <summary>A remote player raises an event to the room.</summary>
        public static void DeliverEvent(Player from, byte code, object customData) =>
            DeliverToEventTargets(new EventData { Code = code, Sender = from.ActorNumber, CustomData = customData });
    }
}
