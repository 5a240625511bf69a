/*
 * Harmony prefixes take over Photon region changes so that joins do not run into each other. The
 * first prefix skips the join page's own region swap while any room-code join, Steam lobby join,
 * region authentication or session recovery is in progress. The second prefix handles a
 * join-specific-room state that targets a region other than the connected one: it hands that join
 * to a RoomRegionAuthentication component on the plugin object and skips the game's handler. That
 * component authenticates with Photon, waits for the client to settle, disconnects and connects to
 * the target region. A generation counter and a 30-second realtime deadline stop stale callbacks
 * and coroutines from acting. The static _active field makes one pending attempt visible to every
 * caller.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using Portningsbolaget.Photon;
using UnityEngine;
using TelvaRen.Features.Actions;

namespace TelvaRen.Features.Network;

[HarmonyPatch]
internal static class FixJoinRoomCodePatch
{
    /// <summary>
    /// A prefix that returns false skips the original method. Priority.First runs this prefix
    /// before any other prefix on the same method.
    /// </summary>
    [HarmonyPatch(typeof(MainMenuJoinRoomPage), "SwapRegionAuthentication", typeof(string), typeof(System.Action))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix()
    {
        // The original swap runs only when every listed flow is idle.
        return !TelvaRen.Runtime.Network.RoomCodeJoinRuntime.IsPending
            && !TelvaRen.Runtime.Network.SteamLobbyJoinCoordinator.IsPending
            && !SteamLobbyJoinStatusRuntime.IsBusy
            && !RoomRegionAuthentication.IsPending
            && !TelvaRen.Runtime.Network.NetworkSessionRecovery.IsRecovering;
    }

    [HarmonyPatch(typeof(NetworkConnector), "HandleConnectionState", typeof(ConnectionState))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool SteamJoinPrefix(ConnectionState state)
    {
        // Returns true, so the original handler runs, for any state that is not a specific-room
        // join, for a blank region, or when the client is already connected and ready in that
        // region. The region check ignores case, so "EU" and "eu" match.
        if (state is not JoinSpecificRoomState join
            || string.IsNullOrWhiteSpace(join.RegionToJoin)
            || (PhotonNetwork.IsConnectedAndReady
                && string.Equals(PhotonNetwork.CloudRegion, join.RegionToJoin, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // While a room-code join or a recovery owns the connection, the state is swallowed and no
        // region switch starts.
        if (TelvaRen.Runtime.Network.RoomCodeJoinRuntime.IsPending
            || TelvaRen.Runtime.Network.NetworkSessionRecovery.IsRecovering)
        {
            return false;
        }

        // With no plugin instance there is nothing to host the component, so the game handles the
        // state itself.
        if (!Plugin.Instance)
            return true;

        (Plugin.Instance.GetComponent<RoomRegionAuthentication>()
            ?? Plugin.Instance.gameObject.AddComponent<RoomRegionAuthentication>()).BeginSteamJoin(join);
        // The component now drives the region change, so the original handler is skipped.
        return false;
    }
}

internal sealed class RoomRegionAuthentication : MonoBehaviour
{
    private const float TimeoutSeconds = 30f;
    /// <summary>
    /// The instance whose attempt is in progress. It is static so that IsPending and CancelActive
    /// can reach it without a reference.
    /// </summary>
    private static RoomRegionAuthentication? _active;

    private float _deadline;
    /// <summary>
    /// Incremented on every begin and every cancel. Callbacks and coroutines capture the value and
    /// stop acting once it differs.
    /// </summary>
    private int _generation;
    private bool _pending;
    private JoinSpecificRoomState? _steamJoin;
    private string? _steamRegion;
    private string? _steamRoom;

    /// <summary>
    /// Unity's bool conversion treats a destroyed component as null, so a destroyed component never
    /// reports pending.
    /// </summary>
    internal static bool IsPending => _active && _active!._pending;

    private void Update()
    {
        if (!_pending)
            return;

        // If the Steam join is no longer current, the attempt is cancelled quietly rather than
        // failed. That happens when the state was replaced, its room or region changed, a room was
        // entered, or recovery began.
        if (_steamJoin is not null && !IsCurrentSteamJoin())
        {
            Cancel();
            return;
        }

        // Realtime keeps the deadline independent of time scale.
        if (Time.realtimeSinceStartup >= _deadline)
            Fail("Timed out authenticating or changing region.");
    }

    private void OnDisable()
    {
        if (_pending)
            Cancel();
    }

    public static void CancelActive()
    {
        if (_active)
            _active!.Cancel();
    }

    internal void BeginSteamJoin(JoinSpecificRoomState join)
    {
        // The join must still be the connector's current state, and TryBegin must accept it.
        // TryBegin clears _steamJoin, so the Steam fields are filled in only after it returns.
        if (!ReferenceEquals(NetworkConnector.CurrentConnectionState, join)
            || !TryBegin(join.RegionToJoin))
            return;

        _steamJoin = join;
        _steamRoom = join.RoomName;
        _steamRegion = join.RegionToJoin;
        // The coroutine starts only after authentication succeeds, and it receives the generation
        // that was captured when authentication began.
        Authenticate(generation => StartCoroutine(ConnectSteamRegion(generation)));
    }

    private bool TryBegin(string region)
    {
        // Refuses if this component or any other instance already has an attempt pending.
        if (_pending || IsPending)
            return false;

        if (string.IsNullOrWhiteSpace(region))
        {
            Fail("Empty Photon region.");
            return false;
        }

        _active = this;
        _pending = true;
        _deadline = Time.realtimeSinceStartup + TimeoutSeconds;
        _steamJoin = null;
        // Bumping the generation invalidates anything still holding the previous attempt's value.
        _generation++;
        return true;
    }

    private void Authenticate(Action<int> onAuthenticated)
    {
        var generation = _generation;
        // A latch so that a callback arriving twice acts only once.
        var completed = false;
        try
        {
            PhotonUtility.Authenticate(authenticated =>
            {
                // Ignores callbacks from an attempt that was cancelled, replaced or timed out.
                if (completed || !IsCurrent(generation))
                    return;
                completed = true;
                if (!authenticated)
                {
                    Fail("Photon authentication failed.");
                    return;
                }

                try
                {
                    onAuthenticated(generation);
                }
                catch (Exception ex)
                {
                    Fail(ex.GetBaseException().Message);
                }
            });
        }
        catch (Exception ex)
        {
            // A synchronous throw from Authenticate is reported the same way as a failure in the
            // callback.
            Fail(ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// The `this` check fails once the component is destroyed. Each coroutine step also re-checks
    /// the deadline through this method.
    /// </summary>
    private bool IsCurrent(int generation)
        => this
            && _pending
            && _generation == generation
            && Time.realtimeSinceStartup < _deadline
            && (_steamJoin is null || IsCurrentSteamJoin());

    /// <summary>
    /// The room and region are compared ordinally against the values saved at begin. This catches
    /// the same state object being edited after the attempt started.
    /// </summary>
    private bool IsCurrentSteamJoin()
        => !PhotonNetwork.InRoom
            && !TelvaRen.Runtime.Network.NetworkSessionRecovery.IsRecovering
            && ReferenceEquals(NetworkConnector.CurrentConnectionState, _steamJoin)
            && string.Equals(_steamJoin!.RoomName, _steamRoom, StringComparison.Ordinal)
            && string.Equals(_steamJoin.RegionToJoin, _steamRegion, StringComparison.Ordinal);

    private System.Collections.IEnumerator ConnectSteamRegion(int generation)
    {
        // Waits until the client is either idle (PeerCreated or Disconnected) or ready on the
        // master server (ConnectedToMasterServer or JoinedLobby) before disconnecting.
        while (IsCurrent(generation) && !IsTransportSettled())
            yield return null;
        if (!IsCurrent(generation))
            yield break;

        if (PhotonNetwork.IsConnected)
            PhotonNetwork.Disconnect();
        // Waits for the disconnect to finish before connecting to the new region.
        while (IsCurrent(generation)
            && PhotonNetwork.NetworkClientState is not Photon.Realtime.ClientState.PeerCreated
                and not Photon.Realtime.ClientState.Disconnected)
        {
            yield return null;
        }
        if (!IsCurrent(generation))
            yield break;

        // ConnectToRegion only starts the connection. The attempt completes as soon as the call is
        // accepted, not when the region is reached.
        if (!PhotonNetwork.ConnectToRegion(_steamRegion))
        {
            Fail("Photon could not connect to the Steam lobby's region.");
            yield break;
        }

        Complete();
    }

    private static bool IsTransportSettled()
    {
        var state = PhotonNetwork.NetworkClientState;
        return state
            is Photon.Realtime.ClientState.PeerCreated
            or Photon.Realtime.ClientState.Disconnected
            || (PhotonNetwork.IsConnectedAndReady
                && PhotonNetwork.Server == Photon.Realtime.ServerConnection.MasterServer
                && PhotonNetwork.NetworkClientState
                    is Photon.Realtime.ClientState.ConnectedToMasterServer
                        or Photon.Realtime.ClientState.JoinedLobby);
    }

    private void Complete()
    {
        _pending = false;
        _steamJoin = null;
        _steamRoom = null;
        _steamRegion = null;
        if (_active == this)
            _active = null;
    }

    private void Cancel()
    {
        // The generation is bumped before anything else, so any callback already in flight is
        // treated as stale.
        _generation++;
        StopAllCoroutines();
        // Shared flags are reset only while this attempt still owns the connection state. Only
        // non-Steam attempts clear the region-swap disconnect status.
        if (_pending && (_steamJoin is null || IsCurrentSteamJoin()))
        {
            Peak.Network.NetworkingUtilities.EnteringRoom = false;
            if (_steamJoin is null)
                GameHandler.ClearStatus<IsDisconnectingForRegionSwap>();
        }

        Complete();
    }

    private void Fail(string reason)
    {
        // Read before Cancel, because Cancel calls Complete, which clears _steamJoin.
        var steamFailure = _steamJoin is not null;
        Cancel();
        Peak.Network.NetworkingUtilities.EnteringRoom = false;
        TelvaRen.UI.NotificationSystem.Push(steamFailure ? "Steam Join Failed" : "Join Room Code", reason, TelvaRen.UI.NotificationKind.Warning);
        // A failed Steam attempt also cancels the Steam lobby coordinator and sends the session
        // back to the title screen.
        if (steamFailure)
        {
            TelvaRen.Runtime.Network.SteamLobbyJoinCoordinator.Cancel("Steam region authentication failed");
            TelvaRen.Runtime.Network.NetworkSessionRecovery.RecoverToTitle(
                "Steam region authentication failed: " + reason,
                true);
        }
    }
}
