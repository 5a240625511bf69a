using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Runtime.Network;

/// <summary>
/// Joins a Photon room by its room code, one join at a time: leaves the current game first when in
/// a room, waits until Photon is ready, then joins the room. The join counts as pending until the
/// room is joined, it is cancelled, or it times out.
/// </summary>
public static class RoomCodeJoinRuntime
{
    private const int MinimumCodeLength = 4;
    private const int MaximumCodeLength = 16;
    /// <summary>
    /// Real seconds from the request until the room must be joined.
    /// </summary>
    private const float JoinTimeoutSeconds = 30f;

    /// <summary>
    /// Regions of rooms joined through a code in this session, used for codes not joined now.
    /// </summary>
    private static readonly Dictionary<string, string> KnownRegions = new(System.StringComparer.Ordinal);
    private static string? _pendingCode;
    private static string? _joinedCode;
    private static float _deadline;
    private static int _generation;

    public static bool IsPending =>
        _pendingCode != null
        && Time.realtimeSinceStartup < _deadline
        && !IsInRoom(_pendingCode);

    /// <summary>
    /// A room code is 4 to 16 ASCII letters or digits; it is trimmed and upper-cased.
    /// </summary>
    public static bool TryNormalize(string value, out string roomCode)
    {
        roomCode = string.Empty;
        string trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length < MinimumCodeLength || trimmed.Length > MaximumCodeLength)
            return false;
        foreach (char c in trimmed)
        {
            if (c > 127 || !char.IsLetterOrDigit(c))
                return false;
        }
        roomCode = trimmed.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// The Photon region of the room with that code, when known: the current room's region, or the
    /// region the code was joined in earlier. Empty otherwise.
    /// </summary>
    public static string GetRegion(string roomCode)
    {
        if (!TryNormalize(roomCode, out string code))
            return string.Empty;
        if (IsInRoom(code) && !string.IsNullOrWhiteSpace(PhotonNetwork.CloudRegion))
            return PhotonNetwork.CloudRegion.Trim();
        return KnownRegions.TryGetValue(code, out string? region) ? region : string.Empty;
    }

    /// <summary>
    /// True when the room of that name was joined through a room code and the client is in a Steam
    /// lobby, whose id is returned. The room's region is remembered for the code.
    /// </summary>
    public static bool TryGetCurrentLobbyId(string roomName, out ulong lobbyId)
    {
        lobbyId = 0ul;
        if (!TryNormalize(roomName, out string code) || !IsInRoom(code)
            || (!string.Equals(_pendingCode, code, System.StringComparison.Ordinal)
                && !string.Equals(_joinedCode, code, System.StringComparison.Ordinal)))
            return false;

        _joinedCode = code;
        _pendingCode = null;
        if (!string.IsNullOrWhiteSpace(PhotonNetwork.CloudRegion))
            KnownRegions[code] = PhotonNetwork.CloudRegion.Trim();
        return SteamPlayerActions.TryGetCurrentLobbyId(out lobbyId);
    }

    public static bool TryJoin(string value, out string message)
    {
        if (!TryNormalize(value, out string code))
        {
            message = "Enter a room code of 4 to 16 letters or digits.";
            return false;
        }
        if (IsInRoom(code))
        {
            message = "You are already in room " + code + ".";
            return false;
        }
        if (NetworkSessionRecovery.IsRecovering || IsPending || SteamLobbyJoinCoordinator.IsPending)
        {
            message = "Wait for the current join or network recovery to finish.";
            return false;
        }
        if (!Plugin.Instance)
        {
            message = "The plug-in is not running.";
            return false;
        }

        Plugin.Log?.LogInfo("[Room Code Join] Joining room " + code + ".");
        // Left before the join is marked pending, so the leave patches do not cancel this same join.
        if (PhotonNetwork.InRoom)
            global::Player.LeaveCurrentGame();
        _pendingCode = code;
        _deadline = Time.realtimeSinceStartup + JoinTimeoutSeconds;
        int generation = ++_generation;
        Plugin.Instance!.StartCoroutine(JoinWhenReady(code, generation));
        message = "Joining room " + code + "...";
        return true;
    }

    public static void Cancel()
    {
        _generation++;
        if (_pendingCode == null)
            return;
        Plugin.Log?.LogInfo("[Room Code Join] Join of room " + _pendingCode + " cancelled.");
        _pendingCode = null;
    }

    private static IEnumerator JoinWhenReady(string code, int generation)
    {
        // Waits until the old room is left and Photon is back on its master server.
        while (generation == _generation && (PhotonNetwork.InRoom || !PhotonNetwork.IsConnectedAndReady))
        {
            if (Time.realtimeSinceStartup >= _deadline)
            {
                Fail(code, "Photon was not ready to join the room in time.");
                yield break;
            }
            yield return null;
        }
        if (generation != _generation)
            yield break;

        if (!PhotonNetwork.JoinRoom(code))
        {
            Fail(code, "Photon could not start joining room " + code + ".");
            yield break;
        }

        // The join result arrives later; a timeout without it ends the pending state.
        while (generation == _generation && _pendingCode == code && !IsInRoom(code))
        {
            if (Time.realtimeSinceStartup >= _deadline)
            {
                Fail(code, "Timed out joining room " + code + ".");
                yield break;
            }
            yield return null;
        }
    }

    private static void Fail(string code, string reason)
    {
        _pendingCode = null;
        NotificationSystem.Push("Join Room Code", reason, NotificationKind.Warning);
        Plugin.Log?.LogWarning("[Room Code Join] " + code + ": " + reason);
    }

    private static bool IsInRoom(string code) =>
        PhotonNetwork.InRoom
        && string.Equals(PhotonNetwork.CurrentRoom?.Name, code, System.StringComparison.OrdinalIgnoreCase);
}
