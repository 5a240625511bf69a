/*
 * Reads Photon Voice state for the Voice Chat status panel. GetClientState maps the ClientState of
 * the client cached by VoiceChatConnectionRuntime onto four coarse states plus a detail string.
 * GetPlayerStatuses searches the scene for active PhotonVoiceViews on every call and pairs each
 * room player with one by owner actor number. A local player's state comes from the view's
 * recorder and a remote player's from its speaker.
 */
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using UnityEngine;

namespace TelvaRen.Runtime.Misc
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Connecting covers every ClientState other than Joined, PeerCreated and Disconnected.
    /// </summary>
    internal enum VoiceClientState
    {
        Offline,
        Connecting,
        Connected,
        Error,
    }

    /// <summary>
    /// LocalSpeaking and LocalIdle are only produced for the local player, Speaking and Linked only
    /// for remote players.
    /// </summary>
    internal enum VoicePlayerState
    {
        NoVoice,
        Linked,
        Speaking,
        LocalSpeaking,
        LocalIdle,
    }

    internal sealed class VoicePlayerStatus
    {
        public string DisplayName = string.Empty;
        public bool IsLocal;
        public bool IsMaster;
        public VoicePlayerState State;
    }

    /// <summary>
    /// Reads the voice client's connection state and each room player's voice state, for the Voice
    /// Chat status panel.
    /// </summary>
    internal static class VoiceStatusRuntime
    {
        public static VoiceClientState GetClientState(out string detail)
        {
            PunVoiceClient voice = VoiceChatConnectionRuntime.GetConnection();
            // A missing client reports Offline, never Error.
            if (!voice || voice.Client == null)
            {
                detail = "No voice client";
                return VoiceClientState.Offline;
            }

            ClientState state = voice.ClientState;
            switch (state)
            {
                case ClientState.Joined:
                    detail = "Voice room " + (voice.Client.CurrentRoom?.Name ?? "unknown");
                    return VoiceClientState.Connected;
                case ClientState.PeerCreated:
                // PeerCreated is handled like Disconnected, so a client that has not connected yet
                // reports Offline unless a disconnect cause is set.
                case ClientState.Disconnected:
                    // A disconnect the client did not ask for is an error.
                    DisconnectCause cause = voice.Client.DisconnectedCause;
                    // Example: DisconnectByClientLogic gives Offline with "Disconnected", while a
                    // cause such as ServerTimeout gives Error with "Disconnected: ServerTimeout".
                    if (cause != DisconnectCause.None && cause != DisconnectCause.DisconnectByClientLogic)
                    {
                        detail = "Disconnected: " + cause;
                        return VoiceClientState.Error;
                    }
                    detail = "Disconnected";
                    return VoiceClientState.Offline;
                default:
                    // The enum name of the in-between state, such as ConnectingToMasterServer,
                    // becomes the detail.
                    detail = state.ToString();
                    return VoiceClientState.Connecting;
            }
        }

        /// <summary>
        /// One status per room player, in actor order. A player's state comes from the voice view
        /// of their character: speaking, linked to a speaker, or no voice at all.
        /// </summary>
        public static IReadOnlyList<VoicePlayerStatus> GetPlayerStatuses()
        {
            var views = new Dictionary<int, PhotonVoiceView>();
            foreach (PhotonVoiceView view in Object.FindObjectsByType<PhotonVoiceView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                Player owner = view && view.photonView ? view.photonView.Owner : null;
                // When several views share an owner, the first one found is kept; with no sort
                // order, which one that is is not fixed.
                if (owner != null && !views.ContainsKey(owner.ActorNumber))
                    views[owner.ActorNumber] = view;
            }

            var statuses = new List<VoicePlayerStatus>();
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                // A player with no view gets null here, which both state methods turn into
                // NoVoice.
                views.TryGetValue(player.ActorNumber, out PhotonVoiceView view);
                statuses.Add(new VoicePlayerStatus
                {
                    DisplayName = string.IsNullOrWhiteSpace(player.NickName)
                        ? "Player #" + player.ActorNumber.ToString(CultureInfo.InvariantCulture)
                        : player.NickName.Trim(),
                    IsLocal = player.IsLocal,
                    IsMaster = player.IsMasterClient,
                    State = player.IsLocal ? GetLocalState(view) : GetRemoteState(view),
                });
            }
            return statuses;
        }

        private static VoicePlayerState GetLocalState(PhotonVoiceView view)
        {
            // Without a recorder in use the local player counts as NoVoice; otherwise IsRecording
            // decides between speaking and idle.
            if (!view || !view.RecorderInUse)
                return VoicePlayerState.NoVoice;
            return view.IsRecording ? VoicePlayerState.LocalSpeaking : VoicePlayerState.LocalIdle;
        }

        private static VoicePlayerState GetRemoteState(PhotonVoiceView view)
        {
            if (!view || !view.SpeakerInUse)
                return VoicePlayerState.NoVoice;
            if (view.IsSpeaking)
                return VoicePlayerState.Speaking;
            // A speaker that exists but is not linked counts as NoVoice, the same as having no
            // speaker.
            return view.SpeakerInUse.IsLinked ? VoicePlayerState.Linked : VoicePlayerState.NoVoice;
        }
    }
}
