/*
 * Repairs the game's Photon voice client while in an online room, and builds a read-only voice
 * status panel for the menu. VoiceChatFixer keeps ticking when disabled, and Tick acts only while
 * MenuFeatures.VoiceChatFixer is set. Tick checks health at most once per RetryInterval and calls
 * CleanAndReconnect, which disconnects and then reconnects through a coroutine on Plugin.Instance.
 * The shared room reference and generation counter let CancelReconnect invalidate an in-flight
 * reconnect when the room changes or the player leaves.
 */
using System.Collections;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.Runtime.Misc;

namespace TelvaRen.Features.Misc
{
    internal static class VoiceChatFixRuntime
    {
        private const float RetryInterval = 8f;
        /// <summary>
        /// For this many seconds after entering a room, a voice room name mismatch is ignored.
        /// </summary>
        private const float RoomMismatchGrace = 12f;
        /// <summary>
        /// A client stuck this long in any state other than Joined, PeerCreated or Disconnected
        /// counts as stalled.
        /// </summary>
        private const float StalledConnectionTimeout = 30f;
        /// <summary>
        /// The longest wait, in unscaled seconds, for the disconnect to finish before the reconnect
        /// is abandoned.
        /// </summary>
        private const float DisconnectTimeout = 10f;
        /// <summary>
        /// The method is found by reflection so it can be non-public. If it is absent, this is null
        /// and NeedsReconnect skips the room name check.
        /// </summary>
        private static readonly MethodInfo GetVoiceRoomName = typeof(PunVoiceClient).GetMethod("GetVoiceRoomName",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static float _nextRetryAt;
        private static float _roomJoinedAt;
        private static Room _room;
        private static PunVoiceClient _observedVoice;
        private static ClientState _lastState;
        private static float _stateChangedAt;
        /// <summary>
        /// _generation is bumped whenever a reconnect is queued or cancelled. A coroutine compares
        /// it with the value it captured to learn whether it is still current.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// While true, this stops Tick and CleanAndReconnect from starting a second reconnect
        /// cycle.
        /// </summary>
        private static bool _reconnectPending;

        public static void CleanAndReconnect()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;

            // A new room cancels any reconnect for the old room and restarts the mismatch grace
            // period.
            if (_room != PhotonNetwork.CurrentRoom)
            {
                CancelReconnect();
                _room = PhotonNetwork.CurrentRoom;
                _roomJoinedAt = Time.unscaledTime;
            }
            if (_reconnectPending) return;

            if (VoiceChatConnectionRuntime.GetConnection() is not PunVoiceClient voice || !voice || voice.Client == null) return;
            try
            {
                // Only states other than PeerCreated and Disconnected hold a connection that needs
                // closing.
                if (voice.ClientState != ClientState.PeerCreated && voice.ClientState != ClientState.Disconnected)
                    voice.Disconnect();
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogWarning($"[Voice Chat Fixer] Could not disconnect voice: {exception.Message}");
                // If disconnecting throws, no reconnect is attempted.
                return;
            }

            if (Plugin.Instance)
            {
                // Both fields are set before StartCoroutine, because Unity runs the coroutine up
                // to its first yield immediately, and the coroutine captures _generation there.
                _reconnectPending = true;
                _generation++;
                try { Plugin.Instance.StartCoroutine(ReconnectNextFrame()); }
                catch (System.Exception exception)
                {
                    // If the coroutine cannot be started, the flag is cleared so later ticks are
                    // not blocked for good.
                    _reconnectPending = false;
                    Plugin.Log?.LogWarning($"[Voice Chat Fixer] Could not queue reconnect: {exception.Message}");
                }
            }
            else TryConnect(voice);
        }

        /// <summary>
        /// Waits for PeerCreated or Disconnected, pauses a quarter second, then connects. Each step
        /// proceeds only while IsCurrentReconnect still holds for the captured generation, room and
        /// client.
        /// </summary>
        private static IEnumerator ReconnectNextFrame()
        {
            int generation = _generation;
            Room room = PhotonNetwork.CurrentRoom;
            PunVoiceClient voice = VoiceChatConnectionRuntime.GetConnection();
            try
            {
                float timeout = Time.unscaledTime + DisconnectTimeout;
                while (IsCurrentReconnect(voice, room, generation)
                    && voice.ClientState is not ClientState.PeerCreated and not ClientState.Disconnected)
                {
                    if (Time.unscaledTime >= timeout)
                    {
                        Plugin.Log?.LogWarning("[Voice Chat Fixer] Timed out waiting for voice to disconnect.");
                        // yield break still runs the finally block, so a timeout also clears the
                        // pending flag and schedules the next check.
                        yield break;
                    }
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.25f);
                if (IsCurrentReconnect(voice, room, generation)) TryConnect(voice);
            }
            finally
            {
                // Only the current generation resets shared state. If CancelReconnect moved
                // _generation from 5 to 6, a coroutine holding 5 leaves the fields of the newer
                // cycle untouched.
                if (generation == _generation)
                {
                    _reconnectPending = false;
                    _observedVoice = null;
                    _nextRetryAt = Time.unscaledTime + RetryInterval;
                }
            }
        }

