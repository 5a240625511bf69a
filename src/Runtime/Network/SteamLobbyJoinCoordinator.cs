using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Steamworks;
using TelvaRen.Features.Actions;
using UnityEngine;

namespace TelvaRen.Runtime.Network;

/// <summary>
/// Every Steam lobby join (menu rows, Steam invites, the game's own TryJoinLobby) goes through here,
/// one at a time. A join while in a room first leaves the current game, then asks the game's lobby
/// handler to join once the room is left; SteamLobbyJoinStatusRuntime watches the result.
/// </summary>
public static class SteamLobbyJoinCoordinator
{
    /// <summary>
    /// Real seconds to wait for the current room to be left before the join is given up.
    /// </summary>
    private const float LeaveTimeoutSeconds = 15f;

    /// <summary>
    /// Lobbies whose join was cancelled; a late lobby-enter result for them is swallowed.
    /// </summary>
    private static readonly HashSet<ulong> CancelledLobbies = new();
    private static ulong _pendingLobbyId;
    private static SteamJoinSource _pendingSource;
    private static bool _waitingForLeave;

    /// <summary>
    /// True only while the coordinator itself calls the game's TryJoinLobby, so that call is not
    /// routed back here.
    /// </summary>
    public static bool BypassActive { get; private set; }

    /// <summary>
    /// True only while the coordinator leaves the current game as the first step of a join.
    /// </summary>
    public static bool IsLeavingForJoin { get; private set; }

    /// <summary>
    /// A join is pending from the request until the room is left and the status monitor has
    /// finished with the lobby.
    /// </summary>
    public static bool IsPending =>
        _pendingLobbyId != 0ul
        && (_waitingForLeave || SteamLobbyJoinStatusRuntime.IsMonitoringLobby(_pendingLobbyId));

    public static bool IsCancelledLobby(ulong lobbyId) => lobbyId != 0ul && CancelledLobbies.Contains(lobbyId);

    public static bool RequestJoin(ulong lobbyId, SteamJoinSource source)
    {
        if (lobbyId == 0ul)
            return false;

        string lobby = lobbyId.ToString(CultureInfo.InvariantCulture);
        // A recovery or another join owns the connection; this request is refused, not queued.
        if (NetworkSessionRecovery.IsRecovering)
        {
            Plugin.Log?.LogWarning("[Steam Join] Lobby " + lobby + " refused: network recovery is running.");
            return false;
        }
        if (IsPending)
        {
            Plugin.Log?.LogWarning("[Steam Join] Lobby " + lobby + " refused: a join of lobby " +
                _pendingLobbyId.ToString(CultureInfo.InvariantCulture) + " is pending.");
            return false;
        }

        CancelledLobbies.Remove(lobbyId);
        _pendingLobbyId = lobbyId;
        _pendingSource = source;
        Plugin.Log?.LogInfo("[Steam Join] " + source + " join of lobby " + lobby + " requested.");

        if (!PhotonNetwork.InRoom || !Plugin.Instance)
            return StartJoin();

        // Leaving is marked, so the leave patches do not cancel this same join.
        _waitingForLeave = true;
        IsLeavingForJoin = true;
        try
        {
            global::Player.LeaveCurrentGame();
        }
        finally
        {
            IsLeavingForJoin = false;
        }
        Plugin.Instance!.StartCoroutine(JoinAfterLeave(lobbyId));
        return true;
    }

    public static void Cancel(string reason)
    {
        if (!IsPending)
            return;

        ulong lobbyId = _pendingLobbyId;
        CancelledLobbies.Add(lobbyId);
        _pendingLobbyId = 0ul;
        _waitingForLeave = false;
        Plugin.Log?.LogInfo("[Steam Join] " + _pendingSource + " join of lobby " +
            lobbyId.ToString(CultureInfo.InvariantCulture) + " cancelled: " + reason);
        SteamLobbyJoinStatusRuntime.StopMonitoring(lobbyId);
    }

    private static IEnumerator JoinAfterLeave(ulong lobbyId)
    {
        float deadline = Time.realtimeSinceStartup + LeaveTimeoutSeconds;
        while (_waitingForLeave && _pendingLobbyId == lobbyId && PhotonNetwork.InRoom)
        {
            if (Time.realtimeSinceStartup >= deadline)
            {
                Cancel("the current room was not left in time");
                yield break;
            }
            yield return null;
        }

        // A cancel or a newer request while waiting ends this one.
        if (!_waitingForLeave || _pendingLobbyId != lobbyId)
            yield break;
        _waitingForLeave = false;
        StartJoin();
    }

    private static bool StartJoin()
    {
        ulong lobbyId = _pendingLobbyId;
        SteamLobbyHandler? handler = null;
        try
        {
            handler = GameHandler.GetService<SteamLobbyHandler>();
        }
        catch (System.Exception exception)
        {
            Plugin.Log?.LogWarning("[Steam Join] " + exception.GetBaseException().Message);
        }
        if (handler == null)
        {
            Plugin.Log?.LogWarning("[Steam Join] The game's Steam lobby handler is not available.");
            _pendingLobbyId = 0ul;
            return false;
        }

        // The monitor reports success or failure and ends the pending state.
        SteamLobbyJoinStatusRuntime.StartMonitoring(lobbyId);
        BypassActive = true;
        try
        {
            handler.TryJoinLobby(new CSteamID(lobbyId));
            return true;
        }
        catch (System.Exception exception)
        {
            Plugin.Log?.LogWarning("[Steam Join] Lobby join failed: " + exception.GetBaseException().Message);
            Cancel("the game's lobby join threw");
            return false;
        }
        finally
        {
            BypassActive = false;
        }
    }
}
