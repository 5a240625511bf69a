// Stand-in for the game's own assembly (Assembly-CSharp): its connection flow (GameHandler services, the connection
// state machine, NetworkConnector), its Steam lobby handler, leaving the current game, and the player helpers the
// profile and chat code call. What the game would do for the user is logged; what it knows comes from the host.
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

public partial class Player
{
    /// <summary>The game's leave: out of the Photon room and the Steam lobby, back to the title screen.</summary>
    public static void LeaveCurrentGame()
    {
        Debug.Log("Game: LeaveCurrentGame");
        if (SteamLobbyHost.CurrentLobby != 0) SteamMatchmaking.LeaveLobby(new CSteamID(SteamLobbyHost.CurrentLobby));
        PhotonNetwork.LeaveRoom(false);
    }
}

public static partial class PlayerHandler
{
    public static Character GetPlayerCharacter(Photon.Realtime.Player player) =>
        player == null ? null : UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.photonView && c.photonView.OwnerActorNr == player.ActorNumber);
}

public partial class Character
{
    public string characterName { get; private set; }
    public PhotonView photonView => GetComponent<PhotonView>();
}

/// <summary>The game's services, looked up by type; the host registers the ones that exist.</summary>
public partial class GameHandler : MonoBehaviour
{
    private static readonly Dictionary<Type, object> Services = new();

    static GameHandler() => StandInEngine.Resetting += Services.Clear;

    public static T GetService<T>() where T : class => Services.TryGetValue(typeof(T), out var service) ? (T)service : null;

    public static void ClearStatus<T>() => Debug.Log("Game: ClearStatus " + typeof(T).Name);

    /// <summary>Host hook: the service exists in the running game.</summary>
    public static T RegisterServiceForStandIn<T>(T service) where T : class
    {
        Services[typeof(T)] = service;
        return service;
    }
}

public partial class IsDisconnectingForRegionSwap { }

public partial class ConnectionState { }

public partial class JoinSpecificRoomState : ConnectionState
{
    public string RoomName;
    public string RegionToJoin;
}

public partial class ConnectionStateMachine
{
    public ConnectionState CurrentState { get; set; }
}

public partial class ConnectionService
{
    public ConnectionStateMachine StateMachine { get; } = new();
}

public partial class NetworkConnector : MonoBehaviourPunCallbacks
{
    public static ConnectionState CurrentConnectionState { get; set; }

    static NetworkConnector() => StandInEngine.Resetting += () => CurrentConnectionState = null;

    public override void OnJoinedRoom() => Debug.Log("Game: NetworkConnector.OnJoinedRoom " + PhotonNetwork.CurrentRoom?.Name);

    private void HandleConnectionState(ConnectionState state) => CurrentConnectionState = state;
}

public partial class MainMenuJoinRoomPage : MonoBehaviour
{
    private void SwapRegionAuthentication(string region, Action onComplete) => Debug.Log("Game: SwapRegionAuthentication " + region);
}

public partial class SteamLobbyHandler
{
    public enum MessageType { LobbyInfo, RoomID }

    private CSteamID m_currentLobby;
    private readonly Callback<LobbyEnter_t> m_lobbyEnter;
    private readonly Callback<LobbyChatMsg_t> m_lobbyChat;

    /// <summary>The game listens for Steam's lobby-enter results and lobby chat from the start.</summary>
    public SteamLobbyHandler()
    {
        m_lobbyEnter = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
        m_lobbyChat = Callback<LobbyChatMsg_t>.Create(OnLobbyChat);
    }

    public bool InSteamLobby(out CSteamID lobbyID)
    {
        m_currentLobby = new CSteamID(SteamLobbyHost.CurrentLobby);
        lobbyID = m_currentLobby;
        return lobbyID.IsValid();
    }

    public void TryJoinLobby(CSteamID lobbyID)
    {
        Debug.Log("Game: SteamLobbyHandler.TryJoinLobby " + lobbyID);
        SteamMatchmaking.JoinLobby(lobbyID);
    }

    public void OnLobbyEnter(LobbyEnter_t param) => Debug.Log("Game: SteamLobbyHandler.OnLobbyEnter " + param.m_ulSteamIDLobby);

    public void HandleMessage(MessageType messageType, CSteamID lobbyID, string message) { }
}

namespace Peak.Network
{
    public static partial class NetworkingUtilities
    {
        public static bool EnteringRoom { get; set; }
        /// <summary>Host hook: the platform's user name that GetUsername returns.</summary>
        public static string UsernameForStandIn { get; set; } = "Me";

        static NetworkingUtilities() => StandInEngine.Resetting += () => { EnteringRoom = false; UsernameForStandIn = "Me"; };

        public static string GetUsername() => UsernameForStandIn;

        /// <summary>The game's name clean-up: trimmed.</summary>
        public static string Sanitize(string value) => (value ?? string.Empty).Trim();
    }

    public partial class SteamLobbyAPI
    {
        public void OnLobbyJoinRequested(GameLobbyJoinRequested_t param) =>
            Debug.Log("Game: SteamLobbyAPI.OnLobbyJoinRequested " + param.m_steamIDLobby);
    }
}

namespace Portningsbolaget.Photon
{
    public static partial class PhotonUtility
    {
        public static void IsOnPlatform(global::Photon.Realtime.Player player, Action<bool> callback) => callback(true);

        public static void Authenticate(Action<bool> callback)
        {
            Debug.Log("Game: PhotonUtility.Authenticate");
            callback(true);
        }
    }
}

namespace Portningsbolaget.Platforms
{
    public partial class Platform
    {
        public void FilterProfanity(string text, Action<string> callback) => callback(text);
    }

    public static partial class PlatformManager
    {
        public static Platform Platform { get; } = new();
    }
}

namespace Portningsbolaget.Platforms
{
    public static partial class PlatformUtility
    {
        [Flags]
        public enum PlatformFamily { Windows = 1, OSX = 2, Android = 4, IOS = 8, Switch = 16, PlayStation = 32, Xbox = 64 }
    }
}

namespace Portningsbolaget.Utilities
{
    public static partial class Utilities
    {
        /// <summary>Host hook: what a room code's second character says (platform family, modded).</summary>
        public static readonly Dictionary<char, (Platforms.PlatformUtility.PlatformFamily, bool)> CodesForStandIn = new();

        static Utilities() => StandInEngine.Resetting += CodesForStandIn.Clear;

        /// <summary>The game's decoding of a room code character; unknown characters give no platform, not modded.</summary>
        public static (Platforms.PlatformUtility.PlatformFamily, bool) CodeToPlatformModState(char code) =>
            CodesForStandIn.TryGetValue(char.ToUpperInvariant(code), out var state) ? state : (0, false);
    }
}