        /// <summary>
        /// True only while nothing has changed since the coroutine began: same generation, still
        /// online in the same room, and the same voice client returned by GetConnection.
        /// </summary>
        private static bool IsCurrentReconnect(PunVoiceClient voice, Room room, int generation)
        {
            return generation == _generation
                && voice
                && PhotonNetwork.InRoom
                && !PhotonNetwork.OfflineMode
                && room == PhotonNetwork.CurrentRoom
                && voice == VoiceChatConnectionRuntime.GetConnection();
        }

        private static void TryConnect(PunVoiceClient voice)
        {
            // A connection is attempted only from PeerCreated or Disconnected, and only while
            // online in a room.
            if (!voice || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode
                || voice.ClientState is not ClientState.PeerCreated and not ClientState.Disconnected)
            {
                return;
            }
            try
            {
                // A false return is only logged. The client then stays disconnected, so the next
                // health check in Tick tries again.
                if (!voice.ConnectAndJoinRoom())
                    Plugin.Log?.LogWarning("[Voice Chat Fixer] The game voice client could not start connecting.");
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogWarning($"[Voice Chat Fixer] {exception.Message}");
            }
        }

        public static void Tick()
        {
            // This flag is the real switch, because the feature ticks even when disabled.
            if (!MenuFeatures.VoiceChatFixer) return;
            // Leaving the room or going offline cancels any pending reconnect and forgets the
            // room.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null)
            {
                CancelReconnect();
                return;
            }

            float now = Time.unscaledTime;
            if (_room != PhotonNetwork.CurrentRoom)
            {
                CancelReconnect();
                _room = PhotonNetwork.CurrentRoom;
                _roomJoinedAt = now;
                // In a new room, the first check waits 2 seconds instead of RetryInterval.
                _nextRetryAt = now + 2f;
            }
            if (_reconnectPending) return;
            if (VoiceChatConnectionRuntime.GetConnection() is not PunVoiceClient voice || !voice || voice.Client == null) return;
            // _stateChangedAt marks when the client last changed state or a different client
            // object appeared. The stall timeout in NeedsReconnect measures from it.
            if (_observedVoice != voice || _lastState != voice.ClientState)
            {
                _observedVoice = voice;
                _lastState = voice.ClientState;
                _stateChangedAt = now;
            }
            // Throttle example: with _nextRetryAt at 8, a tick at 5 returns here. A tick at 8 sets
            // the next check to 16 and runs the health test.
            if (now < _nextRetryAt) return;
            _nextRetryAt = now + RetryInterval;
            if (NeedsReconnect(voice)) CleanAndReconnect();
        }

        /// <summary>
        /// Decides in order. PeerCreated or Disconnected always needs a reconnect. Any other
        /// non-Joined state needs one after StalledConnectionTimeout, for example at t=130 or later
        /// if the state began at t=100. A Joined client needs one only after the grace period and
        /// only on a room name mismatch.
        /// </summary>
        private static bool NeedsReconnect(PunVoiceClient voice)
        {
            ClientState state = voice.ClientState;
            if (state is ClientState.PeerCreated or ClientState.Disconnected) return true;
            if (state != ClientState.Joined)
                return Time.unscaledTime - _stateChangedAt >= StalledConnectionTimeout;
            if (Time.unscaledTime - _roomJoinedAt < RoomMismatchGrace) return false;
            // An unavailable or empty expected name counts as healthy.
            if (GetVoiceRoomName?.Invoke(voice, null) is not string voiceRoom || voiceRoom == "") return false;
            // This is an exact, case-sensitive match. A null current room name differs from the
            // expected one and so triggers a reconnect.
            return !string.Equals(voice.Client.CurrentRoom?.Name, voiceRoom, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Closes the local voice client without touching the gameplay room.
        /// Used when you leave the current game.
        /// </summary>
        public static void DisconnectVoice()
        {
            // Cancelling first stops a queued coroutine from reconnecting after this disconnect.
            // Errors from Disconnect are ignored.
            CancelReconnect();
            if (VoiceChatConnectionRuntime.GetConnection() is not PunVoiceClient voice || !voice) return;
            try { voice.Disconnect(); } catch { }
        }

        private static void CancelReconnect()
        {
            // Bumping _generation invalidates any running ReconnectNextFrame. Clearing _room makes
            // the next Tick treat the room as new and restart its timers.
            _generation++;
            _reconnectPending = false;
            _observedVoice = null;
            _room = null;
            _nextRetryAt = 0f;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::Player), "LeaveCurrentGame")]
    internal static class VoiceChatLeaveCleanupPatch
    {
        /// <summary>
        /// Runs before LeaveCurrentGame, so the voice client is closed and pending reconnects are
        /// cancelled as the player leaves.
        /// </summary>
        private static void Prefix() => VoiceChatFixRuntime.DisconnectVoice();
    }

