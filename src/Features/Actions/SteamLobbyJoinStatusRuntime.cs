/*
 * Tracks one Steam lobby join from the request until success or failure. StartMonitoring lazily
 * creates a persistent singleton and records the lobby id and start time. After that, Steam's
 * LobbyEnter_t callback and the Photon room callbacks either mark progress, report success, or
 * call Fail, which cancels the join coordinator and recovers to the title screen. Update polls
 * every frame as a fallback and enforces three timeouts. Success and Stop clear the state through
 * ResetState, which also releases the EnteringRoom flag that Begin raised.
 */
using System;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using TelvaRen.Features.Network;
using TelvaRen.Runtime.Diagnostics;
using TelvaRen.Runtime.Network;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;
using UnityEngine;
using Steamworks;

namespace TelvaRen.Features.Actions;

internal sealed class SteamLobbyJoinStatusRuntime : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Limits are in real seconds. There are 30 to enter the Steam lobby after Begin, 45 in an
    /// unbroken ConnectingToGameServer stretch, and 120 overall. For a join begun at t=100 with no
    /// Steam entry, Update fails it after t=130.
    /// </summary>
    private const float SteamLobbyEntryTimeoutSeconds = 30f;
    private const float ConnectingToGameServerTimeoutSeconds = 45f;
    private const float JoinTimeoutSeconds = 120f;

    private static SteamLobbyJoinStatusRuntime _instance;
    /// <summary>
    /// Null whenever the client is not in ConnectingToGameServer, so the 45-second timer only
    /// measures one continuous stretch.
    /// </summary>
    private float? _connectingToGameServerSince;
    private bool _enteredSteamLobby;
    private Callback<LobbyEnter_t> _lobbyEnterCallback;
    private ulong _lobbyId;
    private float _startedAt;
    private bool _waiting;

    /// <summary>
    /// Both report idle without creating an instance, and PendingLobbyId returns 0 when idle.
    /// </summary>
    internal static bool IsBusy => _instance && _instance.IsMonitoring;
    internal static ulong PendingLobbyId => IsBusy ? _instance._lobbyId : 0UL;

    private static SteamLobbyJoinStatusRuntime Instance
    {
        get
        {
            if (_instance) return _instance;

            var go = new GameObject("TelvaRen_SteamLobbyJoinStatusRuntime");
            // Keeps the monitor alive across the scene loads that happen while joining.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SteamLobbyJoinStatusRuntime>();
            return _instance;
        }
    }

    /// <summary>
    /// A lobby id of 0 never counts as monitoring, because Begin resets instead of starting.
    /// </summary>
    private bool IsMonitoring => _waiting && _lobbyId != 0;

    private void Awake()
    {
        try
        {
            // If registration throws, only the warning is logged, and Update polling and the
            // Photon callbacks still drive the result.
            _lobbyEnterCallback = Callback<LobbyEnter_t>.Create(OnSteamLobbyEnter);
        }
        catch (Exception e)
        {
            TelvaRenDiagnostics.Warning("Steam Lobby", $"Could not listen for lobby-entry results: {e.GetBaseException().Message}");
        }
    }

    private void Update()
    {
        if (!IsMonitoring) return;

        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            var roomName = PhotonNetwork.CurrentRoom.Name;
            // Being in a room only counts once the Steam lobby has been entered. Before that,
            // Update keeps waiting until a timeout, unless OnJoinedRoom reports success.
            if (_enteredSteamLobby && !string.IsNullOrWhiteSpace(roomName))
            {
                NotifySuccess(roomName);
                return;
            }
        }

        var elapsed = Time.realtimeSinceStartup - _startedAt;

        if (!_enteredSteamLobby)
        {
            // A polling fallback in case the Steam entry callback is missed or was never
            // registered.
            if (IsInSteamLobby())
                _enteredSteamLobby = true;
            else if (elapsed > SteamLobbyEntryTimeoutSeconds)
            {
                Fail("Steam did not let us into that lobby. It may be full, private, no longer active, or the invite may be stale.");
                return;
            }
        }

        if (PhotonNetwork.NetworkClientState == ClientState.ConnectingToGameServer)
        {
            // ??= keeps the first timestamp. If the state began at t=200 and still holds at
            // t=245.1, the join fails.
            _connectingToGameServerSince ??= Time.realtimeSinceStartup;
            if (Time.realtimeSinceStartup - _connectingToGameServerSince.Value > ConnectingToGameServerTimeoutSeconds)
            {
                Fail($"Timed out connecting to the game server for lobby {_lobbyId}.");
                return;
            }
        }
        else _connectingToGameServerSince = null;

        // The overall limit applies even after Steam entry has succeeded.
        if (elapsed < JoinTimeoutSeconds) return;

        Fail($"Timed out waiting for a result from Steam/Photon for lobby {_lobbyId}. The lobby may be private, closed, full, or the invite may be stale.");
    }

    private void OnDestroy()
    {
        // Dispose errors are ignored. The static field is cleared only if it still points here, so
        // a newer instance is not dropped.
        try { _lobbyEnterCallback?.Dispose(); } catch { }
        _lobbyEnterCallback = null;

        if (_instance == this) _instance = null;
    }

    internal static bool IsMonitoringLobby(ulong lobbyId) => IsBusy && _instance._lobbyId == lobbyId;

    internal static void Shutdown()
    {
        if (_instance) Destroy(_instance.gameObject);
    }

    public static void StartMonitoring(ulong lobbyId) => Instance.Begin(lobbyId);

    /// <summary>
    /// With the default 0 the current lobby is stopped, whatever it is. A nonzero id stops only a
    /// matching lobby.
    /// </summary>
    public static void StopMonitoring(ulong lobbyId = 0) { if (_instance) _instance.Stop(lobbyId); }

    private void Begin(ulong lobbyId)
    {
        if (lobbyId == 0)
        {
            ResetState();
            return;
        }

        _waiting = true;
        // This flag stays raised until ResetState runs while waiting.
        NetworkingUtilities.EnteringRoom = true;
        _lobbyId = lobbyId;
        _startedAt = Time.realtimeSinceStartup;
        _enteredSteamLobby = false;
        _connectingToGameServerSince = null;
        NotificationSystem.Push("Steam Lobby Join", "Join request sent. Waiting for lobby result...", NotificationKind.Info);
    }

    private void OnSteamLobbyEnter(LobbyEnter_t result)
    {
        var lobbyId = result.m_ulSteamIDLobby;
        var response = (EChatRoomEnterResponse)result.m_EChatRoomEnterResponse;

        // Ignores results arriving while idle or for a different lobby.
        if (!IsMonitoring || lobbyId == 0 || lobbyId != _lobbyId)
            return;

        if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            // Steam entry alone does not end monitoring. The Photon room join is still awaited.
            _enteredSteamLobby = true;
            return;
        }

        Fail(DescribeEnterResponse(response));
    }

    /// <summary>
    /// Unlisted responses fall through to a generic message that includes the enum name.
    /// </summary>
    private static string DescribeEnterResponse(EChatRoomEnterResponse response) => response switch
    {
        EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist => "That lobby no longer exists. The invite or link is stale.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed => "You are not allowed into that lobby.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseFull => "That lobby is full.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseBanned => "You are banned from that lobby.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseLimited => "Your Steam account is limited and cannot join lobbies. Steam requires a purchase of at least $5 to lift this.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseClanDisabled => "That group has been disabled.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseCommunityBan => "Your Steam account has a community ban.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseMemberBlockedYou => "A member of that lobby has blocked you.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseYouBlockedMember => "You have blocked a member of that lobby.",
        EChatRoomEnterResponse.k_EChatRoomEnterResponseError => "Steam reported an error joining that lobby.",
        _ => $"Steam refused the lobby join ({response})."
    };

    public override void OnJoinedRoom()
    {
        // Unlike the Update path, this reports success even if Steam entry was never seen.
        if (!IsMonitoring) return;
        var roomName = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "unknown room";
        NotifySuccess(roomName);
    }

    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        if (!IsMonitoring) return;
        Fail(PhotonJoinFailureMessages.Describe(returnCode, message));
    }

    public override void OnJoinRandomFailed(short returnCode, string message)
    {
        if (!IsMonitoring) return;
        Fail(PhotonJoinFailureMessages.Describe(returnCode, message));
    }

    public override void OnDisconnected(DisconnectCause cause)
    {
        if (!IsMonitoring) return;
        // Disconnects caused by client logic are not treated as join failures.
        if (cause == DisconnectCause.DisconnectByClientLogic) return;
        Fail($"Disconnected while joining Steam lobby: {cause}");
    }

    private bool IsInSteamLobby()
    {
        // Any exception from the Steam query counts as not being in the lobby.
        try { return SteamPlayerActions.TryGetCurrentLobbyId(out var currentLobbyId) && currentLobbyId == _lobbyId; }
        catch { return false; }
    }

    /// <summary>
    /// Warns with a notification, cancels the coordinator, then recovers to the title screen, in
    /// that order.
    /// </summary>
    private void Fail(string reason)
    {
        TelvaRenDiagnostics.Warning("Steam Lobby Join Failed", reason, notify: true);
        SteamLobbyJoinCoordinator.Cancel("Steam lobby join failed");
        ReturnToTitle();
    }

    private void NotifySuccess(string roomName)
    {
        NotificationSystem.Push("Steam Lobby Join", $"Successfully joined lobby/room: {roomName}", NotificationKind.Success);
        Plugin.Log?.LogInfo(BuildSuccessLog(roomName));
        ResetState();
    }

    /// <summary>
    /// Appends each room and lobby field only when it is available and non-blank, trimming the text
    /// values.
    /// </summary>
    private string BuildSuccessLog(string roomName)
    {
        var text = $"[Steam Lobby Join] Successfully joined lobby {_lobbyId} / room {roomName}";

        var room = PhotonNetwork.CurrentRoom;
        if (room != null) text += $" | roomPlayers={room.PlayerCount}/{room.MaxPlayers}";
        if (!string.IsNullOrWhiteSpace(PhotonNetwork.CloudRegion))
            text += $" | photonRegion={Features.Player.PlayerRegionLabels.FormatInfo(PhotonNetwork.CloudRegion)}";

        if (SteamPlayerActions.TryGetLobbyInfo(_lobbyId, out var lobby))
        {
            text += $" | lobbyPlayers={lobby.PlayerCountText}";
            text += $" | lobbyRegion={Features.Player.PlayerRegionLabels.FormatInfo(lobby.Region)}";
            if (!string.IsNullOrWhiteSpace(lobby.OwnerName)) text += $" | host={lobby.OwnerName.Trim()}";
            if (!string.IsNullOrWhiteSpace(lobby.Biome)) text += $" | biome={lobby.Biome.Trim()}";
            if (!string.IsNullOrWhiteSpace(lobby.Level)) text += $" | level={lobby.Level.Trim()}";
            if (!string.IsNullOrWhiteSpace(lobby.Place)) text += $" | place={lobby.Place.Trim()}";
            if (!string.IsNullOrWhiteSpace(lobby.Ascent)) text += $" | ascent={lobby.Ascent.Trim()}";
            if (!string.IsNullOrWhiteSpace(lobby.MetadataSummary)) text += $" | metadata={lobby.MetadataSummary.Trim()}";
        }

        return text;
    }

    private static void ReturnToTitle() => NetworkSessionRecovery.RecoverToTitle("Steam lobby join failed", true);

    private void Stop(ulong lobbyId)
    {
        // Does nothing when idle, and a nonzero id that does not match the current lobby is
        // ignored.
        if (!_waiting) return;
        if (lobbyId != 0 && _lobbyId != lobbyId) return;
        ResetState();
    }

    private void ResetState()
    {
        // Lowers EnteringRoom only if this monitor was waiting. An idle reset, such as Begin(0),
        // leaves a flag set elsewhere untouched.
        if (_waiting) NetworkingUtilities.EnteringRoom = false;
        _waiting = false;
        _lobbyId = 0;
        _startedAt = 0f;
        _enteredSteamLobby = false;
        _connectingToGameServerSince = null;
    }
}