    public class VoiceChatFixer : Feature
    {
        public VoiceChatFixer()
        {
            Name        = "Voice Chat Fixer";
            Description = "Repairs disconnected or stalled voice connections without resetting healthy voice rooms.";
            Enabled     = true;   // on by default — fixes issues out of the box
        }

        public override bool TickWhenDisabled => true;

        protected override void OnEnable()  => MenuFeatures.VoiceChatFixer = true;
        protected override void OnDisable() => MenuFeatures.VoiceChatFixer = false;

        public override void OnTick()
        {
            VoiceChatFixRuntime.Tick();
        }
    }

    /// <summary>
    /// Adds no menu rows of its own. For the Network/Voice Chat category it builds a side panel
    /// from VoiceStatusRuntime: a connection detail row if there is one, then a placeholder or one
    /// row per player, plus a colored tag for the client state.
    /// </summary>
    public class VoiceChatStatusDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider
    {
        private static readonly UnityEngine.Color ConnectedColor = new(0.24f, 0.80f, 0.36f, 1f);
        private static readonly UnityEngine.Color ConnectingColor = new(0.85f, 0.66f, 0.2f, 1f);
        private static readonly UnityEngine.Color OfflineColor = new(0.86f, 0.30f, 0.28f, 1f);
        private const string VoiceStatusCategory = "Network/Voice Chat";

        public VoiceChatStatusDirectory()
        {
            Name = "Voice Status Directory";
            Description = "Builds the live per-player voice status panel shown beside the Voice Chat submenu.";
        }

        public System.Collections.Generic.IEnumerable<object> GetRows(string category)
            => System.Array.Empty<object>();

        public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
        {
            panel = null;
            // Any other category gets no panel, and panel stays null.
            if (!string.Equals(category, VoiceStatusCategory, System.StringComparison.Ordinal)) return false;

            var clientState = VoiceStatusRuntime.GetClientState(out string clientDetail);
            var statuses = new System.Collections.Generic.List<InfoFeature>();

            if (!string.IsNullOrEmpty(clientDetail))
                statuses.Add(new InfoFeature("Connection", clientDetail, ""));

            if (!Photon.Pun.PhotonNetwork.InRoom)
            {
                statuses.Add(new InfoFeature("Players", "Join a room", "Join a room to see player voice status."));
            }
            else
            {
                System.Collections.Generic.IReadOnlyList<VoicePlayerStatus> players = VoiceStatusRuntime.GetPlayerStatuses();
                // An empty player list shows a single None row rather than an empty panel.
                if (players.Count == 0)
                {
                    statuses.Add(new InfoFeature("Players", "None", "No players were found in the current room."));
                }
                else
                {
                    foreach (var status in players)
                    {
                        statuses.Add(new InfoFeature(
                            BuildRowName(status),
                            DescribeState(status.State),
                            BuildRowDescription(status)));
                    }
                }
            }

            panel = new MenuSidePanel(
                "VOICE STATUS",
                $"Voice Client: {DescribeClientState(clientState)}",
                statuses,
                null,
                BuildClientTag(clientState, clientDetail));
            return true;
        }

        private static string BuildRowName(VoicePlayerStatus status)
        {
            // Example: a local player who is also master shows as "Name (You · Host)".
            if (status.IsLocal && status.IsMaster) return $"{status.DisplayName} (You · Host)";
            if (status.IsLocal) return $"{status.DisplayName} (You)";
            if (status.IsMaster) return $"{status.DisplayName} (Host)";
            return status.DisplayName;
        }

        private static string BuildRowDescription(VoicePlayerStatus status)
        {
            // Local takes precedence over master, so a local host is described as You.
            var role = status.IsLocal ? "You" : status.IsMaster ? "Host" : "Player";
            return $"{role} • {DescribeState(status.State)}.";
        }

        private static string DescribeClientState(VoiceClientState state) => state switch
        {
            VoiceClientState.Connected => "Connected",
            VoiceClientState.Connecting => "Connecting",
            VoiceClientState.Error => "Error",
            _ => "Offline"
        };

        /// <summary>
        /// Both speaking states read as Speaking, and any value not listed reads as Unknown.
        /// </summary>
        private static string DescribeState(VoicePlayerState state) => state switch
        {
            VoicePlayerState.Speaking => "Speaking",
            VoicePlayerState.LocalSpeaking => "Speaking",
            VoicePlayerState.LocalIdle => "Mic idle",
            VoicePlayerState.Linked => "Connected",
            VoicePlayerState.NoVoice => "No voice",
            _ => "Unknown"
        };

        private static System.Collections.Generic.List<MenuTag> BuildClientTag(VoiceClientState state, string detail)
        {
            // Error, like every state other than Connecting and Connected, gets the offline color,
            // even though its label reads ERROR.
            var color = state switch
            {
                VoiceClientState.Connecting => ConnectingColor,
                VoiceClientState.Connected => ConnectedColor,
                _ => OfflineColor
            };
            return new System.Collections.Generic.List<MenuTag>
            {
                new MenuTag(DescribeClientState(state).ToUpperInvariant(), color)
            };
        }
    }
}
