/*
 * Screens incoming Photon traffic from remote senders and decides whether to drop it. Raw events
 * go through an aggregate token bucket, active sender timeouts, event-code spam windows and a
 * malformed-RPC check. Network instantiations go through spawn-rate and prefab-name checks. Each
 * decoded PUN RPC goes through sibling protections, per-sender rate windows, a carry check and a
 * per-method authorization switch. Authorization mostly compares the actor resolved by
 * RpcSenderContext with the target view's owner, controller or creator, or with the master client.
 * Static maps hold rate windows, timeouts, recent local actions and join grace, and are reset on
 * room changes. The NoteLocal* hooks must run before their echoes arrive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Network;
using TelvaRen.Runtime.Player;
using UnityEngine;

namespace TelvaRen.Features.Self
{
    using Player = global::Photon.Realtime.Player;

    /// <summary>
    /// Every member is static, so the tracking state below is shared by all callers. It persists
    /// until NotePlayerLeft, NoteRoomJoined, NoteRoomLeft, or a room change seen by
    /// RefreshRoomJoinSpamGrace clears it.
    /// </summary>
    internal static class IncomingRpcGuard
    {
        /// <summary>
        /// Refill rate and bucket size handed to PacketBudget.TryConsume, both multiplied by
        /// GetPacketRateScale and by 4 during join grace. Example: a remote master client in a
        /// 12-player room, seen by a non-host, gets scale max(1, 12/4) = 3, so 750 events per
        /// second with a 1500-event burst.
        /// </summary>
        private const int PacketEventsPerSecond = 250;
        private const int PacketBurstEvents = 500;
        /// <summary>
        /// One token bucket per sender actor number. Once 512 entries exist, a sender without a
        /// bucket gets none and is treated as over budget until NotePlayerLeft or a room change
        /// frees space.
        /// </summary>
        private static readonly Dictionary<int, PacketBudget> PacketBudgets = new Dictionary<int, PacketBudget>();
        /// <summary>
        /// Per-actor time before which CleanupExplosiveSpawnSpam will not scan the scene again.
        /// Each scan sets the value half a second ahead.
        /// </summary>
        private static readonly Dictionary<int, float> ExplosiveSpawnCleanupUntil = new Dictionary<int, float>();
        /// <summary>
        /// Reflection handle to a non-public Dynamite field read by IsValidDynamiteIgnition. If the
        /// field is not found, the handle is null and the proximity fallback there returns false,
        /// because a null value fails the Vector3 pattern.
        /// </summary>
        private static readonly FieldInfo DynamiteIgnitionPositionField =
            typeof(Dynamite).GetField("dynamitePosition", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Ordinal set of method names that reach the per-method switch in IsIllegalRpc; any other
        /// name is only marked ObservedOnly by ShouldBlock. Listed names also use
        /// ProtectedRpcSpamThreshold (12) instead of the generic 30, and make
        /// ShouldCaptureAttribution return true.
        /// </summary>
        private static readonly HashSet<string> ProtectedRpcNames = new HashSet<string>(StringComparer.Ordinal)
        {
            // Movement, falls, stamina, climbing, death and revival.
            "WarpPlayerRPC",
            "RPCA_AddForceAtPosition",
            "RPCA_AddForceToBodyPart",
            "RPCA_ClearStickData",
            "RPCA_ClearJoint",
            "RPCA_Stick",
            "RPCA_Fall",
            "RPCA_ClimbJump",
            "RPCA_PassOut",
            "RPCA_UnPassOut",
            "RPCA_Die",
            "ReviveCharacter",
            "RPCA_ReviveAtPosition",
            "RPCA_SetCrouch",
            "JumpRpc",
            "MoraleBoost",

            // Scout state: afflictions, warmth/heat/cold bars, and inventory.
            "SyncStatusesRPC",
            "SyncAfflictionsRPC",
            "SyncInventoryRPC",
            "RPC_SetInventory",
            "DestroyHeldItemRpc",
            "RPCRemoveItemFromSlot",
            "DropItemFromSlotRPC",
            "DropItemRpc",
            "EquipSlotRpc",
            "RPC_InitHoldingItem",
            "RPC_SpawnItemInHandMaster",
            "OnPickupAccepted",
            "RPCAddItemToBackpack",
            "RequestPickup",
            "InstantiateAndGrabRPC",
            "CharacterDied",
            "CharacterPassedOut",

            // Targeted item, trigger, status and Ghost Scout behavior.
            "RPCA_TriggerBanana",
            "RPC_Explode",
            "RPC_RequestStickFakeItemToPlayer",
            "StopClimbingRpc",
            "StopRopeClimbingRpc",
            "StopVineClimbingRpc",
            "RPCA_TriggerWithTarget",
            "DisperseRPC",
            "SetBeesAngryRPC",
            "RPC_DartImpact",
            "TriggerHelicopter",
            "Extinguish_Rpc",
            "RPCEndGame",
            "RPCEndGame_ForceWin",
            "RPCA_InitGhost",
            "RPCA_SetTarget",
            "RPCA_SpawnEruption",
            "RPC_GrowVine",
            "StartMovingRPC",
            "LoadIslandMaster",
            "LoadAirportMaster",
            "ForceEveryPlayerDoneWithEndScreenRPC",
            "RPC_SyncRunSettings",
            "RPC_SyncLava",
            "RPC_SyncAscent",
            "RPC_WarpToSegment",
            "RPC_SpawnResourceAtPosition",
            "RPCA_SyncFog",
            "RPC_InitFog",
            "BeginIslandLoadRPC",
            "BeginAirportLoadRPC",
            "ShakeBridge_Rpc",
            "Fall_Rpc",
            "Detach_Rpc",
            "ShakeRock",
            "RPCA_StartBreaking",
            "RPCA_Break",
            "RPC_ApplyStatusesFromFloatArray",
            "RPCA_SetDead",
            "RPCA_Zombify",
            "RPC_PetrifyInstantly",
            "RPC_SyncPetrify",
            "RocketExplodeRPC",
            "RPCA_PlayRemove",
            "SyncThornsRPC_Remote",
            "RPCA_SyncTime",
            "RPC_SyncTime",
            "RPC_SyncFakeItems",
            "SetFlareLitRPC"
        };
        /// <summary>
        /// Compared, ignoring case, with the normalized prefab name in
        /// ShouldBlockNetworkInstantiate. A non-host spawn of a listed non-explosive prefab is
        /// reported even under the rate limit. Names that IsExplosiveSpamPrefab also matches, such
        /// as Dynamite or BeeSwarm, are reported only once their spawn window overflows.
        /// </summary>
        private static readonly HashSet<string> SuspiciousNetworkPrefabs =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "BeeSwarm",
                "Beehive",
                "BeeHive",
                "Dynamite",
                "Tornado",
                "Bingbong_Blow",
                "Bingbong_Grab",
                "Bingbong_Push",
                "Bingbong_Suck",
                "Bingbong_Push_Gentle",
                "MushroomZombie",
                "MushroomZombie_Player",
                "Character_Scoutmaster"
            };

        /// <summary>
        /// Keys read from the PUN RPC hashtable: target view ID, method name, argument array and
        /// shortcut index. GetValue tries each key as a byte first and then as a boxed int.
        /// </summary>
        private const byte ViewIdKey = 0;
        private const byte MethodNameKey = 3;
        private const byte ArgumentsKey = 4;
        private const byte ShortcutKey = 5;
        /// <summary>
        /// Event codes compared with EventData.Code. Code 200 is routed to the malformed-RPC check,
        /// the codes listed in IsDedicatedPunEvent skip generic event spam counting, and codes at
        /// or above 253 bypass both the packet budget and active sender timeouts.
        /// </summary>
        private const byte RpcEventCode = 200;
        private const byte SendSerializeEventCode = 201;
        private const byte InstantiationEventCode = 202;
        private const byte DestroyEventCode = 204;
        private const byte SendSerializeReliableEventCode = 206;
        private const byte DestroyPlayerEventCode = 207;
        private const byte OwnershipRequestEventCode = 209;
        private const byte OwnershipTransferEventCode = 210;
        private const byte OwnershipUpdateEventCode = 212;
        private const byte PropertiesChangedEventCode = 253;

        /// <summary>
        /// Lifetimes, in seconds of Time.realtimeSinceStartup, of the "recent local action"
        /// entries. While an entry is live, an incoming RPC that echoes that local action on the
        /// local character is accepted.
        /// </summary>
        private const float InventoryDropRelayWindowSeconds = 5f;
        private const float LocalInventoryRelayWindowSeconds = 2.5f;
        private const float LocalRescueFallRelayWindowSeconds = 3.5f;
        private const float LocalFallEmoteRelayWindowSeconds = 2.5f;
        private const float LocalSelfFallRpcWindowSeconds = 3f;
        private const float TrustedReviveInventoryRelayWindowSeconds = 5f;
        private const float RecentJoinReviveWindowSeconds = 30f;
        /// <summary>
        /// Lengths of the fixed windows counted by IncrementRateWindow, and base join grace
        /// lengths. The grace lengths pass through GetEffectiveJoinGraceSeconds, so a host in a
        /// large lobby gets proportionally longer grace.
        /// </summary>
        private const float RpcSpamWindowSeconds = 2f;
        private const float EventSpamWindowSeconds = 2f;
        private const float SpawnSpamWindowSeconds = 3f;
        private const float RoomJoinSpamGraceSeconds = 8f;
        private const float PlayerJoinSpamGraceSeconds = 2.5f;
        private const float InventoryJoinGraceSeconds = 60f;
        private const float PlayerInventoryJoinGraceExtension = 10f;
        /// <summary>
        /// IncrementRateWindow flags a window only when its count exceeds the threshold. With 30,
        /// the 31st RPC inside two seconds is the first one flagged. Every threshold is scaled by
        /// GetEffectiveRateThreshold before use.
        /// </summary>
        private const int GenericRpcSpamThreshold = 30;
        private const int ProtectedRpcSpamThreshold = 12;
        private const int ExplosiveRpcSpamThreshold = 4;
        private const int BeeSwarmRpcSpamThreshold = 8;
        private const int ForcedMovementSpamThreshold = 6;
        private const int ForcedSlipFallSpamThreshold = 6;
        private const int ChainedForcedActionSpamThreshold = 8;
        private const int InventoryInjectionSpamThreshold = 5;
        private const int HostControlSpamThreshold = 4;
        private const int GenericEventSpamThreshold = 80;
        private const int SameEventSpamThreshold = 55;
        private const int ExplosiveSpawnSpamThreshold = 2;
        /// <summary>
        /// Host lobby scaling: when the local client is master, each player beyond 6 adds 0.25,
        /// capped at 4. With 10 players the scale is 1 + 4 * 0.25 = 2, so the 30 generic RPC limit
        /// becomes 60. The cap is reached at 18 players.
        /// </summary>
        private const int HostRateLimitScaleStartPlayers = 6;
        private const int MaxRateWindowEntries = 512;
        private const float HostRateLimitScalePerExtraPlayer = 0.25f;
        private const float HostRateLimitMaxScale = 4f;
        /// <summary>
        /// 400000000 is 20000 squared. Warp and drop positions farther than 20000 units from the
        /// origin fail their checks.
        /// </summary>
        private const float MaxReasonableWorldPositionSqr = 400000000f;
        /// <summary>
        /// Strikes count in a 10-second window, and the window trips when the count exceeds 29, so
        /// the 30th strike matches the limit shown in the detail text. A successful trip starts a
        /// 30-second timeout.
        /// </summary>
        private const float SenderTimeoutSeconds = 30f;
        private const float SenderTimeoutStrikeWindowSeconds = 10f;
        private const int SenderTimeoutAttemptLimit = 30;
        private const int SenderTimeoutRateThreshold = 29;
        /// <summary>
        /// Class labels written into spam report details. The Dynamite and BeeSwarm labels are also
        /// substrings that IsExplosiveSpamPrefab searches for.
        /// </summary>
        private const string ExplosiveSpamClassName = "Dynamite";
        private const string BlowdartSpamClassName = "Blowdart";
        private const string SunscreenPtfxSpamClassName = "SunscreenPtfx";
        private const string BeeSwarmSpamClassName = "BeeSwarm";

        /// <summary>
        /// Reflection cache for PUN's static shortcut table and its reverse index-to-name map. The
        /// starting count of -1 forces a build on first use, and the map is rebuilt whenever the
        /// source dictionary's size differs from the recorded count.
        /// </summary>
        private static FieldInfo _rpcShortcutsField;
        private static Dictionary<int, string> _rpcShortcutLookup;
        private static int _rpcShortcutLookupSourceCount = -1;
        /// <summary>
        /// Reflected fields resolved lazily on first use by GetSkeletonCharacter and
        /// TryGetConstructHit, and cached for later calls.
        /// </summary>
        private static FieldInfo _skeletonCharacterField;
        private static FieldInfo _constructHitField;
        /// <summary>
        /// Expiry-time maps keyed by GetInventorySlotKey, GetReviveInventoryRelayKey and
        /// GetLocalSelfFallRpcKey. An expired entry is removed when it is read, or by the matching
        /// Prune helper before a new entry is added.
        /// </summary>
        private static readonly Dictionary<string, float> RecentValidInventoryDrops =
            new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> RecentTrustedReviveInventoryRelays =
            new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> RecentLocalSelfFallRpcs =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Actor number mapped to the end of a 30-second window after joining. During this window
        /// revive, ghost init and inventory sync checks are relaxed for that actor.
        /// </summary>
        private static readonly Dictionary<int, float> RecentJoinedActors = new Dictionary<int, float>();
        /// <summary>
        /// Counters keyed "rpc:{actor}:{suffix}", "event:{actor}[:{code}]",
        /// "spawn:{actor}:{prefab}" and "strike:{actor}". RemoveSenderRateWindows matches these
        /// exact prefixes, so a new key shape must keep them.
        /// </summary>
        private static readonly Dictionary<string, RateWindow> RpcRateWindows =
            new Dictionary<string, RateWindow>(StringComparer.Ordinal);
        private static readonly Dictionary<string, RateWindow> EventRateWindows =
            new Dictionary<string, RateWindow>(StringComparer.Ordinal);
        private static readonly Dictionary<string, RateWindow> SpawnRateWindows =
            new Dictionary<string, RateWindow>(StringComparer.Ordinal);
        private static readonly Dictionary<string, RateWindow> SenderStrikeWindows =
            new Dictionary<string, RateWindow>(StringComparer.Ordinal);
        /// <summary>
        /// Actor number mapped to the end of an active spam timeout. ShouldBlockTimedOutSenderEvent
        /// drops that actor's events until this time passes.
        /// </summary>
        private static readonly Dictionary<int, float> SenderTimeoutsUntil = new Dictionary<int, float>();
        /// <summary>
        /// Expiry times set by the local Note* hooks. Each is only ever moved later, and
        /// ClearRoomGenerationState zeroes them all.
        /// </summary>
        private static float _localInventoryRelayUntil;
        private static float _localGameplayFallUntil;
        private static float _localRescueFallRelayUntil;
        private static float _localFallEmoteRelayUntil;
        private static float _localFallJoinGraceUntil;
        /// <summary>
        /// The last outgoing RPCA_Fall on the local character, with its exact arguments, kept for
        /// one second. An incoming copy with the same view and values then passes
        /// IsLegitimateFallRpc.
        /// </summary>
        private static float _localFallEchoUntil;
        private static PhotonView _localFallEchoView;
        private static float _localFallEchoSeconds;
        private static float _localFallEchoShake;
        /// <summary>
        /// InRoom flag and room name seen last. When either differs on a later check,
        /// RefreshRoomJoinSpamGrace reinitializes room state.
        /// </summary>
        private static bool _trackedInRoom;
        private static string _trackedRoomKey = string.Empty;
        /// <summary>
        /// Spam grace suppresses rate-limit blocking and spawn counting. Inventory grace relaxes
        /// SyncInventoryRPC authorization and labels reports as post-join.
        /// </summary>
        private static float _roomJoinSpamGraceUntil;
        private static float _inventoryJoinGraceUntil;

        /// <summary>
        /// Returns true to drop a raw event. RPC events only get the malformed check here, because
        /// their rate limiting happens per method in ShouldBlockRpcSpam. Other events are counted
        /// in a per-sender window and a per-sender-per-code window. On overflow a strike is
        /// recorded and ProtectionRuntime.Handle makes the block decision.
        /// </summary>
        public static bool ShouldBlockPhotonEvent(EventData photonEvent)
        {
            // Null events and senders that are local or have no positive actor number pass without
            // counting.
            if (photonEvent == null || !IsRemoteSender(photonEvent.Sender)) return false;
            if (photonEvent.Code == RpcEventCode) return ShouldBlockMalformedPunRpcEvent(photonEvent);
            // The dedicated PUN codes and everything during join grace return before
            // IncrementRateWindow, so neither fills the spam windows.
            if (IsDedicatedPunEvent(photonEvent.Code) || IsRoomJoinSpamGraceActive()) return false;
            // Both windows are incremented on every call, and the counts include the current
            // event. Example: with the base thresholds, the 81st event from one sender in two
            // seconds, or the 56th with one code, trips.
            if (!IsPhotonEventSpam(photonEvent.Sender, photonEvent.Code, out var count, out var sameCodeCount)) return false;

            var sender = GetSender(photonEvent.Sender);
            var attribution = RpcSenderContext.ResolvePhotonEvent(photonEvent, null, $"EventCode {photonEvent.Code.ToString(CultureInfo.InvariantCulture)}");
            NoteSpamStrike(sender, $"EventCode {photonEvent.Code.ToString(CultureInfo.InvariantCulture)}", attribution);
            var sameLimit = GetEffectiveRateThreshold(SameEventSpamThreshold);
            var genericLimit = GetEffectiveRateThreshold(GenericEventSpamThreshold);
            // Loading is tested first, so a client with no local character yet reports "joining"
            // even while inventory grace is also active.
            var state = IsRoomOrSceneLoading() ? "joining" : IsInventoryJoinGraceActive() ? "post-join" : "in-game";
            var detail = $"eventCode={photonEvent.Code.ToString(CultureInfo.InvariantCulture)} senderWindow={count.ToString(CultureInfo.InvariantCulture)}/{genericLimit.ToString(CultureInfo.InvariantCulture)} sameCodeWindow={sameCodeCount.ToString(CultureInfo.InvariantCulture)}/{sameLimit.ToString(CultureInfo.InvariantCulture)} window={EventSpamWindowSeconds.ToString("F1", CultureInfo.InvariantCulture)}s roomState={state}";
            // Whatever Handle returns becomes the caller's decision. The detail line carries both
            // counts against their scaled limits, for example senderWindow=81/80.
            return ProtectionRuntime.Handle("crash_event_spam", photonEvent.Code == RpcEventCode ? "Photon RPC Event Spam" : "Photon Event Spam", sender, null, $"EventCode {photonEvent.Code.ToString(CultureInfo.InvariantCulture)}", detail, false, false, attribution, "rate-limited per-sender-event");
        }

        /// <summary>
        /// Reports an RPC event that names a method but has no target view. It does nothing during
        /// join grace; otherwise it records a sender strike before asking Handle whether to drop
        /// the event.
        /// </summary>
        private static bool HandleMalformedPunRpcEvent(EventData photonEvent, string reason)
        {
            if (IsRoomJoinSpamGraceActive()) return false;
            var sender = GetSender(photonEvent.Sender);
            // The method name may come from the name key or from a resolved shortcut, and may be
            // null if neither resolves.
            var attribution = RpcSenderContext.ResolvePhotonEvent(photonEvent, null, GetRpcMethodName(photonEvent.CustomData as Hashtable));
            NoteSpamStrike(sender, "Malformed PunRPC Event", attribution);
            var detail = $"eventCode={photonEvent.Code.ToString(CultureInfo.InvariantCulture)} reason={reason}";
            return ProtectionRuntime.Handle("crash_event_spam", "Malformed PunRPC Event", sender, null, $"EventCode {photonEvent.Code.ToString(CultureInfo.InvariantCulture)}", detail, true, true, attribution, "blocked malformed-pun-rpc");
        }

        /// <summary>
        /// Aggregate per-sender token bucket over all gameplay events below code 253. Excess events
        /// are dropped when the packet_overload option blocks and learn mode is off. At most one
        /// report per sender is raised every five seconds, and events in between are dropped
        /// without a report.
        /// </summary>
        public static bool ShouldBlockPacketOverload(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code >= PropertiesChangedEventCode || !IsRemoteSender(photonEvent.Sender)) return false;
            // Runs before the bucket lookup so that a room change empties PacketBudgets and every
            // sender in the new room starts with a full burst.
            RefreshRoomJoinSpamGrace();
            var options = ProtectionSettings.GetOptions("packet_overload");
            // With every output of the option off, the check is idle. Clearing the buckets means
            // re-enabling it starts each sender from a full bucket, not from stale counts.
            if (!options.BlockEvent && !options.ShowNotification && !options.WriteLog && !options.AnnounceChat)
            {
                PacketBudgets.Clear();
                return false;
            }

            var now = Time.realtimeSinceStartup;
            if (!PacketBudgets.TryGetValue(photonEvent.Sender, out var budget))
            {
                // The table is full, so this unseen sender gets no bucket and its events are
                // handled as over budget.
                if (PacketBudgets.Count >= MaxRateWindowEntries) return options.BlockEvent && !MenuFeatures.ProtectionLearnMode;
                budget = new PacketBudget();
                PacketBudgets.Add(photonEvent.Sender, budget);
            }
            // Join grace quadruples the allowance. At scale 1 that is 1000 events per second with
            // a 2000-event burst.
            var rateScale = GetPacketRateScale(photonEvent.Sender) * (IsRoomJoinSpamGraceActive() ? 4f : 1f);
            if (budget.TryConsume(now, PacketEventsPerSecond * rateScale, PacketBurstEvents * rateScale)) return false;
            // A report was made less than five seconds ago, so the event is dropped or passed
            // according to the options with no new report.
            if (now < budget.NextReportAt) return options.BlockEvent && !MenuFeatures.ProtectionLearnMode;
            budget.NextReportAt = now + 5f;
            var attribution = RpcSenderContext.ResolvePhotonEvent(photonEvent, null, "Gameplay event overload");
            ProtectionRuntime.Handle("packet_overload", "Gameplay event overload", GetSender(photonEvent.Sender), null, "Gameplay event overload", "Aggregate sender event budget exceeded; excess gameplay events discarded locally.", false, false, attribution, "rate-limited aggregate-event-budget");
            return options.BlockEvent && !MenuFeatures.ProtectionLearnMode;
        }

        /// <summary>
        /// Starts from the host lobby scale. For the master client's own traffic it is raised to at
        /// least room size divided by 4. Example: a remote master in an 8-player room, seen by a
        /// non-host, gets max(1, max(1, 2)) = 2.
        /// </summary>
        private static float GetPacketRateScale(int senderActor)
        {
            var scale = GetHostLobbyRateScale();
            if (PhotonNetwork.MasterClient?.ActorNumber == senderActor) scale = Math.Max(scale, Math.Max(1f, GetCurrentRoomPlayerCount() / 4f));
            return scale;
        }

        /// <summary>
        /// Drops events from actors under an active spam timeout. Expired timeouts are removed and
        /// announced on the next event from that actor, whatever its code. Codes 253 and above
        /// always pass, and timeouts are discarded when the feature has been switched off.
        /// </summary>
        public static bool ShouldBlockTimedOutSenderEvent(EventData photonEvent)
        {
            if (photonEvent == null || SenderTimeoutsUntil.Count == 0)
            {
                return false;
            }

            var senderActor = photonEvent.Sender;
            if (senderActor <= 0 || !IsRemoteSender(senderActor)) return false;

            if (!SenderTimeoutsUntil.TryGetValue(senderActor, out var timeoutUntil))
            {
                return false;
            }

            // Expiry is checked before the event code, so even a code at or above 253 lifts an
            // expired timeout.
            if (Time.realtimeSinceStartup >= timeoutUntil)
            {
                SenderTimeoutsUntil.Remove(senderActor);
                ProtectionRuntime.Info(
                    "sender_spam_timeout",
                    $"Spam timeout lifted for {FormatSender(GetSender(senderActor))} after {SenderTimeoutSeconds.ToString("F0", CultureInfo.InvariantCulture)}s.");
                return false;
            }

            if (photonEvent.Code >= PropertiesChangedEventCode) return false;
            // Settings can change while a timeout is running. Once blocking is off, the stored
            // timeout is removed instead of left to expire.
            if (!IsSenderTimeoutProtectionEnabled())
            {
                SenderTimeoutsUntil.Remove(senderActor);
                return false;
            }
            // The drop is only recorded as RateLimited on the attribution. Handle is not called,
            // so each dropped event raises no further report.
            var attribution = RpcSenderContext.ResolvePhotonEvent(photonEvent, null, $"EventCode {photonEvent.Code.ToString(CultureInfo.InvariantCulture)}");
            RpcSenderContext.RecordProtectionDecision(attribution, RpcValidationOutcome.RateLimited, "blocked active-per-sender-timeout", true);
            return true;
        }

        /// <summary>
        /// Counts spam incidents per actor, and after the 30th strike in 10 seconds asks Handle
        /// whether to impose a 30-second timeout. It does nothing when timeouts are disabled, when
        /// the attribution is duplicate-rate-exempt, for local or unresolved actors, and while a
        /// timeout for that actor is already running.
        /// </summary>
        private static void NoteSpamStrike(Player sender, string source, RpcAttribution attribution = null)
        {
            if (!IsSenderTimeoutProtectionEnabled()) return;
            // Callers inside RPC handling pass no attribution, so the context of the RPC being
            // processed is used.
            attribution ??= RpcSenderContext.Current;
            if (attribution?.DuplicateRateExempt == true) return;
            // An attribution with an authoritative sender supplies the actor directly; otherwise
            // the Player is resolved through RpcSenderContext.
            var actor = attribution?.HasAuthoritativeSender == true
                ? attribution.SenderActor
                : RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (actor <= 0) return;

            if (!IsRemoteSender(actor)) return;

            // Strikes are not counted during an active timeout, so the window starts fresh once it
            // lifts.
            if (SenderTimeoutsUntil.TryGetValue(actor, out var expiresAt) && Time.realtimeSinceStartup < expiresAt)
            {
                return;
            }

            var windowKey = $"strike:{actor.ToString(CultureInfo.InvariantCulture)}";
            // The window is fixed from its first strike, not sliding. Twenty-nine strikes every 10
            // seconds never trip it.
            if (!IncrementRateWindow(
                    SenderStrikeWindows,
                    windowKey,
                    SenderTimeoutStrikeWindowSeconds,
                    SenderTimeoutRateThreshold,
                    out var strikeCount))
            {
                return;
            }

            var detail =
                $"attempts={strikeCount.ToString(CultureInfo.InvariantCulture)}/{SenderTimeoutAttemptLimit.ToString(CultureInfo.InvariantCulture)} window={SenderTimeoutStrikeWindowSeconds.ToString("F0", CultureInfo.InvariantCulture)}s timeout={SenderTimeoutSeconds.ToString("F0", CultureInfo.InvariantCulture)}s lastSpam={source}";
            // The timeout is stored only when Handle returns true. A strike threshold reached with
            // blocking refused leaves the actor untimed.
            if (ProtectionRuntime.Handle("sender_spam_timeout", "30s Spam Timeout", sender, null, source, detail,
                    true, true, attribution, "rate-limited per-sender-strikes"))
            {
                SenderTimeoutsUntil[actor] = Time.realtimeSinceStartup + SenderTimeoutSeconds;
            }
        }

        /// <summary>
        /// True only when the sender_spam_timeout option blocks and learn mode is off. When false,
        /// NoteSpamStrike records nothing and stored timeouts are dropped on the sender's next
        /// event.
        /// </summary>
        private static bool IsSenderTimeoutProtectionEnabled()
        {
            return ProtectionSettings.GetOption("sender_spam_timeout", ProtectionOption.BlockEvent) &&
                   !MenuFeatures.ProtectionLearnMode;
        }

        /// <summary>
        /// Both end-game RPCs must carry no arguments. A plain RPCEndGame from a character standing
        /// at an active nadir portal passes for any sender that currently owns the view. Otherwise
        /// only the master client qualifies: outright when IsTrustedMasterClientSender holds, or
        /// for RPCEndGame alone when IsLegitimateEndGameState agrees.
        /// </summary>
        private static bool IsValidEndGameRpc(string methodName, Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (HasArguments(rpcData)) return false;
            if (string.Equals(methodName, "RPCEndGame", StringComparison.Ordinal) && IsValidNadirPortalEndGame(sender, rpcView)) return true;
            if (!IsMasterClientSender(sender)) return false;
            if (IsTrustedMasterClientSender(sender)) return true;
            return string.Equals(methodName, "RPCEndGame", StringComparison.Ordinal) && IsLegitimateEndGameState();
        }

        /// <summary>
        /// The sender must currently own or control the RPC view, which must carry a living
        /// Character, while the map is in the nadir. The character must be within 10 units of an
        /// active and enabled PeakGatePortal. Any exception counts as not valid.
        /// </summary>
        private static bool IsValidNadirPortalEndGame(Player sender, PhotonView rpcView)
        {
            if (!rpcView || !IsCurrentViewOwner(rpcView, RpcSenderContext.ResolveAuthoritativeActor(sender))) return false;
            try
            {
                var map = Zorro.Core.Singleton<MapHandler>.Instance;
                var character = rpcView.GetComponent<Character>();
                if (!map || !map.inNadir || !character || !character.data || character.data.dead) return false;
                foreach (var portal in UnityEngine.Object.FindObjectsByType<Peak.PeakGatePortal>(FindObjectsSortMode.None))
                {
                    if (portal && portal.isActiveAndEnabled && Vector3.Distance(character.Center, portal.Center()) <= 10f) return true;
                }
            }
            catch { return false; }
            return false;
        }

        /// <summary>
        /// Operator precedence pairs each method with its own component: RPC_Explode with Dynamite,
        /// RPC_DartImpact with Action_RaycastDart, and disperse or anger with BeeSwarm. Only a
        /// matching pair removes the object locally after a spam block.
        /// </summary>
        private static void CleanupExplosiveRpcSpam(string methodName, Player sender, PhotonView view)
        {
            var explosiveHazard =
                string.Equals(methodName, "RPC_Explode", StringComparison.Ordinal) &&
                view &&
                view.GetComponent<Dynamite>() != null ||
                string.Equals(methodName, "RPC_DartImpact", StringComparison.Ordinal) &&
                view &&
                view.GetComponent<Action_RaycastDart>() != null ||
                (string.Equals(methodName, "DisperseRPC", StringComparison.Ordinal) ||
                    string.Equals(methodName, "SetBeesAngryRPC", StringComparison.Ordinal)) &&
                view &&
                view.GetComponent<BeeSwarm>() != null;
            if (explosiveHazard) RemoveExplosiveSpamObjectLocally(view, sender);
        }

        /// <summary>
        /// Runs after blocked explosive spawn spam. It removes every PhotonView object, including
        /// inactive ones, whose normalized name looks explosive. RemoveExplosiveSpamObjectLocally
        /// still limits removal to objects the sender currently owns or controls.
        /// </summary>
        private static void CleanupExplosiveSpawnSpam(Player sender)
        {
            var actor = RpcSenderContext.ResolveAuthoritativeActor(sender);
            var now = Time.realtimeSinceStartup;
            if (actor <= 0 || ExplosiveSpawnCleanupUntil.TryGetValue(actor, out var until) && now < until) return;
            // The half-second throttle bounds how often the full scan of every PhotonView below
            // runs for one actor.
            ExplosiveSpawnCleanupUntil[actor] = now + 0.5f;
            foreach (var view in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (view && IsExplosiveSpamPrefab(NormalizePrefabName(view.gameObject.name)))
                {
                    RemoveExplosiveSpamObjectLocally(view, sender);
                }
            }
        }

        /// <summary>
        /// Removes one spawned object on this client only. It requires a remote sender that
        /// currently owns or controls the view, and a positive instantiation ID. Every PhotonView
        /// under the target is released locally and the object is deactivated, then handed to PUN's
        /// prefab pool, or destroyed directly if the pool throws.
        /// </summary>
        private static void RemoveExplosiveSpamObjectLocally(PhotonView view, Player sender)
        {
            var actor = RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (!view || actor <= 0 || !IsRemoteSender(sender) || view.InstantiationId <= 0 ||
                !IsCurrentViewOwner(view, actor)) return;
            // The view whose ID equals the instantiation ID becomes the removal target when it
            // exists; otherwise the view's own GameObject is used.
            var networked = PhotonView.Find(view.InstantiationId);
            var target = networked ? networked.gameObject : view.gameObject;
            // Objects that hold a Character or Player anywhere beneath them, inactive children
            // included, are never removed.
            if (!target || target.GetComponentInChildren<Character>(true) || target.GetComponentInChildren<global::Player>(true)) return;

            foreach (var childView in target.GetComponentsInChildren<PhotonView>(true))
            {
                if (childView) PhotonNetwork.LocalCleanPhotonView(childView);
            }

            target.SetActive(false);
            try { PhotonNetwork.PrefabPool.Destroy(target); }
            catch { UnityEngine.Object.Destroy(target); }
        }

        /// <summary>
        /// The view must carry a BeeSwarm on itself, a parent or a child, and the sender must be
        /// the master client or linked owner. Any argument makes the call invalid.
        /// </summary>
        private static bool IsValidBeeSwarmDisperse(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            return ViewHasComponent<BeeSwarm>(rpcView) &&
                   (IsMasterClientSender(sender) || IsViewOwner(rpcView, sender)) &&
                   !HasArguments(rpcData);
        }

        /// <summary>
        /// The first argument must be a bool; further arguments are not inspected.
        /// </summary>
        private static bool IsValidBeeSwarmAnger(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            return ViewHasComponent<BeeSwarm>(rpcView) &&
                   (IsMasterClientSender(sender) || IsViewOwner(rpcView, sender)) &&
                   args != null &&
                   args.Length >= 1 &&
                   args[0] is bool;
        }

        /// <summary>
        /// Requires a Dynamite component, no arguments, and a master or linked-owner sender.
        /// </summary>
        private static bool IsValidDynamiteExplode(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            return ViewHasComponent<Dynamite>(rpcView) &&
                   !HasArguments(rpcData) &&
                   (IsMasterClientSender(sender) || IsViewOwner(rpcView, sender));
        }

        /// <summary>
        /// Returns true to block a networked spawn. Only instantiate events from remote non-master
        /// senders are examined. Explosive-looking prefabs are reported only when their per-prefab
        /// spawn window overflows, and other listed prefabs are reported on every spawn. After a
        /// blocked explosive burst, the sender's matching objects are removed.
        /// </summary>
        public static bool ShouldBlockNetworkInstantiate(InstantiateParameters parameters, bool instantiateEvent)
        {
            if (!instantiateEvent) return false;

            var sender = parameters.creator;
            if (!IsRemoteSender(sender)) return false;

            // The host may legitimately spawn dynamite/bees/luggage.
            if (IsMasterClientSender(sender)) return false;

            // Example: "0_Items/Dynamite(Clone)" normalizes to "Dynamite"; a blank name becomes
            // empty and passes.
            var prefabName = NormalizePrefabName(parameters.prefabName);
            if (string.IsNullOrEmpty(prefabName)) return false;
            var attribution = RpcSenderContext.ResolvePlayer(
                sender,
                null,
                "NetworkInstantiate:" + prefabName);

            // A Passport spawned in an airport scene or while loading passes without counting.
            if (IsVanillaSceneLoadInstantiate(prefabName)) return false;

            var explosive = IsExplosiveSpamPrefab(prefabName);
            // The raw name is tested because normalization strips the "0_Items/" folder. Item
            // spawns pass unless their name looks explosive.
            if (IsItemNetworkInstantiate(parameters.prefabName) && !explosive) return false;
            var joinGrace = IsRoomJoinSpamGraceActive();
            var count = 0;
            var threshold = 0;
            // Nothing is counted during join grace, so load bursts do not fill spawn windows.
            var spawnSpam = !joinGrace &&
                            IsNetworkSpawnSpam(sender, prefabName, explosive, out count, out threshold);
            var suspicious = !joinGrace && SuspiciousNetworkPrefabs.Contains(prefabName);
            if (!spawnSpam && !suspicious)
            {
                return false;
            }
            // Explosive names that are also in SuspiciousNetworkPrefabs reach here when under
            // their rate, and they still pass.
            if (explosive && !spawnSpam) return false;
            NoteSpamStrike(sender, "Network Instantiate " + prefabName, attribution);

            var entryId = explosive ? "dynamite_spawn_spam" : "suspicious_prefab_spawn";
            var detail = spawnSpam
                ? "spawnClass=" +
                  (explosive ? ExplosiveSpamClassName : "Prefab") +
                  " spawnCount=" + count.ToString(CultureInfo.InvariantCulture) + "/" +
                  threshold.ToString(CultureInfo.InvariantCulture) +
                  " window=" + SpawnSpamWindowSeconds.ToString("F1", CultureInfo.InvariantCulture) + "s"
                : "spawnClass=Prefab";
            var blocked = ProtectionRuntime.Handle(
                entryId,
                "Network Instantiate " + prefabName,
                sender,
                null,
                "NetworkInstantiate",
                detail,
                true,
                spawnSpam,
                attribution,
                "blocked role=non-host spawnClass=" + (explosive ? ExplosiveSpamClassName : "Prefab"));
            // Scene removal only follows an actual block of explosive spawn spam, not a report of
            // a listed prefab.
            if (blocked && spawnSpam && explosive) CleanupExplosiveSpawnSpam(sender);
            return blocked;
        }

        /// <summary>
        /// Extends the window in which an incoming RPCA_Fall on the local character counts as
        /// caused by gameplay. Outside any RPC context the note always applies. Inside one, it
        /// applies only when the RPC sender owns the character's view or satisfies
        /// IsTrustedMasterClientSender. The later expiry wins.
        /// </summary>
        internal static void NoteGameplayFallCause(Character character, float seconds)
        {
            if (!character || !IsLocalCharacterOrPlayer(character, SafeGetPlayer(character))) return;
            var attribution = RpcSenderContext.Current;
            if (attribution != null && !(attribution.HasAuthoritativeSender &&
                    (IsViewOwner(character.photonView, attribution.SenderPlayer) || IsTrustedMasterClientSender(attribution.SenderPlayer)))) return;
            _localGameplayFallUntil = Mathf.Max(_localGameplayFallUntil, Time.realtimeSinceStartup + seconds);
        }

        /// <summary>
        /// Remembers an outgoing fall RPC on the local character, with valid float arguments, for
        /// one second, so the matching echo is accepted. It uses the same sender gate as
        /// NoteGameplayFallCause when called inside an RPC context.
        /// </summary>
        internal static void NoteOutgoingFall(PhotonView view, string methodName, object[] args)
        {
            if (!IsFallRpc(methodName) || !view || !IsLocalCharacterView(view) || !TryGetFallArguments(args, out var seconds, out var shake)) return;
            var attribution = RpcSenderContext.Current;
            if (attribution != null && !(attribution.HasAuthoritativeSender &&
                    (IsViewOwner(view, attribution.SenderPlayer) || IsTrustedMasterClientSender(attribution.SenderPlayer)))) return;
            _localFallEchoView = view;
            _localFallEchoSeconds = seconds;
            _localFallEchoShake = shake;
            _localFallEchoUntil = Time.realtimeSinceStartup + 1f;
        }

        /// <summary>
        /// Requires exactly two boxed floats that are finite and not negative. A boxed int fails
        /// the float pattern, so (2, 0.5f) is rejected while (2f, 0.5f) passes.
        /// </summary>
        private static bool TryGetFallArguments(object[] args, out float seconds, out float shake)
        {
            seconds = shake = 0f;
            if (args == null || args.Length != 2 || !(args[0] is float s) || !(args[1] is float k) ||
                !IsFinite(s) || !IsFinite(k) || s < 0f || k < 0f) return false;
            seconds = s;
            shake = k;
            return true;
        }

        /// <summary>
        /// True while any local fall cause is live: the gameplay window, the 15-second post-join
        /// window, loading, a recent rescue hook use, or a fall-like emote.
        /// </summary>
        private static bool HasLegitimateLocalFallCause()
        {
            var now = Time.realtimeSinceStartup;
            return now < _localGameplayFallUntil || now < _localFallJoinGraceUntil || IsRoomOrSceneLoading() ||
                   HasRecentLocalRescueFallRelay() || HasRecentLocalFallEmoteRelay();
        }

        /// <summary>
        /// The view must carry a Character and the arguments must pass TryGetFallArguments. A
        /// linked owner or IsTrustedMasterClientSender sender passes. Anyone else passes only for
        /// the local character, either with a live local cause or as an echo of the last outgoing
        /// fall within one second with approximately equal values.
        /// </summary>
        private static bool IsLegitimateFallRpc(Hashtable rpcData, Player sender, PhotonView view)
        {
            if (!view || !ViewHasComponent<Character>(view) || !TryGetFallArguments(GetArguments(rpcData), out var seconds, out var shake)) return false;
            return IsViewOwner(view, sender) || IsTrustedMasterClientSender(sender) ||
                   (IsLocalCharacterView(view) && (HasLegitimateLocalFallCause() ||
                    (view == _localFallEchoView && Time.realtimeSinceStartup < _localFallEchoUntil &&
                     Mathf.Approximately(seconds, _localFallEchoSeconds) && Mathf.Approximately(shake, _localFallEchoShake))));
        }

        /// <summary>
        /// Returns true to drop an RPC for rate. After several exemptions, forced movement and slip
        /// RPCs aimed at the local scout first bump a shared chain counter. Every RPC then bumps
        /// its own profile counter. An overflow records a strike and lets Handle decide, and a
        /// block also schedules local resync and explosive removal.
        /// </summary>
        private static bool ShouldBlockRpcSpam(string methodName, Player sender, PhotonView rpcView, Hashtable rpcData)
        {
            // Legitimate falls return before any counter is touched, so they never count toward a
            // window.
            if (IsFallRpc(methodName) && IsLegitimateFallRpc(rpcData, sender, rpcView)) return false;
            if (IsRoomJoinSpamGraceActive()) return false;
            // The master client's host-control RPCs are not counted, except RPC_Explode, which is
            // rate limited even from the master.
            if (IsHostControlMethod(methodName) &&
                !string.Equals(methodName, "RPC_Explode", StringComparison.Ordinal) &&
                IsMasterClientSender(sender)) return false;
            if (RpcSenderContext.Current?.DuplicateRateExempt == true) return false;
            // A validating vanilla high-rate RPC skips counting. As a side effect it also clears
            // the sender's inventory and affliction false-positive flags.
            if (IsValidHighRateVanillaRpc(methodName, sender, rpcView, rpcData)) return false;

            var spam = GetRpcSpamProfile(methodName, rpcData, rpcView);
            var actorNumber = RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (actorNumber <= 0) return false;

            var actorKey = actorNumber.ToString(CultureInfo.InvariantCulture);
            // All forced movement and slip or fall methods aimed at the local scout share one key.
            // Example: five warps and four falls make nine, which exceeds the chain limit of 8
            // while each per-profile count stays under 6. An overflow here returns before the
            // per-profile counter is incremented.
            if (spam.TrackForcedChain)
            {
                var chainedWindowKey = $"rpc:{actorKey}:forced_control_chain";
                var chainedThreshold = GetEffectiveRateThreshold(ChainedForcedActionSpamThreshold);
                if (IncrementRateWindow(
                        RpcRateWindows,
                        chainedWindowKey,
                        RpcSpamWindowSeconds,
                        chainedThreshold,
                        out var chainedCount))
                {
                    NoteSpamStrike(sender, "Chained Forced Action Spam");
                    var chainedDetail =
                        $"rpcClass=Forced Control Chain rpcCount=" +
                        chainedCount.ToString(CultureInfo.InvariantCulture) +
                        "/" + chainedThreshold.ToString(CultureInfo.InvariantCulture) +
                        " window=" + RpcSpamWindowSeconds.ToString("F1", CultureInfo.InvariantCulture) + "s";
                    RpcSenderContext.SetValidation(RpcSenderContext.Current, RpcValidationOutcome.RateLimited, "rate-limited per-sender forced-control-chain");
                    var chainedBlocked = ProtectionRuntime.Handle(
                        "force_action_rpc",
                        "Chained Forced Action Spam",
                        sender,
                        rpcView,
                        methodName,
                        chainedDetail,
                        true,
                        true);
                    if (chainedBlocked) ScheduleLocalStateAfterBlockedRpc("blocked chained forced action", rpcView, methodName);
                    return chainedBlocked;
                }
            }

            // Example key: actor 7 spamming RPCA_Die on a non-local target gives "rpc:7:RPCA_Die";
            // against the local scout it becomes "rpc:7:forced_slip..." only for slip methods.
            var windowPrefix = $"rpc:{actorKey}:";
            var windowKey = windowPrefix + spam.KeySuffix;
            var eventThreshold = GetEffectiveRateThreshold(spam.Threshold);
            if (!IncrementRateWindow(
                    RpcRateWindows,
                    windowKey,
                    RpcSpamWindowSeconds,
                    eventThreshold,
                    out var eventCount))
            {
                return false;
            }

            NoteSpamStrike(sender, spam.EventName);
            var eventDetail =
                $"rpcClass={spam.ClassName} rpcCount=" +
                eventCount.ToString(CultureInfo.InvariantCulture) +
                "/" + eventThreshold.ToString(CultureInfo.InvariantCulture) +
                " window=" + RpcSpamWindowSeconds.ToString("F1", CultureInfo.InvariantCulture) + "s";
            RpcSenderContext.SetValidation(RpcSenderContext.Current, RpcValidationOutcome.RateLimited, "rate-limited per-sender " + spam.KeySuffix);
            // If Handle declines to block, the RPC runs even though the strike was already
            // recorded.
            if (!ProtectionRuntime.Handle(
                    spam.EntryId,
                    spam.EventName,
                    sender,
                    rpcView,
                    methodName,
                    eventDetail,
                    true,
                    true))
            {
                return false;
            }

            CleanupExplosiveRpcSpam(methodName, sender, rpcView);
            ScheduleLocalStateAfterBlockedRpc("blocked " + spam.EventName, rpcView, methodName);
            return true;
        }

        /// <summary>
        /// Needs a Character view and a bool first argument. It passes when the target is dead or
        /// fully passed out, when the sender owns the target's flow, or through
        /// IsValidRecentJoinRevive. Any success opens a five-second window in which inventory drop
        /// relays for this character are accepted.
        /// </summary>
        private static bool IsValidRevive(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!ViewHasComponent<Character>(rpcView)) return false;
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 1 || !(args[0] is bool)) return false;
            var target = GetViewCharacter(rpcView);
            var ownerFlow = IsCharacterOwnerFlow(sender, rpcView, target);
            var valid = IsDeadOrDown(target) || ownerFlow ||
                        IsValidRecentJoinRevive(sender, rpcView);
            if (valid && ownerFlow) PlayerFlagDetector.ClearDetectedModder(sender, "Revive Scout");
            if (valid) NoteTrustedReviveInventoryRelay(rpcView);
            return valid;
        }

        /// <summary>
        /// Arguments are a position, an applyStatus bool and a statue segment. For the local scout
        /// only IsTrustedMasterClientSender counts as authorized; for others any master does.
        /// Unauthorized non-owners are rejected when applyStatus is false or when a negative
        /// segment targets a living character. Example: segment 2 with a dead target must land near
        /// a segment-2 chest.
        /// </summary>
        private static bool IsValidReviveAtPosition(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!TryGetReviveAtPositionArgs(rpcData, out var revivePosition, out var applyStatus, out var statueSegment)) return false;
            if (!IsFinite(revivePosition) || !ViewHasComponent<Character>(rpcView)) return false;

            var target = GetViewCharacter(rpcView);
            var targetOwnerFlow = IsCharacterOwnerFlow(sender, rpcView, target);
            var senderAuthorized = IsLocalCharacterView(rpcView) ? IsTrustedMasterClientSender(sender) : IsMasterClientSender(sender);
            if (!senderAuthorized && !targetOwnerFlow &&
                (!applyStatus || statueSegment < 0 && (!target || !target.data || !target.data.dead))) return false;
            var valid = senderAuthorized || targetOwnerFlow ||
                        statueSegment < 0 || IsValidStatueRevive(rpcView, revivePosition, statueSegment);
            if (valid)
            {
                if (targetOwnerFlow) PlayerFlagDetector.ClearDetectedModder(sender, "Revive Scout");
                NoteTrustedReviveInventoryRelay(rpcView);
            }
            return valid;
        }

        /// <summary>
        /// Covers reviving someone who joined within 30 seconds. The sender must be that actor or
        /// the master. It passes if the target has no character yet, is dead or down, is still
        /// settling, or the sender is master.
        /// </summary>
        private static bool IsValidRecentJoinRevive(Player sender, PhotonView rpcView)
        {
            if (!rpcView) return false;
            var actorNumber = RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (actorNumber <= 0) return false;
            var target = GetViewCharacter(rpcView);
            var targetActorNumber = GetViewActorNumber(rpcView, target);
            if (targetActorNumber <= 0 || !IsRecentlyJoinedActor(targetActorNumber)) return false;
            if (actorNumber != targetActorNumber && !IsMasterClientSender(sender)) return false;
            return !target || IsDeadOrDown(target) || IsPlayerCharacterSettling(target) ||
                   IsMasterClientSender(sender);
        }

        /// <summary>
        /// A master may initialize a ghost for a recently joined actor found through the first
        /// view-like argument. Anyone else must own the ghost view.
        /// </summary>
        private static bool IsValidInitGhost(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!ViewHasComponent<PlayerGhost>(rpcView)) return false;
            var targetView = GetFirstArgumentPhotonView(rpcData);
            var target = GetViewCharacter(targetView);
            var actorNumber = GetViewActorNumber(targetView, target);
            if (actorNumber > 0 &&
                IsRecentlyJoinedActor(actorNumber) && IsMasterClientSender(sender)) return true;
            return IsViewOwner(rpcView, sender);
        }

        /// <summary>
        /// The target must be dead or down. A chest qualifies when the segment is negative or
        /// equals its SegmentNumber. Example: an upright chest at (0, 100, 0) expects (0, 106, 0),
        /// so a revive at (3, 104, 0), about 3.6 away, passes the 8-unit radius.
        /// </summary>
        private static bool IsValidStatueRevive(PhotonView rpcView, Vector3 revivePosition, int statueSegment)
        {
            if (!rpcView) return false;
            var target = GetViewCharacter(rpcView);
            if (!IsDeadOrDown(target)) return false;

            var chests = UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsSortMode.None);
            foreach (var chest in chests)
            {
                if (!chest || statueSegment >= 0 && (int)chest.SegmentNumber != statueSegment) continue;
                var expected = chest.transform.position + chest.transform.up * 6f;
                if (Vector3.Distance(revivePosition, expected) <= 8f) return true;
            }

            return false;
        }

        /// <summary>
        /// Requires a finite Vector3 within 20000 units and a bool. Teleporting the local scout
        /// needs an IsTrustedMasterClientSender sender or linked owner; other scouts accept any
        /// master or linked owner.
        /// </summary>
        private static bool IsValidWarpPlayer(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 2 || !(args[0] is Vector3 position) || !(args[1] is bool) ||
                !ViewHasComponent<Character>(rpcView) || !IsFinite(position) || position.sqrMagnitude > MaxReasonableWorldPositionSqr)
            {
                return false;
            }

            var authorized = IsLocalCharacterView(rpcView) ? IsTrustedMasterClientSender(sender) : IsMasterClientSender(sender);
            return authorized || IsViewOwner(rpcView, sender);
        }

        /// <summary>
        /// Morale must be between 0 and 5 and the stack between 0 and 64, both inclusive. Any
        /// remote sender with a resolved actor passes; ownership is not checked.
        /// </summary>
        private static bool IsValidMoraleBoost(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 2 || !TryGetFloat(args[0], out var morale) ||
                !TryGetInt(args[1], out var moraleStack))
            {
                return false;
            }
            if (!ViewHasComponent<Character>(rpcView) || morale < 0f || morale > 5f || moraleStack < 0 || moraleStack > 64) return false;
            return RpcSenderContext.ResolveAuthoritativeActor(sender) > 0;
        }

        /// <summary>
        /// A skeleton matches when its reflected source character is the target. The expected point
        /// is one unit along the skeleton's up axis above its hip, or above its transform if it has
        /// no hip, and the revive must land within 6 units of it.
        /// </summary>
        private static bool IsValidSkeletonRevive(Character target, Vector3 revivePosition)
        {
            if (!target) return false;

            var skeletons = UnityEngine.Object.FindObjectsByType<Skelleton>(FindObjectsSortMode.None);
            return skeletons.Where(skeleton => skeleton && GetSkeletonCharacter(skeleton) == target)
                .Select(skeleton => skeleton.hip
                    ? skeleton.hip.position + skeleton.transform.up
                    : skeleton.transform.position + skeleton.transform.up)
                .Any(expected => Vector3.Distance(revivePosition, expected) <= 6f);
        }

        /// <summary>
        /// An effigy matches if the revive lands within 6 units of one unit above its reflected
        /// construct hit point, or within 10 units of its transform.
        /// </summary>
        private static bool IsValidScoutEffigyRevive(Vector3 revivePosition)
        {
            var effigies = UnityEngine.Object.FindObjectsByType<ScoutEffigy>(FindObjectsSortMode.None);
            foreach (var effigy in effigies)
            {
                if (!effigy) continue;

                if (TryGetConstructHit(effigy, out var hit))
                {
                    var expected = hit.point + Vector3.up;
                    if (IsFinite(expected) && Vector3.Distance(revivePosition, expected) <= 6f)
                    {
                        return true;
                    }
                }

                if (Vector3.Distance(revivePosition, effigy.transform.position) <= 10f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Requires a MagicBeanVine view and two float-convertible arguments. The growth timer must
        /// lie in (0, 250]. IsIllegalRpc separately requires the master client.
        /// </summary>
        private static bool IsValidMagicBeanGrow(Hashtable rpcData, PhotonView rpcView)
        {
            if (!ViewHasComponent<MagicBeanVine>(rpcView)) return false;
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 2 ||
                !TryGetFloat(args[0], out var growthTimer) ||
                !TryGetFloat(args[1], out var castForce))
            {
                return false;
            }
            if (!(growthTimer > 0f && growthTimer <= 250f)) return false;
            return castForce.Equals(float.MinValue) || IsFinite(castForce);
        }

        /// <summary>
        /// Requires no arguments and a Campfire view. It passes for the master client, a linked
        /// owner, or a room-owned campfire replayed while loading.
        /// </summary>
        private static bool IsValidCampfireExtinguish(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (HasArguments(rpcData) || !ViewHasComponent<Campfire>(rpcView)) return false;
            return IsMasterClientSender(sender) || IsViewOwner(rpcView, sender) ||
                   IsCampfireLoadReplay(sender, rpcView);
        }

        /// <summary>
        /// Exactly one byte array argument. The sender must be the master client or own the
        /// character flow.
        /// </summary>
        private static bool IsValidStatusSync(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!ViewHasComponent<CharacterAfflictions>(rpcView)) return false;
            var args = GetArguments(rpcData);
            if (args == null || args.Length != 1 || !(args[0] is byte[])) return false;
            return IsMasterClientSender(sender) || IsCharacterOwnerFlow(sender, rpcView, GetViewCharacter(rpcView));
        }

        /// <summary>
        /// The first argument must be a byte array. An optional second argument must be a boxed int
        /// from -1 up to one less than the number of AfflictionType values. An authorized sender
        /// also has its vanilla-sync false-positive flags cleared.
        /// </summary>
        private static bool IsValidAfflictionSync(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!ViewHasComponent<CharacterAfflictions>(rpcView)) return false;
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 1 || !(args[0] is byte[])) return false;
            if (args.Length > 1)
            {
                int afflictionType;
                if (args[1] is int typed) afflictionType = typed;
                else return false;

                var maxType = Enum.GetValues(typeof(Peak.Afflictions.Affliction.AfflictionType)).Length;
                if (afflictionType < -1 || afflictionType >= maxType) return false;
            }

            var authorized = IsMasterClientSender(sender) || IsCharacterOwnerFlow(sender, rpcView, GetViewCharacter(rpcView));
            if (authorized) ClearVanillaSyncFalsePositive(sender);
            return authorized;
        }

        private static bool HasRecentLocalRescueFallRelay()
        {
            // The window is inclusive; it is still live at the exact expiry instant.
            return _localRescueFallRelayUntil >= Time.realtimeSinceStartup;
        }

        private static bool HasRecentLocalFallEmoteRelay()
        {
            return _localFallEmoteRelayUntil >= Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Only a fall on the local character yields a key. An expired entry is removed as it is
        /// read.
        /// </summary>
        private static bool HasRecentLocalSelfFallRpc(PhotonView rpcView, string methodName)
        {
            var key = GetLocalSelfFallRpcKey(rpcView, methodName);
            if (key.Length == 0) return false;
            if (!RecentLocalSelfFallRpcs.TryGetValue(key, out var expiresAt)) return false;
            if (expiresAt >= Time.realtimeSinceStartup) return true;
            RecentLocalSelfFallRpcs.Remove(key);
            return false;
        }

        /// <summary>
        /// Expired keys are collected first and removed afterwards, because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private static void PruneRecentLocalSelfFallRpcs()
        {
            if (RecentLocalSelfFallRpcs.Count == 0) return;
            var now = Time.realtimeSinceStartup;
            List<string> expired = null;
            foreach (var entry in RecentLocalSelfFallRpcs.Where(entry => entry.Value < now))
            {
                expired ??= new List<string>();
                expired.Add(entry.Key);
            }
            if (expired == null) return;
            foreach (var key in expired) RecentLocalSelfFallRpcs.Remove(key);
        }

        /// <summary>
        /// Requires arguments and a Dynamite component. A master or linked owner passes outright.
        /// Otherwise the sender's character must be strictly inside lightFuseRadius of the
        /// reflected dynamite position. Example: radius 3 at distance 2.9 gives 8.41 &lt; 9 and
        /// passes; any exception fails.
        /// </summary>
        private static bool IsValidDynamiteIgnition(Hashtable rpcData, Player sender, PhotonView view)
        {
            if (rpcData == null || !view || sender == null ||
                RpcSenderContext.ResolveAuthoritativeActor(sender) <= 0)
            {
                return false;
            }

            var args = GetArguments(rpcData);
            if (args == null || args.Length <= 0) return false;
            if (rpcData.ContainsKey(ArgumentsKey) && rpcData[ArgumentsKey] != null &&
                !(rpcData[ArgumentsKey] is object[])) return false;

            var dynamite = view.GetComponent<Dynamite>();
            if (!dynamite) return false;
            if (IsMasterClientSender(sender) || IsViewOwner(view, sender)) return true;

            try
            {
                var senderCharacter = PlayerHandler.GetPlayerCharacter(sender);
                if (!senderCharacter || DynamiteIgnitionPositionField?.GetValue(dynamite) is not Vector3 position)
                {
                    return false;
                }

                var senderCenter = senderCharacter.Center;
                var radius = dynamite.lightFuseRadius;
                return IsFinite(position) && IsFinite(senderCenter) && IsFinite(radius) &&
                       radius > 0f && (senderCenter - position).sqrMagnitude < radius * radius;
            }
            catch { return false; }
        }

        /// <summary>
        /// The flare must be held and lit, the sender must have a character, and nadir must not be
        /// required. Both the sender and the holder must be at the peak according to
        /// MountainProgressHandler; any exception fails.
        /// </summary>
        private static bool IsValidFlareTrigger(Hashtable rpcData, Player sender, PhotonView view)
        {
            if (!view) return false;
            var args = GetArguments(rpcData);
            if (args == null || args.Length <= 0) return false;

            var flare = view.GetComponent<Flare>();
            if (!flare) return false;

            try
            {
                var holder = flare.item ? flare.item.holderCharacter : null;
                var senderCharacter = sender == null ? null : PlayerHandler.GetPlayerCharacter(sender);
                if (!holder || !senderCharacter || Ascents.shouldRequireNadir) return false;
                var litData = flare.GetData<BoolItemData>(DataEntryKey.Lit);
                if (litData == null || !litData.Value) return false;

                var progress = Zorro.Core.Singleton<MountainProgressHandler>.Instance;
                return progress && IsFinite(senderCharacter.Center) && progress.IsAtPeak(senderCharacter.Center) &&
                       progress.IsAtPeak(holder.Center);
            }
            catch { return false; }
        }

        /// <summary>
        /// Never applies to the local scout. StopClimbingRpc takes exactly one float, and the rope
        /// and vine variants exactly one bool. The sender must own the view or match the target's
        /// Player.
        /// </summary>
        private static bool IsValidNonLocalClimbStopRpc(string methodName, Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!rpcView || TargetsLocalCharacterOrPlayer(rpcView) || !ViewHasComponent<CharacterClimbing>(rpcView)) return false;
            var args = GetArguments(rpcData);
            if (string.Equals(methodName, "StopClimbingRpc", StringComparison.Ordinal))
            {
                if (args == null || args.Length != 1 || !TryGetFloat(args[0], out _)) return false;
            }
            else if (args == null || args.Length != 1 || !(args[0] is bool)) return false;

            var target = GetViewCharacter(rpcView);
            var player = target ? SafeGetPlayer(target) : GetViewPlayer(rpcView);
            if (IsLocalCharacterOrPlayer(target, player)) return false;
            return IsViewOwner(rpcView, sender) || (player && SenderMatchesPlayer(sender, player));
        }

        /// <summary>
        /// In the high-rate path only the master client passes. IsIllegalRpc, by contrast, also
        /// accepts the view owner.
        /// </summary>
        private static bool IsValidApplyStatusesFromFloatArray(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!ViewHasComponent<CharacterAfflictions>(rpcView)) return false;
            var args = GetArguments(rpcData);
            return args != null && args.Length == 1 && args[0] is float[] && IsMasterClientSender(sender);
        }

        /// <summary>
        /// Only the shape is checked: a Character view and an int first argument; the sender is not
        /// examined.
        /// </summary>
        private static bool IsValidRemoveThornRpc(Hashtable rpcData, PhotonView rpcView)
        {
            if (!ViewHasComponent<Character>(rpcView)) return false;
            var args = GetArguments(rpcData);
            return args != null && args.Length >= 1 && args[0] is int;
        }

        private static bool IsValidPhysicsForceRpc(Player sender, PhotonView rpcView)
        {
            return IsViewOwner(rpcView, sender) || IsMasterClientSender(sender);
        }

        /// <summary>
        /// Any sender passes for views that are not the local scout's; for the local scout only a
        /// linked owner or the master passes.
        /// </summary>
        private static bool IsValidPhysicsBodyPartForceRpc(Player sender, PhotonView rpcView)
        {
            return !IsLocalCharacterView(rpcView) && !TargetsLocalCharacterOrPlayer(rpcView) ||
                   IsViewOwner(rpcView, sender) || IsMasterClientSender(sender);
        }

        /// <summary>
        /// Exactly one float-convertible argument, and only the linked owner passes.
        /// </summary>
        private static bool IsValidJetpackRpc(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!ViewHasComponent<Character>(rpcView)) return false;
            var args = GetArguments(rpcData);
            if (args == null || args.Length != 1 || !TryGetFloat(args[0], out _)) return false;
            return IsViewOwner(rpcView, sender);
        }

        /// <summary>
        /// Never accepted for Character views or local targets. Otherwise the master or a linked
        /// owner passes.
        /// </summary>
        private static bool IsValidSetKinematicRpc(Player sender, PhotonView rpcView)
        {
            if (ViewHasComponent<Character>(rpcView) || TargetsLocalCharacterOrPlayer(rpcView)) return false;
            return IsMasterClientSender(sender) || IsViewOwner(rpcView, sender);
        }

        /// <summary>
        /// Passes for the master client, a linked owner, or a sender matching the target Player.
        /// Any resolved sender also passes during room join grace, during inventory join grace, or
        /// when the target actor joined within 30 seconds. Success clears vanilla-sync
        /// false-positive flags.
        /// </summary>
        private static bool IsValidInventorySync(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var targetPlayer = GetViewPlayer(rpcView);
            var target = GetViewCharacter(rpcView);
            if (!targetPlayer && target) targetPlayer = SafeGetPlayer(target);

            var ownerFlow = IsMasterClientSender(sender) ||
                            IsViewOwner(rpcView, sender) ||
                            targetPlayer && SenderMatchesPlayer(sender, targetPlayer);
            var senderActor = RpcSenderContext.ResolveAuthoritativeActor(sender);
            // Example: for the first 60 seconds after joining, scaled by host lobby size, every
            // resolved sender passes here.
            if (!ownerFlow && IsRoomJoinSpamGraceActive() && senderActor > 0) ownerFlow = true;
            if (!ownerFlow && IsInventoryJoinGraceActive() && senderActor > 0) ownerFlow = true;
            if (!ownerFlow && senderActor > 0)
            {
                var targetActorNumber = GetViewActorNumber(rpcView, target);
                if (targetActorNumber > 0 && IsRecentlyJoinedActor(targetActorNumber)) ownerFlow = true;
            }
            if (!ownerFlow)
            {
                var args = GetArguments(rpcData);
                if (args == null || args.Length < 1 || !(args[0] is byte[])) return false;
            }

            if (ownerFlow) ClearVanillaSyncFalsePositive(sender);
            return ownerFlow;
        }

        /// <summary>
        /// Exactly one byte array, and the target Player must be found and must not be local. The
        /// sender must be the master client, match the target Player, or own the view.
        /// </summary>
        private static bool IsValidSetInventory(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length != 1 || !(args[0] is byte[])) return false;

            var targetPlayer = GetViewPlayer(rpcView);
            var target = GetViewCharacter(rpcView);
            if (!targetPlayer && target) targetPlayer = SafeGetPlayer(target);
            if (!targetPlayer) return false;
            if (IsLocalCharacterOrPlayer(target, targetPlayer)) return false;

            return IsMasterClientSender(sender) || SenderMatchesPlayer(sender, targetPlayer) || IsViewOwner(rpcView, sender);
        }

        /// <summary>
        /// The slot byte must exist on the target Player. For the local scout it passes only inside
        /// the local inventory relay window. For other scouts any sender with a resolved actor is
        /// accepted, and the earlier checks only return sooner.
        /// </summary>
        private static bool IsValidRemoveItemFromSlot(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 1 || !TryGetByte(args[0], out var slot)) return false;
            var targetPlayer = GetViewPlayer(rpcView);
            if (!targetPlayer || !SlotExists(targetPlayer, slot)) return false;
            if (IsRecentLocalInventoryRelay(targetPlayer, null, slot)) return true;
            if (IsLocalCharacterOrPlayer(null, targetPlayer)) return false;
            if (IsMasterClientSender(sender) || SenderMatchesPlayer(sender, targetPlayer)) return true;
            if (IsRedundantRecentInventoryDropRelay(targetPlayer, slot)) return true;
            return RpcSenderContext.ResolveAuthoritativeActor(sender) > 0;
        }

        /// <summary>
        /// Arguments are a slot byte and a finite drop position within 20000 units. A linked owner
        /// passes immediately. Others need the slot, unless this is a revive relay; or a local
        /// relay landing within 35 units of the local scout; or authorization with a drop within 25
        /// units of the target, unless revive. Each success records the drop.
        /// </summary>
        private static bool IsValidDropItemFromSlot(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 2 || !TryGetByte(args[0], out var slot) ||
                !(args[1] is Vector3 dropPosition) || !IsFinite(dropPosition) ||
                dropPosition.sqrMagnitude > MaxReasonableWorldPositionSqr || !ViewHasComponent<CharacterItems>(rpcView))
            {
                return false;
            }

            var target = GetViewCharacter(rpcView);
            var targetPlayer = target ? SafeGetPlayer(target) : GetViewPlayer(rpcView);
            var authorized = IsMasterClientSender(sender) || IsViewOwner(rpcView, sender) ||
                             targetPlayer != null && SenderMatchesPlayer(sender, targetPlayer);
            // A revive relay relaxes the slot-existence and 25-unit distance checks for an
            // authorized sender.
            var outerReviveRelay = authorized && IsReviveInventoryDropRelay(target, targetPlayer, rpcView);
            if (IsViewOwner(rpcView, sender))
            {
                NoteValidInventoryDrop(targetPlayer, slot);
                return true;
            }
            if (targetPlayer && !SlotExists(targetPlayer, slot) && !outerReviveRelay) return false;
            if (IsRecentLocalInventoryRelay(targetPlayer, target, slot) && IsDropPositionNearLocal(dropPosition))
            {
                NoteValidInventoryDrop(targetPlayer, slot);
                return true;
            }
            if (!authorized) return false;
            if (target && !outerReviveRelay &&
                Vector3.Distance(dropPosition, target.Center) > 25f) return false;

            NoteValidInventoryDrop(targetPlayer, slot);
            return true;
        }

        /// <summary>
        /// Arguments are a float, a slot byte and a finite position within 20000 units. For the
        /// local scout it passes only as a recent local relay near the local character. For others
        /// the slot must exist and the sender must be master, linked owner or the matching Player.
        /// </summary>
        private static bool IsValidDropItem(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 3 || !(args[0] is float) ||
                !TryGetByte(args[1], out var slot) || !(args[2] is Vector3 dropPosition) || !IsFinite(dropPosition) ||
                dropPosition.sqrMagnitude > MaxReasonableWorldPositionSqr || !ViewHasComponent<CharacterItems>(rpcView))
            {
                return false;
            }

            var target = GetViewCharacter(rpcView);
            var targetPlayer = target ? SafeGetPlayer(target) : GetViewPlayer(rpcView);
            if (IsLocalCharacterOrPlayer(target, targetPlayer))
            {
                return IsRecentLocalInventoryRelay(targetPlayer, target, slot) &&
                       IsDropPositionNearLocal(dropPosition);
            }
            if (targetPlayer && !SlotExists(targetPlayer, slot)) return false;
            return IsMasterClientSender(sender) || IsViewOwner(rpcView, sender) ||
                   targetPlayer && SenderMatchesPlayer(sender, targetPlayer);
        }

        /// <summary>
        /// Two boxed ints on a CharacterItems view. The local scout is refused through
        /// IsValidCharacterItemOwnerRpc.
        /// </summary>
        private static bool IsValidEquipSlot(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 2 || !(args[0] is int) || !(args[1] is int) ||
                !ViewHasComponent<CharacterItems>(rpcView))
            {
                return false;
            }

            return IsValidCharacterItemOwnerRpc(sender, rpcView, allowMaster: true);
        }

        /// <summary>
        /// Exactly one argument that resolves to an existing PhotonView, on a CharacterItems view.
        /// </summary>
        private static bool IsValidInitHoldingItem(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length != 1 ||
                !GetArgumentPhotonView(rpcData, 0) ||
                !ViewHasComponent<CharacterItems>(rpcView)) return false;
            return IsValidCharacterItemOwnerRpc(sender, rpcView, allowMaster: true);
        }

        /// <summary>
        /// Exactly one non-blank string item name.
        /// </summary>
        private static bool IsValidSpawnItemInHandRequest(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length != 1 || !(args[0] is string itemName) ||
                string.IsNullOrWhiteSpace(itemName)) return false;
            return ViewHasComponent<CharacterItems>(rpcView) &&
                   IsValidCharacterItemOwnerRpc(sender, rpcView, allowMaster: true);
        }

        /// <summary>
        /// Exactly one byte slot that exists on the target Player. Success also clears vanilla-sync
        /// false-positive flags.
        /// </summary>
        private static bool IsValidOnPickupAccepted(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length != 1 || !TryGetByte(args[0], out var slot)) return false;
            var target = GetViewCharacter(rpcView);
            var targetPlayer = target ? SafeGetPlayer(target) : GetViewPlayer(rpcView);
            if (!targetPlayer || !SlotExists(targetPlayer, slot)) return false;
            var valid = IsMasterClientSender(sender) || IsViewOwner(rpcView, sender) ||
                        SenderMatchesPlayer(sender, targetPlayer);
            if (valid) ClearVanillaSyncFalsePositive(sender);
            return valid;
        }

        /// <summary>
        /// Arguments are a target view, a slot byte and another byte, on a Backpack view. The slot
        /// must exist on the target Player, which must not be local. The sender may own either
        /// view, match that Player, or be master.
        /// </summary>
        private static bool IsValidBackpackAddItem(Hashtable rpcData, Player sender, PhotonView rpcView, PhotonView targetView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 3 || !targetView ||
                !TryGetByte(args[1], out var slot) || !TryGetByte(args[2], out _) ||
                !ViewHasComponent<Backpack>(rpcView))
            {
                return false;
            }

            var targetPlayer = GetViewPlayer(targetView);
            var target = GetViewCharacter(targetView);
            if (!targetPlayer && target) targetPlayer = SafeGetPlayer(target);
            if (!targetPlayer || !SlotExists(targetPlayer, slot)) return false;
            if (IsLocalCharacterOrPlayer(target, targetPlayer)) return false;

            return IsMasterClientSender(sender) || IsViewOwner(rpcView, sender) ||
                   IsViewOwner(targetView, sender) || SenderMatchesPlayer(sender, targetPlayer);
        }

        /// <summary>
        /// Requires no arguments. The local scout passes only inside the local inventory relay
        /// window; other scouts need the master, a linked owner or the matching Player.
        /// </summary>
        private static bool IsValidDestroyHeldItem(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (HasArguments(rpcData) || !ViewHasComponent<CharacterItems>(rpcView)) return false;
            var target = GetViewCharacter(rpcView);
            var targetPlayer = target ? SafeGetPlayer(target) : GetViewPlayer(rpcView);
            if (HasRecentLocalInventoryRelay() && IsLocalCharacterOrPlayer(target, targetPlayer)) return true;
            return IsMasterClientSender(sender) || IsViewOwner(rpcView, sender) ||
                   targetPlayer && SenderMatchesPlayer(sender, targetPlayer);
        }

        /// <summary>
        /// The target must be a Character found through the first view-like argument, and must not
        /// be local. Only its owner or matching Player may send.
        /// </summary>
        private static bool IsValidRequestPickup(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!ViewHasComponent<Item>(rpcView)) return false;

            // Item.RequestPickup(Character) RPCs the searching character's
            // PhotonView only. Never allow an arbitrary character target.
            var targetView = GetFirstArgumentPhotonView(rpcData);
            if (!targetView || !ViewHasComponent<Character>(targetView)) return false;

            var target = GetViewCharacter(targetView);
            var player = target ? SafeGetPlayer(target) : GetViewPlayer(targetView);
            if (IsLocalCharacterOrPlayer(target, player)) return false;
            return IsViewOwner(targetView, sender) || player && SenderMatchesPlayer(sender, player);
        }

        /// <summary>
        /// Always refuses the local scout. The master counts only when allowMaster is set.
        /// </summary>
        private static bool IsValidCharacterItemOwnerRpc(Player sender, PhotonView rpcView, bool allowMaster)
        {
            var target = GetViewCharacter(rpcView);
            var targetPlayer = target ? SafeGetPlayer(target) : GetViewPlayer(rpcView);
            if (IsLocalCharacterOrPlayer(target, targetPlayer)) return false;
            return (allowMaster && IsMasterClientSender(sender)) ||
                   IsViewOwner(rpcView, sender) ||
                   targetPlayer && SenderMatchesPlayer(sender, targetPlayer);
        }

        /// <summary>
        /// True only while the local relay window is open, for the local scout, and either the
        /// Player is unknown or the slot exists.
        /// </summary>
        private static bool IsRecentLocalInventoryRelay(global::Player targetPlayer, Character targetCharacter, byte slot)
        {
            if (!HasRecentLocalInventoryRelay()) return false;
            if (!IsLocalCharacterOrPlayer(targetCharacter, targetPlayer)) return false;

            return !targetPlayer || SlotExists(targetPlayer, slot);
        }

        private static bool HasRecentLocalInventoryRelay()
        {
            return _localInventoryRelayUntil >= Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Opens a five-second window keyed by the revived character's view, so that follow-up
        /// inventory drops pass IsReviveInventoryDropRelay.
        /// </summary>
        private static void NoteTrustedReviveInventoryRelay(PhotonView rpcView)
        {
            var key = GetReviveInventoryRelayKey(GetViewCharacter(rpcView), GetViewPlayer(rpcView), rpcView);
            if (key.Length == 0) return;
            PruneRecentTrustedReviveInventoryRelays();
            RecentTrustedReviveInventoryRelays[key] = Time.realtimeSinceStartup + TrustedReviveInventoryRelayWindowSeconds;
        }

        private static bool HasRecentTrustedReviveInventoryRelay(Character character, global::Player player, PhotonView view)
        {
            var key = GetReviveInventoryRelayKey(character, player, view);
            if (key.Length == 0) return false;
            if (!RecentTrustedReviveInventoryRelays.TryGetValue(key, out var expiresAt)) return false;
            if (expiresAt >= Time.realtimeSinceStartup) return true;
            RecentTrustedReviveInventoryRelays.Remove(key);
            return false;
        }

        private static void PruneRecentTrustedReviveInventoryRelays()
        {
            if (RecentTrustedReviveInventoryRelays.Count == 0) return;
            var now = Time.realtimeSinceStartup;
            List<string> expired = null;
            foreach (var entry in RecentTrustedReviveInventoryRelays.Where(entry => entry.Value < now))
            {
                expired ??= new List<string>();
                expired.Add(entry.Key);
            }
            if (expired == null) return;
            foreach (var key in expired) RecentTrustedReviveInventoryRelays.Remove(key);
        }

        /// <summary>
        /// Records that this Player's slot was dropped legitimately, for five seconds;
        /// IsRedundantRecentInventoryDropRelay reads it.
        /// </summary>
        private static void NoteValidInventoryDrop(global::Player player, byte slot)
        {
            var key = GetInventorySlotKey(player, slot);
            if (key.Length == 0) return;
            PruneRecentValidInventoryDrops();
            RecentValidInventoryDrops[key] = Time.realtimeSinceStartup + InventoryDropRelayWindowSeconds;
        }

        private static bool HasRecentValidInventoryDrop(global::Player player, byte slot)
        {
            var key = GetInventorySlotKey(player, slot);
            if (key.Length == 0) return false;
            if (!RecentValidInventoryDrops.TryGetValue(key, out var expiresAt)) return false;
            if (expiresAt >= Time.realtimeSinceStartup) return true;
            RecentValidInventoryDrops.Remove(key);
            return false;
        }

        private static void PruneRecentValidInventoryDrops()
        {
            if (RecentValidInventoryDrops.Count == 0) return;
            var now = Time.realtimeSinceStartup;
            List<string> expired = null;
            foreach (var entry in RecentValidInventoryDrops.Where(entry => entry.Value < now))
            {
                expired ??= new List<string>();
                expired.Add(entry.Key);
            }
            if (expired == null) return;
            foreach (var key in expired) RecentValidInventoryDrops.Remove(key);
        }

        /// <summary>
        /// Example: view 1001 and slot 2 give "1001:2". Without any view the Player's instance ID
        /// is used; without a Player the key is empty and nothing is stored.
        /// </summary>
        private static string GetInventorySlotKey(global::Player player, byte slot)
        {
            if (!player) return string.Empty;
            var view = player.photonView ?? player.GetComponent<PhotonView>() ??
                       player.GetComponentInParent<PhotonView>() ?? player.GetComponentInChildren<PhotonView>();
            return (view ? view.ViewID : player.GetInstanceID()).ToString() + ":" + slot.ToString();
        }

        /// <summary>
        /// Rejects the local scout or a missing view before reusing IsValidEquipSlot.
        /// </summary>
        private static bool IsValidNonLocalEquipSlotRpc(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            if (!rpcView || TargetsLocalCharacterOrPlayer(rpcView)) return false;
            return IsValidEquipSlot(rpcData, sender, rpcView);
        }

        /// <summary>
        /// Blocks RPCA_StartCarry whose first view-like argument is the local scout while it is
        /// alive. Carrying a dead or fully passed out local scout is allowed and recorded as such.
        /// The block decision comes from Handle.
        /// </summary>
        private static bool ShouldBlockUnwantedCarry(
            string methodName,
            Player sender,
            Hashtable rpcData,
            RpcAttribution attribution)
        {
            if (!string.Equals(methodName, "RPCA_StartCarry", StringComparison.Ordinal)) return false;
            var targetView = GetFirstArgumentPhotonView(rpcData);
            if (!IsLocalCharacterView(targetView)) return false;
            attribution ??= RpcSenderContext.ResolvePlayer(
                sender,
                GetRpcView(rpcData),
                methodName,
                0,
                targetView);
            if (IsDeadOrDown(Character.localCharacter))
            {
                RpcSenderContext.SetValidation(attribution, RpcValidationOutcome.Allowed, "carry-allowed reason=local-down");
                return false;
            }
            RpcSenderContext.SetTarget(attribution, targetView);
            var detail = "blocked reason=carry-while-alive actual=" + RpcSenderContext.DescribeAuthorization(attribution, targetView);
            RpcSenderContext.SetValidation(attribution, RpcValidationOutcome.Denied, detail);
            return ProtectionRuntime.Handle(
                "unwanted_carry",
                "Unwanted Carry",
                sender,
                targetView,
                methodName,
                "carryTarget=localScout state=alive",
                false,
                false,
                attribution,
                detail);
        }

        /// <summary>
        /// A null source counts as local. Each call extends the window to 2.5 seconds from now but
        /// never shortens it.
        /// </summary>
        public static void NoteLocalInventoryMutation(Component source)
        {
            if (source && !IsLocalInventorySource(source)) return;
            var until = Time.realtimeSinceStartup + LocalInventoryRelayWindowSeconds;
            if (until > _localInventoryRelayUntil) _localInventoryRelayUntil = until;
        }

        /// <summary>
        /// Opens a 3.5-second window in which falls on the local scout are accepted, when the hook
        /// is held, slotted or used locally.
        /// </summary>
        public static void NoteLocalRescueHookUse(RescueHook hook)
        {
            if (!IsLocalRescueHook(hook)) return;
            var until = Time.realtimeSinceStartup + LocalRescueFallRelayWindowSeconds;
            if (until > _localRescueFallRelayUntil) _localRescueFallRelayUntil = until;
        }

        /// <summary>
        /// Any emote whose name contains PlayDead, BackFlip or Fall, ignoring case, opens a
        /// 2.5-second fall window.
        /// </summary>
        public static void NoteLocalFallEmoteRelay(string emote)
        {
            if (!IsFallLikeEmote(emote)) return;
            var until = Time.realtimeSinceStartup + LocalFallEmoteRelayWindowSeconds;
            if (until > _localFallEmoteRelayUntil) _localFallEmoteRelayUntil = until;
        }

        /// <summary>
        /// Remembers, for three seconds, a fall the local scout performed on itself, keyed by
        /// method and view ID.
        /// </summary>
        public static void NoteLocalFallRpc(Character character, string methodName)
        {
            if (!IsFallRpc(methodName) || !character || !IsLocalCharacterOrPlayer(character, SafeGetPlayer(character))) return;
            var key = GetLocalSelfFallRpcKey(character, methodName);
            if (key.Length == 0) return;
            PruneRecentLocalSelfFallRpcs();
            RecentLocalSelfFallRpcs[key] = Time.realtimeSinceStartup + LocalSelfFallRpcWindowSeconds;
        }

        /// <summary>
        /// Marks the actor as recently joined for 30 seconds and extends spam and inventory grace.
        /// ExtendSpamGrace empties every rate window, so each join resets all senders' counters.
        /// </summary>
        public static void NotePlayerJoined(Player player)
        {
            var actorNumber = player?.ActorNumber ?? -1;
            if (actorNumber <= 0) return;
            PruneRecentJoinedActors();
            RecentJoinedActors[actorNumber] = Time.realtimeSinceStartup + RecentJoinReviveWindowSeconds;
            ExtendSpamGrace(GetEffectiveJoinGraceSeconds(PlayerJoinSpamGraceSeconds));
            ExtendInventoryJoinGrace(GetEffectiveJoinGraceSeconds(PlayerInventoryJoinGraceExtension));
        }

        /// <summary>
        /// Removes every piece of per-actor state. Sibling protections and RpcSenderContext are
        /// notified as well.
        /// </summary>
        public static void NotePlayerLeft(Player player)
        {
            if (player != null) ItemInteractionProtection.PlayerLeft(player.ActorNumber);
            var actorNumber = player?.ActorNumber ?? -1;
            if (actorNumber <= 0) return;
            RecentJoinedActors.Remove(actorNumber);
            PacketBudgets.Remove(actorNumber);
            ExplosiveSpawnCleanupUntil.Remove(actorNumber);
            SenderTimeoutsUntil.Remove(actorNumber);
            SenderStrikeWindows.Remove("strike:" + actorNumber.ToString(CultureInfo.InvariantCulture));
            RemoveSenderRateWindows(actorNumber);
            RpcSenderContext.OnPlayerLeft(actorNumber);
        }

        /// <summary>
        /// Resets sibling protections and room state. ClearRoomGenerationState zeroes the fall
        /// grace, so the 15-second value must be set after it. Recording the room key stops
        /// RefreshRoomJoinSpamGrace from repeating the reset for the same room.
        /// </summary>
        public static void NoteRoomJoined()
        {
            ItemInteractionProtection.Reset();
            PickupRequestProtection.Reset();
            Protections.HostTakeoverProtectionPatch.Reset();
            InventoryAuthorityProtection.Reset();
            ClearRoomGenerationState();
            _trackedInRoom = true;
            _localFallJoinGraceUntil = Time.realtimeSinceStartup + 15f;
            _trackedRoomKey = GetCurrentRoomKeySafe();
            ExtendSpamGrace(GetEffectiveJoinGraceSeconds(RoomJoinSpamGraceSeconds));
            ExtendInventoryJoinGrace(GetEffectiveJoinGraceSeconds(InventoryJoinGraceSeconds));
            RpcSenderContext.OnRoomJoined();
            ProtectionRuntime.OnRoomChanged();
        }

        /// <summary>
        /// Zeroes both grace periods and forgets the tracked room, so the next join is seen as a
        /// change.
        /// </summary>
        public static void NoteRoomLeft()
        {
            ItemInteractionProtection.Reset();
            PickupRequestProtection.Reset();
            Protections.HostTakeoverProtectionPatch.Reset();
            InventoryAuthorityProtection.Reset();
            _trackedInRoom = false;
            _trackedRoomKey = string.Empty;
            _roomJoinSpamGraceUntil = 0f;
            _inventoryJoinGraceUntil = 0f;
            ClearRoomGenerationState();
            RpcSenderContext.OnRoomChanged();
            ProtectionRuntime.OnRoomChanged();
        }

        /// <summary>
        /// For a fall on a Character view this returns true unless the sender has no ownership, no
        /// master rights and no local cause, and the raw RPC data also fails IsLegitimateFallRpc.
        /// Non-fall methods always return false.
        /// </summary>
        public static bool ShouldSuppressFallRpcNotification(string methodName, Player sender, PhotonView view)
        {
            if (!IsFallRpc(methodName)) return false;
            if (view && ViewHasComponent<Character>(view) && (sender == null || !sender.IsLocal) &&
                !IsViewOwner(view, sender) && !IsTrustedMasterClientSender(sender) &&
                !(IsLocalCharacterView(view) && HasLegitimateLocalFallCause()))
            {
                var data = RpcSenderContext.Current?.RawRpcData;
                if (data == null || !IsLegitimateFallRpc(data, sender, view)) return false;
            }

            return view && ViewHasComponent<Character>(view);
        }

        /// <summary>
        /// Capture happens for protected names, a few extra vanilla RPCs, and whatever the sync and
        /// item protections watch.
        /// </summary>
        public static bool ShouldCaptureAttribution(Hashtable rpcData)
        {
            var methodName = GetRpcMethodName(rpcData);
            return !string.IsNullOrEmpty(methodName) &&
                   (ProtectedRpcNames.Contains(methodName) || string.Equals(methodName, "RocketRPC", StringComparison.Ordinal) ||
                    string.Equals(methodName, "JetpackRPC", StringComparison.Ordinal) ||
                    SyncDataProtection.Watches(methodName) || ItemInteractionProtection.Watches(methodName) ||
                    string.Equals(methodName, "RPCSpawn", StringComparison.Ordinal));
        }

        /// <summary>
        /// True for positive actors while inventory grace is active or the actor joined recently.
        /// </summary>
        public static bool ShouldDeferMissingCharacterAttribution(int actorNumber)
        {
            return actorNumber > 0 && (IsInventoryJoinGraceActive() || IsRecentlyJoinedActor(actorNumber));
        }

        /// <summary>
        /// Main RPC gate; true drops the RPC. Order matters. Sibling protections run first, then
        /// rate limiting and the carry check. Unprotected names and missing views are only
        /// observed. As host, kill-type RPCs on another scout need its current owner. Finally
        /// IsIllegalRpc decides and a denial goes to HandleDetectedProtectionEvent.
        /// </summary>
        public static bool ShouldBlock(Hashtable rpcData, Player sender)
        {
            var methodName = GetRpcMethodName(rpcData);
            if (string.IsNullOrEmpty(methodName)) return false;
            if (!IsRemoteSender(sender)) return false;

            var attribution = RpcSenderContext.Current;
            var view = GetRpcView(rpcData);
            RpcSenderContext.SetTarget(attribution, view);
            var args = GetArguments(rpcData);
            if (SyncDataProtection.ShouldBlock(methodName, args, sender, view) ||
                ItemInteractionProtection.ShouldBlock(methodName, args, sender, view, rpcData) ||
                InventoryAuthorityProtection.ShouldBlock(methodName, args, sender, view) ||
                PickupRequestProtection.ShouldBlock(methodName, args, sender, view))
            {
                return true;
            }
            if (ShouldBlockRpcSpam(methodName, sender, view, rpcData)) return true;
            if (ShouldBlockUnwantedCarry(methodName, sender, rpcData, attribution)) return true;

            if (!ProtectedRpcNames.Contains(methodName))
            {
                RpcSenderContext.SetValidation(attribution, RpcValidationOutcome.ObservedOnly, "not-protected");
                return false;
            }
            if (!view)
            {
                RpcSenderContext.SetValidation(attribution, RpcValidationOutcome.ObservedOnly, "target-view-missing");
                return false;
            }

            // Uses IsCurrentViewOwner, which ignores creator and linked views. As host, only the
            // live owner or controller of a scout may kill, zombify or pass it out.
            if (HostAuthority.IsLocalMaster() && IsRemotePlayerAttackMethod(methodName) &&
                ViewHasComponent<Character>(view) && !TargetsLocalCharacterOrPlayer(view) &&
                !IsCurrentViewOwner(view, RpcSenderContext.ResolveAuthoritativeActor(sender)))
            {
                var hostEvent = GetEventName(methodName, view);
                RpcSenderContext.SetValidation(attribution, RpcValidationOutcome.Denied,
                    "blocked required=current-owner actual=" + RpcSenderContext.DescribeAuthorization(attribution, view));
                if (sender != null && RpcSenderContext.CanPunish(attribution))
                {
                    PlayerFlagDetector.MarkDetectedModder(sender, BuildModderDetectionReason(hostEvent, methodName));
                }
                return ProtectionRuntime.Handle("remote_player_attack", hostEvent, sender, view, methodName, null, true, true);
            }

            if (!IsIllegalRpc(methodName, rpcData, sender, view, out var eventName, out var targetView))
            {
                RpcSenderContext.SetTarget(attribution, targetView ? targetView : view);
                RpcSenderContext.SetValidation(attribution, RpcValidationOutcome.Allowed,
                    "allowed actual=" + RpcSenderContext.DescribeAuthorization(attribution, targetView ? targetView : view));
                // Allowed RPCs still raise UI notifications, plus a pass-out notice for
                // RPCA_PassOut.
                TelvaRen.UI.RpcEventNotifications.NotifyExecuted(methodName, sender, view);
                if (methodName == "RPCA_PassOut") TelvaRen.UI.CharacterEventNotifications.NotifyPassedOut(view.GetComponent<Character>(), attribution);
                return false;
            }
            RpcSenderContext.SetTarget(attribution, targetView ? targetView : view);
            RpcSenderContext.SetValidation(attribution, RpcValidationOutcome.Denied,
                "blocked actual=" + RpcSenderContext.DescribeAuthorization(attribution, targetView ? targetView : view));
            var contextDetail = BuildContextDetail(methodName, view, targetView);
            return HandleDetectedProtectionEvent(eventName ?? methodName, sender,
                targetView ? targetView : view, methodName, contextDetail);
        }

        /// <summary>
        /// Only inventory methods get context. Example output: "roomState=post-join-grace
        /// targetActor=5 targetRecentJoin=true".
        /// </summary>
        private static string BuildContextDetail(string methodName, PhotonView rpcView, PhotonView targetView)
        {
            if (!IsInventoryAbuseMethod(methodName)) return null;
            var loading = IsRoomOrSceneLoading();
            var postJoin = IsInventoryJoinGraceActive();
            var spam = IsRoomJoinSpamGraceActive();
            var roomState = loading ? "joining" : postJoin ? "post-join-grace" : spam ? "spam-grace" : "in-game";
            var view = targetView ? targetView : rpcView;
            var target = GetViewCharacter(view);
            var targetActorNumber = GetViewActorNumber(view, target);
            var recentJoinActor = targetActorNumber > 0 && IsRecentlyJoinedActor(targetActorNumber);
            return "roomState=" + roomState +
                   (targetActorNumber > 0 ? " targetActor=" + targetActorNumber.ToString(CultureInfo.InvariantCulture) : string.Empty) +
                   (recentJoinActor ? " targetRecentJoin=true" : string.Empty);
        }

        private static bool IsDedicatedPunEvent(byte eventCode)
        {
            return eventCode is SendSerializeEventCode or InstantiationEventCode
                or DestroyEventCode or SendSerializeReliableEventCode or DestroyPlayerEventCode
                or OwnershipRequestEventCode or OwnershipTransferEventCode
                or OwnershipUpdateEventCode or PropertiesChangedEventCode;
        }

        /// <summary>
        /// An RPC event whose method name or shortcut resolves but whose view ID is missing or zero
        /// is malformed. Non-hashtable payloads and unresolved names pass.
        /// </summary>
        private static bool ShouldBlockMalformedPunRpcEvent(EventData photonEvent)
        {
            if (photonEvent.CustomData is not Hashtable rpcData) return false;
            if (string.IsNullOrWhiteSpace(GetRpcMethodName(rpcData))) return false;
            return GetInt(rpcData, ViewIdKey) == 0 &&
                   HandleMalformedPunRpcEvent(photonEvent, "missing target PhotonView");
        }

        /// <summary>
        /// With host-only kiosk enforcement, BeginIslandLoadRPC is dropped without calling Handle.
        /// Otherwise the sender is flagged for high-confidence methods, Handle decides, and a block
        /// may trigger local resync and ascent reassertion.
        /// </summary>
        private static bool HandleDetectedProtectionEvent(string eventName, Player sender, PhotonView targetView, string methodName, string extraDetail = null)
        {
            if (string.Equals(methodName, "BeginIslandLoadRPC", StringComparison.Ordinal) &&
                Host.HostOnlyKioskSettings.ShouldEnforceAsHost)
            {
                return true;
            }

            var entryId = GetProtectionEntryId(methodName, eventName);
            var highConfidence = IsHighConfidenceModderDetection(methodName);
            var attribution = RpcSenderContext.Current;
            if (highConfidence && sender != null && RpcSenderContext.CanPunish(attribution))
            {
                PlayerFlagDetector.MarkDetectedModder(sender, BuildModderDetectionReason(eventName, methodName));
            }
            var blocked = ProtectionRuntime.Handle(entryId, eventName, sender, targetView, methodName, extraDetail,
                highConfidence || IsHostControlMethod(methodName),
                IsAutomaticHostResponse(entryId, methodName));
            if (blocked) ScheduleLocalStateResyncIfNeeded(eventName, targetView, methodName);
            if (blocked && string.Equals(methodName, "RPC_SyncAscent", StringComparison.Ordinal))
            {
                Host.HostAscentRuntime.ReassertAscentAfterBlockedChange();
            }
            return blocked;
        }

        /// <summary>
        /// The listed methods are treated as lower confidence and do not flag the sender as a
        /// modder; every other denied method does.
        /// </summary>
        private static bool IsHighConfidenceModderDetection(string methodName)
        {
            switch (methodName)
            {
                case "RPCA_Fall":
                case "RPCA_SetTarget":
                case "RPCA_SyncFog":
                case "BeginIslandLoadRPC":
                case "RPC_ApplyStatusesFromFloatArray":
                case "SyncStatusesRPC":
                case "SyncAfflictionsRPC":
                case "SyncInventoryRPC":
                case "OnPickupAccepted":
                case "RPCA_AddForceToBodyPart":
                case "RPC_DisableThorn":
                case "RemoveThornRPC":
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Example: "Kill Scout" with "RPCA_Die" gives "Suspicious remote event: Kill Scout
        /// (RPCA_Die)", and an empty event name shows only the method.
        /// </summary>
        private static string BuildModderDetectionReason(string eventName, string methodName)
        {
            var displayName = string.IsNullOrWhiteSpace(eventName) ? methodName : eventName;
            return string.IsNullOrWhiteSpace(methodName) || string.Equals(displayName, methodName, StringComparison.Ordinal)
                ? "Suspicious remote event: " + displayName
                : "Suspicious remote event: " + displayName + " (" + methodName + ")";
        }

        private static void ScheduleLocalStateResyncIfNeeded(string eventName, PhotonView targetView, string methodName)
        {
            // Force and fall RPCs aimed at the local scout also release any local claw pull.
            if (ShouldCleanupClawAfterBlockedRpc(methodName, targetView))
            {
                ClawPullCleanup.CleanupLocalClaw(
                    "blocked " + (string.IsNullOrWhiteSpace(eventName)
                        ? methodName
                        : eventName));
            }

            if (!IsHighImpactLocalStateRpc(methodName)) return;

            var displayName = string.IsNullOrWhiteSpace(eventName) ? methodName : eventName;
            ScheduleLocalStateAfterBlockedRpc("blocked " + displayName, targetView, methodName);
        }

        private static bool ShouldCleanupClawAfterBlockedRpc(string methodName, PhotonView targetView)
        {
            return methodName switch
            {
                "RPCA_AddForceToBodyPart" =>
                    TargetsLocalCharacterOrPlayer(targetView),
                "RPCA_AddForceAtPosition" =>
                    TargetsLocalCharacterOrPlayer(targetView),
                "RPCA_Fall" =>
                    TargetsLocalCharacterOrPlayer(targetView),
                _ => false
            };
        }

        /// <summary>
        /// Does nothing unless the local scout is targeted. Kill-type methods schedule a respawn;
        /// others schedule a state resync.
        /// </summary>
        private static void ScheduleLocalStateAfterBlockedRpc(
            string reason,
            PhotonView targetView,
            string methodName)
        {
            if (!TargetsLocalCharacterOrPlayer(targetView)) return;

            if (IsForcedLocalDeathRpc(methodName))
            {
                LocalNetworkStateResync.ScheduleRespawn(reason);
            }
            else
            {
                LocalNetworkStateResync.Schedule(reason);
            }
        }

        private static bool IsForcedLocalDeathRpc(string methodName)
        {
            switch (methodName)
            {
                case "RPCA_Die":
                case "RPCA_SetDead":
                case "RPCA_Zombify":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsHighImpactLocalStateRpc(string methodName)
        {
            switch (methodName)
            {
                case "WarpPlayerRPC":
                case "RPCA_Fall":
                case "RPCA_ClimbJump":
                case "RPCA_PassOut":
                case "RPCA_UnPassOut":
                case "RPCA_Die":
                case "ReviveCharacter":
                case "RPCA_ReviveAtPosition":
                case "RPCA_SetCrouch":
                case "JumpRpc":
                case "MoraleBoost":
                case "SyncStatusesRPC":
                case "SyncInventoryRPC":
                case "RPC_SetInventory":
                case "DestroyHeldItemRpc":
                case "RPCRemoveItemFromSlot":
                case "DropItemFromSlotRPC":
                case "DropItemRpc":
                case "EquipSlotRpc":
                case "RPC_InitHoldingItem":
                case "RPC_SpawnItemInHandMaster":
                case "OnPickupAccepted":
                case "RPCAddItemToBackpack":
                case "RequestPickup":
                case "InstantiateAndGrabRPC":
                case "CharacterDied":
                case "CharacterPassedOut":
                case "RPCA_AddForceAtPosition":
                case "RPCA_AddForceToBodyPart":
                case "RPCA_ClearStickData":
                case "RPCA_ClearJoint":
                case "RPCA_Stick":
                case "StopClimbingRpc":
                case "StopRopeClimbingRpc":
                case "StopVineClimbingRpc":
                case "RPCA_TriggerWithTarget":
                case "RPC_ApplyStatusesFromFloatArray":
                case "RPCA_SetDead":
                case "RPCA_Zombify":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Matches by local Character component, by view ID, or through the local Player.
        /// </summary>
        private static bool TargetsLocalCharacterOrPlayer(PhotonView view)
        {
            return view &&
                   (IsLocalCharacterView(view) ||
                    IsLocalCharacterOrPlayer(GetViewCharacter(view), GetViewPlayer(view)));
        }

        /// <summary>
        /// True means the RPC is illegal. eventName starts from GetEventName and targetView from
        /// the RPC view. Cases whose victim is an argument replace targetView so reports name the
        /// victim.
        /// </summary>
        private static bool IsIllegalRpc(
            string methodName,
            Hashtable rpcData,
            Player sender,
            PhotonView rpcView,
            out string eventName,
            out PhotonView targetView)
        {
            eventName = GetEventName(methodName, rpcView);
            targetView = rpcView;

            switch (methodName)
            {
                case "WarpPlayerRPC":
                    return !IsValidWarpPlayer(rpcData, sender, rpcView);
                case "RPCA_ReviveAtPosition":
                    return !IsValidReviveAtPosition(rpcData, sender, rpcView);
                case "RPC_GrowVine":
                    return !IsMasterClientSender(sender) || !IsValidMagicBeanGrow(rpcData, rpcView);
                // Views without a shaky rock or icicle pass. A non-master's character must be
                // within 15 units, which is 225 squared, of the object.
                case "ShakeRock":
                    if (!ViewHasComponent<ShakyRock>(rpcView) && !ViewHasComponent<ShakyIcicleIce>(rpcView))
                    {
                        return false;
                    }
                    if (IsMasterClientSender(sender)) return false;
                    var senderCharacter = PlayerHandler.GetPlayerCharacter(sender);
                    return !senderCharacter ||
                           (senderCharacter.Center - rpcView.transform.position).sqrMagnitude > 225f;
                case "ReviveCharacter":
                    return !IsValidRevive(rpcData, sender, rpcView);
                case "MoraleBoost":
                    return !IsValidMoraleBoost(rpcData, sender, rpcView);
                case "SyncStatusesRPC":
                    return !IsValidStatusSync(rpcData, sender, rpcView);
                case "SyncAfflictionsRPC":
                    return !IsValidAfflictionSync(rpcData, sender, rpcView);
                case "SyncInventoryRPC":
                    return !IsValidInventorySync(rpcData, sender, rpcView);
                case "RPC_SetInventory":
                    return !IsValidSetInventory(rpcData, sender, rpcView);
                case "DisperseRPC":
                    return !IsValidBeeSwarmDisperse(rpcData, sender, rpcView);
                case "SetBeesAngryRPC":
                    return !IsValidBeeSwarmAnger(rpcData, sender, rpcView);
                case "Extinguish_Rpc":
                    return !IsValidCampfireExtinguish(rpcData, sender, rpcView);
                case "RPCEndGame":
                case "RPCEndGame_ForceWin":
                    return !IsValidEndGameRpc(methodName, rpcData, sender, rpcView);
                case "RPCA_SetTarget":
                    return !IsValidSetTarget(rpcData, sender, rpcView);
                case "RPCA_InitGhost":
                    return !IsValidInitGhost(rpcData, sender, rpcView);
                case "RPCRemoveItemFromSlot":
                    return !IsValidRemoveItemFromSlot(rpcData, sender, rpcView);
                case "DropItemFromSlotRPC":
                    return !IsValidDropItemFromSlot(rpcData, sender, rpcView);
                case "DropItemRpc":
                    return !IsValidDropItem(rpcData, sender, rpcView);
                case "EquipSlotRpc":
                    return !IsValidEquipSlot(rpcData, sender, rpcView);
                case "RPC_InitHoldingItem":
                    return !IsValidInitHoldingItem(rpcData, sender, rpcView);
                case "RPC_SpawnItemInHandMaster":
                    return !IsValidSpawnItemInHandRequest(rpcData, sender, rpcView);
                case "OnPickupAccepted":
                    return !IsValidOnPickupAccepted(rpcData, sender, rpcView);
                case "RPCAddItemToBackpack":
                    targetView = GetArgumentPhotonView(rpcData, 0);
                    return !IsValidBackpackAddItem(rpcData, sender, rpcView, targetView);
                case "DestroyHeldItemRpc":
                    return !IsValidDestroyHeldItem(rpcData, sender, rpcView);
                case "RequestPickup":
                    return !IsValidRequestPickup(rpcData, sender, rpcView);
                case "InstantiateAndGrabRPC":
                    targetView = GetArgumentPhotonView(rpcData, 1);
                    return !IsValidInstantiateAndGrab(rpcData, sender, rpcView, targetView);
                case "RPC_Explode":
                    return !IsValidDynamiteExplode(rpcData, sender, rpcView);
                case "SetFlareLitRPC":
                    // A flare view with no arguments passes. Anything else must satisfy the
                    // dynamite ignition rules.
                    if (ViewHasComponent<Flare>(rpcView) && !HasArguments(rpcData)) return false;
                    return !IsValidDynamiteIgnition(rpcData, sender, rpcView);
                case "RPCA_TriggerBanana":
                    eventName = "Banana Slip";
                    targetView = GetArgumentPhotonView(rpcData, 0);
                    // Blocked only when argument 0 resolves to a view the sender does not own.
                    return targetView && !IsViewOwner(targetView, sender);
                case "RPC_RequestStickFakeItemToPlayer":
                    eventName = "Fake Item Stick";
                    targetView = GetArgumentPhotonView(rpcData, 0);
                    return targetView && !IsViewOwner(targetView, sender);
                case "TriggerHelicopter":
                    return !IsValidFlareTrigger(rpcData, sender, rpcView);
                case "RPC_ApplyStatusesFromFloatArray":
                    if (!ViewHasComponent<CharacterAfflictions>(rpcView)) return false;
                    var applyArgs = GetArguments(rpcData);
                    // Missing or misshaped arguments are treated as illegal.
                    if (applyArgs == null || applyArgs.Length != 1 || !(applyArgs[0] is float[])) return true;
                    return !IsMasterClientSender(sender) && !IsViewOwner(rpcView, sender);
                case "RPCA_SetDead":
                case "RPCA_Zombify":
                    return !IsTrustedMasterClientSender(sender) && !IsViewOwner(rpcView, sender);
                // Only the local scout is protected, and any master, not only one passing
                // IsTrustedMasterClientSender, may push it.
                case "RPCA_AddForceAtPosition":
                    return IsLocalCharacterView(rpcView) &&
                           !IsMasterClientSender(sender) && !IsViewOwner(rpcView, sender);
                case "RPCA_ClearJoint":
                case "RPCA_ClimbJump":
                case "RPCA_Stick":
                case "RPCA_ClearStickData":
                case "RPCA_AddForceToBodyPart":
                    return IsLocalCharacterView(rpcView) &&
                           !IsTrustedMasterClientSender(sender) && !IsViewOwner(rpcView, sender);
                case "RPCA_TriggerWithTarget":
                    targetView = GetArgumentPhotonView(rpcData, 1);
                    return targetView && TargetsLocalCharacterOrPlayer(targetView) &&
                           !IsTrustedMasterClientSender(sender) && !IsViewOwner(rpcView, sender);
                // A fall on the local scout is blocked only when every exemption fails.
                case "RPCA_Fall":
                    return IsLocalCharacterView(rpcView) &&
                           !IsLegitimateFallRpc(rpcData, sender, rpcView) &&
                           !HasRecentLocalSelfFallRpc(rpcView, methodName) &&
                           !HasRecentLocalRescueFallRelay() && !HasRecentLocalFallEmoteRelay() &&
                           !IsTrustedMasterClientSender(sender) && !IsViewOwner(rpcView, sender);
                case "RPCA_SyncFog":
                    return !IsMasterClientSender(sender);
                case "BeginIslandLoadRPC":
                    return IsBlockedByHostOnlyKiosk(sender, rpcView);
                // Remaining methods are tested in order: master-only, owner-only, then
                // master-or-owner. For master-or-owner on the local scout, only an
                // IsTrustedMasterClientSender master counts. Unlisted names pass.
                default:
                    if (RequiresMaster(methodName)) return !IsMasterClientSender(sender);
                    if (RequiresViewOwner(methodName))
                    {
                        return rpcView && !IsViewOwner(rpcView, sender);
                    }
                    if (RequiresMasterOrViewOwner(methodName))
                    {
                        var authorized = IsLocalCharacterView(rpcView)
                            ? IsTrustedMasterClientSender(sender)
                            : IsMasterClientSender(sender);
                        return rpcView && !authorized &&
                               !IsViewOwner(rpcView, sender);
                    }
                    return false;
            }
        }

        private static bool RequiresMaster(string methodName)
        {
            switch (methodName)
            {
                case "RPCA_SpawnEruption":
                case "StartMovingRPC":
                case "RPC_InitFog":
                case "BeginAirportLoadRPC":
                case "LoadIslandMaster":
                case "LoadAirportMaster":
                case "RPC_SyncRunSettings":
                case "RPC_SyncLava":
                case "RPC_SyncAscent":
                case "RPC_WarpToSegment":
                case "RPC_SpawnResourceAtPosition":
                case "RPCA_SyncTime":
                case "RPC_SyncTime":
                case "RPC_SyncFakeItems":
                    return true;
                default:
                    return false;
            }
        }

        private static bool RequiresViewOwner(string methodName)
        {
            switch (methodName)
            {
                case "RPCA_SetCrouch":
                case "JumpRpc":
                case "CharacterDied":
                case "CharacterPassedOut":
                case "StopClimbingRpc":
                case "StopRopeClimbingRpc":
                case "StopVineClimbingRpc":
                case "RPCA_PlayRemove":
                    return true;
                default:
                    return false;
            }
        }

        private static bool RequiresMasterOrViewOwner(string methodName)
        {
            switch (methodName)
            {
                case "RPCA_Fall":
                case "RPCA_ClimbJump":
                case "RPCA_PassOut":
                case "RPCA_UnPassOut":
                case "RPCA_Die":
                case "RPCA_SyncFog":
                case "ShakeBridge_Rpc":
                case "Fall_Rpc":
                case "Detach_Rpc":
                case "ShakeRock":
                case "RPCA_StartBreaking":
                case "RPCA_Break":
                case "SyncThornsRPC_Remote":
                case "RPC_PetrifyInstantly":
                case "RPC_SyncPetrify":
                case "RocketExplodeRPC":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Human-readable labels for reports; the default is the method name. Fall_Rpc depends on
        /// whether the view has a BreakableBridge.
        /// </summary>
        private static string GetEventName(string methodName, PhotonView view)
        {
            switch (methodName)
            {
                case "RPCA_TriggerBanana": return "Banana Slip";
                case "DisperseRPC": return "Bee Swarm Disperse";
                case "SetBeesAngryRPC": return "Bee Swarm Anger";
                case "TriggerHelicopter": return "Flare Trigger Helicopter";
                case "Extinguish_Rpc": return "Campfire Extinguish";
                case "RPCEndGame":
                case "RPCEndGame_ForceWin": return "Force End Game";
                case "RPCA_Die": return "Kill Scout";
                case "RPCA_PassOut": return "Force Pass Out";
                case "ReviveCharacter": return "Revive Scout";
                case "RPC_ApplyStatusesFromFloatArray": return "Apply Afflictions";
                case "SyncInventoryRPC": return "Inventory Sync";
                case "RPC_SetInventory": return "Set Inventory";
                case "RPCA_SetDead": return "Force Kill Scout";
                case "RPCA_Zombify": return "Force Zombify";
                case "RPCA_AddForceAtPosition": return "Force Scout Physics";
                case "RPCA_AddForceToBodyPart": return "Force Bodypart Physics";
                case "RPCA_ClearStickData": return "Clear Stick Data";
                case "RPCA_ClearJoint": return "Clear Joint";
                case "RPCA_Stick": return "Force Stick";
                case "RPCA_ClimbJump": return "Force Climb Jump";
                case "RPCA_ReviveAtPosition": return "Revive Scout";
                case "WarpPlayerRPC": return "Teleport Scout";
                case "RPCA_InitGhost": return "Ghost Initialize";
                case "RPCA_SetTarget": return "Ghost Retarget";
                case "RPCA_SpawnEruption": return "Spawn Eruption";
                case "RPC_GrowVine": return "Magic Bean Grow";
                case "StartMovingRPC": return "Fog Start";
                case "RPCA_SyncFog": return "Fog Sync";
                case "RPC_InitFog": return "Fog Init";
                case "BeginIslandLoadRPC": return "Start Expedition";
                case "BeginAirportLoadRPC": return "Return To Airport";
                case "ShakeBridge_Rpc": return "Bridge Shake";
                case "Fall_Rpc": return ViewHasComponent<BreakableBridge>(view) ? "Bridge Fall" : "Icicle Fall";
                case "Detach_Rpc": return "Rope Detach";
                case "ShakeRock": return "Icicle Shake";
                case "RPCA_StartBreaking": return "Piton Start Break";
                case "RPCA_Break": return "Piton Break";
                case "DropItemFromSlotRPC": return "Drop Item Slot";
                case "DropItemRpc": return "Drop Item";
                case "EquipSlotRpc": return "Equip Item Slot";
                case "RPC_InitHoldingItem": return "Initialize Held Item";
                case "RPC_SpawnItemInHandMaster": return "Spawn Item In Hand";
                case "OnPickupAccepted": return "Pickup Accepted";
                case "RPCAddItemToBackpack": return "Backpack Item Add";
                case "RequestPickup": return "Item Pickup Request";
                case "InstantiateAndGrabRPC": return "Instantiate And Grab Item";
                case "RPC_Explode": return "Dynamite Explosion";
                case "RPC_DartImpact": return "Blowdart Hit";
                case "RPCSpawn" when IsSunscreenPtfxRpc(view): return "Sunscreen PTFX";
                case "RPCA_TriggerWithTarget": return "Forced Trigger Target";
                case "LoadIslandMaster": return "Load Island Master";
                case "LoadAirportMaster": return "Load Airport Master";
                case "ForceEveryPlayerDoneWithEndScreenRPC": return "Force End Screen Done";
                case "RPC_SyncRunSettings": return "Run Settings Sync";
                case "RPC_SyncLava": return "Lava Sync";
                case "RPC_SyncAscent": return "Ascent Sync";
                case "RPC_WarpToSegment": return "Warp To Segment";
                case "RPC_SpawnResourceAtPosition": return "Spawn Resource";
                default: return methodName;
            }
        }

        /// <summary>
        /// With no LocalPlayer any positive actor counts as remote.
        /// </summary>
        private static bool IsRemoteSender(Player sender)
        {
            var senderActor = RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (senderActor <= 0) return false;

            var localPlayer = PhotonNetwork.LocalPlayer;
            return localPlayer == null || senderActor != localPlayer.ActorNumber;
        }

        private static bool IsRemoteSender(int senderActor)
        {
            if (senderActor <= 0) return false;
            var localPlayer = PhotonNetwork.LocalPlayer;
            return localPlayer == null || senderActor != localPlayer.ActorNumber;
        }

        /// <summary>
        /// Returns null outside a room, for non-positive actors, or if the lookup throws.
        /// </summary>
        private static Player GetSender(int senderActor)
        {
            if (senderActor <= 0 || PhotonNetwork.CurrentRoom == null) return null;
            try { return PhotonNetwork.CurrentRoom.GetPlayer(senderActor); }
            catch { return null; }
        }

        private static bool IsMasterClientSender(Player sender)
        {
            return HostAuthority.IsMasterActor(RpcSenderContext.ResolveAuthoritativeActor(sender));
        }

        /// <summary>
        /// The master counts here unless blocking is enabled and PlayerFlagDetector knows the
        /// sender as a modded client. A null sender with a master actor passes.
        /// </summary>
        private static bool IsTrustedMasterClientSender(Player sender)
        {
            return IsMasterClientSender(sender) &&
                   (sender == null || !ProtectionSettings.AnyBlockEnabled() ||
                    !PlayerFlagDetector.IsKnownOrDetectedModClient(sender));
        }

        /// <summary>
        /// Immutable settings for one spam class: window key suffix, base threshold, report entry
        /// and event name, class label, and whether the shared forced chain counter also applies.
        /// </summary>
        private readonly struct RpcSpamProfile
        {
            public RpcSpamProfile(string keySuffix, int threshold, string entryId, string eventName, string className, bool trackForcedChain)
            {
                KeySuffix = keySuffix;
                Threshold = threshold;
                EntryId = entryId;
                EventName = eventName;
                ClassName = className;
                TrackForcedChain = trackForcedChain;
            }

            public string KeySuffix { get; }
            public int Threshold { get; }
            public string EntryId { get; }
            public string EventName { get; }
            public string ClassName { get; }
            public bool TrackForcedChain { get; }
        }

        /// <summary>Aggregate photon event rate caps per sender.</summary>
        internal sealed class PacketBudget
        {
            /// <summary>
            /// Earliest time the next overload report may be made for this sender.
            /// </summary>
            public float NextReportAt;
            private bool _initialized;
            private double _lastBurst;
            private double _lastUpdate;
            private double _tokens;

            /// <summary>
            /// Token bucket. The first call fills it to burst. A larger burst adds the difference
            /// immediately, and time refills at eventsPerSecond, capped at burst. Example: burst
            /// 500, rate 250, empty bucket, 0.01 s idle gives 2.5 tokens, so two more events pass.
            /// </summary>
            internal bool TryConsume(double now, double eventsPerSecond, double burst)
            {
                if (!_initialized)
                {
                    _initialized = true;
                    _tokens = burst;
                    _lastUpdate = now;
                    _lastBurst = burst;
                }
                _tokens += Math.Max(0d, burst - _lastBurst);
                _lastBurst = burst;
                _tokens = Math.Min(burst, _tokens + Math.Max(0d, now - _lastUpdate) * eventsPerSecond);
                _lastUpdate = now;
                if (_tokens < 1d) return false;
                _tokens--;
                return true;
            }
        }

        /// <summary>
        /// Fixed-window counter: the start time of the window and hits counted since.
        /// </summary>
        private sealed class RateWindow
        {
            public int Count;
            public float StartedAt;
        }

        /// <summary>
        /// First match wins: explosive and bee methods, sunscreen effects, then inventory, movement
        /// and slip methods aimed at the local scout, host-control methods, and finally per-method
        /// keys with the protected or generic threshold.
        /// </summary>
        private static RpcSpamProfile GetRpcSpamProfile(string methodName, Hashtable rpcData, PhotonView rpcView)
        {
            if (string.Equals(methodName, "RPC_Explode", StringComparison.Ordinal))
            {
                return new RpcSpamProfile(
                    "dynamite_explosion",
                    ExplosiveRpcSpamThreshold,
                    "dynamite_spawn_spam",
                    "Dynamite Explosion Spam",
                    ExplosiveSpamClassName, trackForcedChain: false);
            }

            if (string.Equals(methodName, "RPC_DartImpact", StringComparison.Ordinal))
            {
                return new RpcSpamProfile(
                    "blowdart_hit",
                    ExplosiveRpcSpamThreshold,
                    "dynamite_spawn_spam",
                    "Blowdart Hit Spam",
                    BlowdartSpamClassName, trackForcedChain: false);
            }

            if (string.Equals(methodName, "RPCSpawn", StringComparison.Ordinal) &&
                IsSunscreenPtfxRpc(rpcView))
            {
                return new RpcSpamProfile(
                    "sunscreen_ptfx",
                    ExplosiveRpcSpamThreshold,
                    "sunscreen_ptfx_spam",
                    "Sunscreen PTFX Spam",
                    SunscreenPtfxSpamClassName, trackForcedChain: false);
            }

            if (string.Equals(methodName, "DisperseRPC", StringComparison.Ordinal) ||
                string.Equals(methodName, "SetBeesAngryRPC", StringComparison.Ordinal))
            {
                return new RpcSpamProfile(
                    "bee_swarm_" + methodName,
                    BeeSwarmRpcSpamThreshold,
                    "dynamite_spawn_spam",
                    GetEventName(methodName, rpcView) + " Spam",
                    BeeSwarmSpamClassName, trackForcedChain: false);
            }

            // Inventory, forced movement and slip profiles apply only when the local scout is the
            // view or the argument target.
            if (TargetsLocalRpcAbuseSurface(methodName, rpcData, rpcView))
            {
                if (IsInventoryAbuseMethod(methodName))
                {
                    return new RpcSpamProfile(
                        "inventory_injection_local",
                        InventoryInjectionSpamThreshold,
                        "inventory_rpc_block",
                        "Inventory Injection Spam",
                        "Inventory Injection", trackForcedChain: false);
                }

                if (IsForcedMovementMethod(methodName))
                {
                    return new RpcSpamProfile(
                        "forced_movement_local",
                        ForcedMovementSpamThreshold,
                        "force_action_rpc",
                        "Forced Movement RPC Spam",
                        "Forced Movement", trackForcedChain: true);
                }

                if (IsForcedSlipFallRagdollMethod(methodName))
                {
                    return new RpcSpamProfile(
                        "forced_slip_fall_ragdoll_local",
                        ForcedSlipFallSpamThreshold,
                        "force_action_rpc",
                        "Forced Slip/Fall/Ragdoll Spam",
                        "Forced Slip/Fall/Ragdoll", trackForcedChain: true);
                }
            }

            if (IsHostControlMethod(methodName))
            {
                return new RpcSpamProfile(
                    "host_control",
                    HostControlSpamThreshold,
                    "host_control_abuse",
                    "Host-Only Control RPC Spam: " + (string.IsNullOrWhiteSpace(methodName) ? "" : " (" + methodName + ")"),
                    "Host Only Control", trackForcedChain: false);
            }

            return ProtectedRpcNames.Contains(methodName)
                ? new RpcSpamProfile(
                    methodName,
                    ProtectedRpcSpamThreshold,
                    "rpc_spam_block",
                    GetEventName(methodName, rpcView),
                    "RPC", trackForcedChain: false)
                : new RpcSpamProfile(
                    methodName,
                    GenericRpcSpamThreshold,
                    "rpc_spam_block",
                    GetEventName(methodName, rpcView),
                    "RPC", trackForcedChain: false);
        }

        /// <summary>
        /// Besides the RPC view, some methods name their victim in an argument, at index 0 or 1 or
        /// as the first view-like argument.
        /// </summary>
        private static bool TargetsLocalRpcAbuseSurface(string methodName, Hashtable rpcData, PhotonView rpcView)
        {
            if (TargetsLocalCharacterOrPlayer(rpcView) || IsLocalCharacterView(rpcView)) return true;

            PhotonView argumentView;
            switch (methodName)
            {
                case "RPCA_TriggerBanana":
                    argumentView = GetArgumentPhotonView(rpcData, 0);
                    break;
                case "RequestPickup":
                    argumentView = GetFirstArgumentPhotonView(rpcData);
                    break;
                case "InstantiateAndGrabRPC":
                    argumentView = GetArgumentPhotonView(rpcData, 1);
                    break;
                case "RPCAddItemToBackpack":
                    argumentView = GetArgumentPhotonView(rpcData, 0);
                    break;
                case "RPCA_TriggerWithTarget":
                    argumentView = GetArgumentPhotonView(rpcData, 1);
                    break;
                default:
                    argumentView = null;
                    break;
            }

            return TargetsLocalCharacterOrPlayer(argumentView) || IsLocalCharacterView(argumentView);
        }

        private static bool IsInventoryAbuseMethod(string methodName)
        {
            switch (methodName)
            {
                case "SyncInventoryRPC":
                case "RPC_SetInventory":
                case "DestroyHeldItemRpc":
                case "RPCRemoveItemFromSlot":
                case "DropItemFromSlotRPC":
                case "DropItemRpc":
                case "EquipSlotRpc":
                case "RPC_InitHoldingItem":
                case "RPC_SpawnItemInHandMaster":
                case "OnPickupAccepted":
                case "RPCAddItemToBackpack":
                case "RequestPickup":
                case "InstantiateAndGrabRPC":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsForcedMovementMethod(string methodName)
        {
            switch (methodName)
            {
                case "JumpRpc":
                case "RPCA_ClimbJump":
                case "WarpPlayerRPC":
                case "RPCA_ReviveAtPosition":
                case "RPCA_AddForceAtPosition":
                case "RPCA_AddForceToBodyPart":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsForcedSlipFallRagdollMethod(string methodName)
        {
            switch (methodName)
            {
                case "RPCA_Fall":
                case "RPCA_TriggerBanana":
                case "RPCA_PassOut":
                case "RPCA_UnPassOut":
                case "RPCA_ClearStickData":
                case "RPCA_ClearJoint":
                case "RPCA_Stick":
                case "StopClimbingRpc":
                case "StopRopeClimbingRpc":
                case "StopVineClimbingRpc":
                case "RPCA_TriggerWithTarget":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both windows are incremented on every call, even when the first already tripped.
        /// </summary>
        private static bool IsPhotonEventSpam(int senderActor, byte eventCode, out int count, out int sameCodeCount)
        {
            var prefix = senderActor.ToString(CultureInfo.InvariantCulture);
            var genericThreshold = GetEffectiveRateThreshold(GenericEventSpamThreshold);
            var genericBlocked = IncrementRateWindow(EventRateWindows, "event:" + prefix,
                EventSpamWindowSeconds, genericThreshold, out count);

            var sameThreshold = GetEffectiveRateThreshold(SameEventSpamThreshold);
            var sameCodeBlocked = IncrementRateWindow(EventRateWindows,
                "event:" + prefix + ":" + eventCode.ToString(CultureInfo.InvariantCulture),
                EventSpamWindowSeconds, sameThreshold, out sameCodeCount);
            return genericBlocked || sameCodeBlocked;
        }

        /// <summary>
        /// Explosive-looking prefabs allow 2 per 3 seconds and others 30, per sender and per prefab
        /// name. Unresolved senders are never counted.
        /// </summary>
        private static bool IsNetworkSpawnSpam(Player sender, string prefabName, bool strictPrefab, out int count, out int threshold)
        {
            // Ordinary RPCSpawn pickups can legitimately arrive in large
            // post-load bursts. Keep a sender cap, but let a suspicious
            // prefab allowlist mark the event above as actual abuse.
            threshold = GetEffectiveRateThreshold(strictPrefab ? ExplosiveSpawnSpamThreshold : 30);
            count = 0;
            var senderActor = RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (senderActor <= 0) return false;

            var key = "spawn:" + senderActor.ToString(CultureInfo.InvariantCulture) + ":" + prefabName;
            return IncrementRateWindow(SpawnRateWindows, key,
                SpawnSpamWindowSeconds, threshold, out count);
        }

        /// <summary>
        /// Rounds up. Example: 55 with scale 1.5 gives 82.5, so 83.
        /// </summary>
        private static int GetEffectiveRateThreshold(int baseThreshold)
        {
            if (baseThreshold <= 0) return baseThreshold;
            return Mathf.CeilToInt(baseThreshold * GetHostLobbyRateScale());
        }

        private static float GetEffectiveJoinGraceSeconds(float baseSeconds)
        {
            if (baseSeconds <= 0f) return baseSeconds;
            return baseSeconds * GetHostLobbyRateScale();
        }

        /// <summary>
        /// Scaling applies only when the local client is master and more than six players are
        /// present.
        /// </summary>
        private static float GetHostLobbyRateScale()
        {
            if (!IsLocalMasterClient()) return 1f;
            var playerCount = GetCurrentRoomPlayerCount();
            if (playerCount <= HostRateLimitScaleStartPlayers) return 1f;
            return Mathf.Clamp(
                1f + ((playerCount - HostRateLimitScaleStartPlayers) * HostRateLimitScalePerExtraPlayer),
                1f,
                HostRateLimitMaxScale);
        }

        private static int GetCurrentRoomPlayerCount()
        {
            try { return PhotonNetwork.CurrentRoom?.PlayerCount ?? 0; }
            catch { return 0; }
        }

        private static bool IsLocalMasterClient()
        {
            return HostAuthority.IsLocalMaster();
        }

        /// <summary>
        /// The window starts at the first hit and resets once more than windowSeconds have passed.
        /// A full map evicts its oldest window first. Example: threshold 12 returns false for hits
        /// 1 to 12 and true from the 13th.
        /// </summary>
        private static bool IncrementRateWindow(
            Dictionary<string, RateWindow> windows,
            string key,
            float windowSeconds,
            int threshold,
            out int count)
        {
            var now = Time.realtimeSinceStartup;
            if (!windows.TryGetValue(key, out var window) || now - window.StartedAt > windowSeconds)
            {
                if (!windows.ContainsKey(key) && windows.Count >= MaxRateWindowEntries) EvictOldestRateWindow(windows);
                window = new RateWindow { StartedAt = now };
                windows[key] = window;
            }

            window.Count++;
            count = window.Count;
            return count > threshold;
        }

        /// <summary>
        /// Removes the entry with the earliest StartedAt; ties keep the first one found.
        /// </summary>
        private static void EvictOldestRateWindow(Dictionary<string, RateWindow> windows)
        {
            string oldest = null;
            var oldestAt = float.MaxValue;
            foreach (var entry in windows)
            {
                if (entry.Value.StartedAt >= oldestAt) continue;
                oldestAt = entry.Value.StartedAt;
                oldest = entry.Key;
            }
            if (oldest != null) windows.Remove(oldest);
        }

        private static void RemoveSenderRateWindows(int actorNumber)
        {
            if (actorNumber <= 0) return;

            var actorKey = actorNumber.ToString(CultureInfo.InvariantCulture);
            RemoveKeysContainingActor(RpcRateWindows, "rpc:" + actorKey + ":");
            RemoveKeysContainingActor(EventRateWindows, "event:" + actorKey);
            RemoveKeysContainingActor(SpawnRateWindows, "spawn:" + actorKey + ":");
            RemoveKeysContainingActor(SenderStrikeWindows, "strike:" + actorKey);
        }

        /// <summary>
        /// Matches the prefix exactly, or the prefix followed by a colon. "event:1" removes
        /// "event:1" and "event:1:200" but not "event:12".
        /// </summary>
        private static void RemoveKeysContainingActor(Dictionary<string, RateWindow> windows, string prefix)
        {
            List<string> keysToRemove = null;
            foreach (var key in windows.Keys)
            {
                if (!string.Equals(key, prefix, StringComparison.Ordinal) &&
                    !key.StartsWith(prefix.EndsWith(":", StringComparison.Ordinal) ? prefix : prefix + ":", StringComparison.Ordinal))
                {
                    continue;
                }

                keysToRemove ??= new List<string>();
                keysToRemove.Add(key);
            }

            if (keysToRemove == null) return;
            foreach (var key in keysToRemove) windows.Remove(key);
        }

        /// <summary>
        /// Maps a denied method to a report entry; anything unlisted becomes host control or forced
        /// action.
        /// </summary>
        private static string GetProtectionEntryId(string methodName, string eventName)
        {
            switch (methodName)
            {
                case "RPCA_Die":
                case "RPCA_SetDead":
                case "RPCA_Zombify":
                case "RPC_PetrifyInstantly":
                case "RPC_SyncPetrify":
                    return "kill_event";
                case "RocketExplodeRPC":
                    return "force_action_rpc";
                case "SyncInventoryRPC":
                case "RPC_SetInventory":
                case "DestroyHeldItemRpc":
                case "RPCRemoveItemFromSlot":
                case "DropItemFromSlotRPC":
                case "DropItemRpc":
                case "EquipSlotRpc":
                case "RPC_InitHoldingItem":
                case "OnPickupAccepted":
                case "RPCAddItemToBackpack":
                    return "inventory_rpc_block";
                case "RPC_SpawnItemInHandMaster":
                case "RPC_RequestStickFakeItemToPlayer":
                case "RequestPickup":
                case "InstantiateAndGrabRPC":
                    return "item_spawn_block";
                case "RPC_Explode":
                case "RPC_DartImpact":
                case "DisperseRPC":
                case "SetBeesAngryRPC":
                    return "dynamite_spawn_spam";
                case "BeginIslandLoadRPC":
                case "RPCA_SyncTime":
                case "RPC_SyncTime":
                case "RPC_SyncFakeItems":
                case "BeginAirportLoadRPC":
                case "LoadIslandMaster":
                case "LoadAirportMaster":
                case "RPCEndGame":
                case "RPCEndGame_ForceWin":
                case "RPCA_SpawnEruption":
                case "StartMovingRPC":
                case "RPC_InitFog":
                case "RPC_SyncRunSettings":
                case "RPC_SyncLava":
                case "RPC_WarpToSegment":
                case "RPC_SpawnResourceAtPosition":
                case "RPCA_SyncFog":
                case "ShakeBridge_Rpc":
                case "Fall_Rpc":
                case "Detach_Rpc":
                case "ShakeRock":
                case "RPCA_StartBreaking":
                case "RPCA_Break":
                    return "host_control_abuse";
                case "RPC_SyncAscent":
                    return "ascent_change_abuse";
                default:
                    return IsHostControlMethod(methodName) ? "host_control_abuse" : "force_action_rpc";
            }
        }

        /// <summary>
        /// True for host control, ascent, explosive and kill entries, or any host-control method.
        /// </summary>
        private static bool IsAutomaticHostResponse(string entryId, string methodName)
        {
            return string.Equals(entryId, "host_control_abuse", StringComparison.Ordinal) ||
                   string.Equals(entryId, "ascent_change_abuse", StringComparison.Ordinal) ||
                   string.Equals(entryId, "dynamite_spawn_spam", StringComparison.Ordinal) ||
                   string.Equals(entryId, "kill_event", StringComparison.Ordinal) ||
                   IsHostControlMethod(methodName);
        }

        private static bool IsRemotePlayerAttackMethod(string methodName)
        {
            switch (methodName)
            {
                case "RPCA_Die":
                case "RPCA_SetDead":
                case "RPCA_Zombify":
                case "RPCA_PassOut":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsHostControlMethod(string methodName)
        {
            switch (methodName)
            {
                case "BeginIslandLoadRPC":
                case "BeginAirportLoadRPC":
                case "RPCEndGame":
                case "RPCEndGame_ForceWin":
                case "RPCA_SpawnEruption":
                case "StartMovingRPC":
                case "LoadIslandMaster":
                case "LoadAirportMaster":
                case "RPC_SyncRunSettings":
                case "RPCA_SyncTime":
                case "RPC_SyncTime":
                case "RPC_SyncFakeItems":
                case "RPC_SyncLava":
                case "RPC_SyncAscent":
                case "RPC_WarpToSegment":
                case "RPC_SpawnResourceAtPosition":
                case "RPC_InitFog":
                case "RPCA_SyncFog":
                case "ShakeBridge_Rpc":
                case "Fall_Rpc":
                case "Detach_Rpc":
                case "ShakeRock":
                case "RPCA_StartBreaking":
                case "RPCA_Break":
                case "RPC_Explode":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Broad ownership test. It accepts owner, controller or creator actor numbers, then
        /// recurses through the view's linked Character view, that character's Player view, and the
        /// Player view on this object. The `!= view` checks stop direct self-recursion.
        /// </summary>
        private static bool IsViewOwner(PhotonView view, Player sender)
        {
            if (!view) return false;
            var senderActor = RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (senderActor <= 0) return false;
            if (view.OwnerActorNr == senderActor ||
                view.ControllerActorNr == senderActor ||
                view.CreatorActorNr == senderActor) return true;
            if (view.Owner != null && view.Owner.ActorNumber == senderActor) return true;
            if (view.Controller != null && view.Controller.ActorNumber == senderActor) return true;

            var character = view.GetComponent<Character>() ??
                            view.GetComponentInParent<Character>() ??
                            view.GetComponentInChildren<Character>();
            if (character)
            {
                var characterView = character.refs?.view ??
                                    character.GetComponent<PhotonView>() ??
                                    character.GetComponentInParent<PhotonView>() ??
                                    character.GetComponentInChildren<PhotonView>();
                if (characterView && characterView != view && IsViewOwner(characterView, sender))
                {
                    return true;
                }

                global::Player characterPlayer = null;
                try { characterPlayer = character.player; }
                catch { }

                var playerCharacterView = characterPlayer
                    ? characterPlayer.photonView ??
                      characterPlayer.GetComponent<PhotonView>() ??
                      characterPlayer.GetComponentInParent<PhotonView>() ??
                      characterPlayer.GetComponentInChildren<PhotonView>()
                    : null;
                if (playerCharacterView && IsViewOwner(playerCharacterView, sender))
                {
                    return true;
                }
            }

            var player = view.GetComponent<global::Player>() ??
                         view.GetComponentInParent<global::Player>() ??
                         view.GetComponentInChildren<global::Player>();
            if (!player) return false;

            var playerView = player.photonView ??
                             player.GetComponent<PhotonView>() ??
                             player.GetComponentInParent<PhotonView>() ??
                             player.GetComponentInChildren<PhotonView>();
            return playerView && playerView != view && IsViewOwner(playerView, sender);
        }

        /// <summary>
        /// Strict variant: only the live owner or controller, and any exception counts as not
        /// owned.
        /// </summary>
        private static bool IsCurrentViewOwner(PhotonView view, int actor)
        {
            if (!view || actor <= 0) return false;
            try { return view.OwnerActorNr == actor || view.ControllerActorNr == actor || view.Owner?.ActorNumber == actor || view.Controller?.ActorNumber == actor; }
            catch { return false; }
        }

        /// <summary>
        /// Matches by Character component, or by view ID against the local character's view or the
        /// local Player's view.
        /// </summary>
        private static bool IsLocalCharacterView(PhotonView view)
        {
            if (!view) return false;
            var localCharacter = Character.localCharacter;
            if (!localCharacter) return false;

            var character = view.GetComponent<Character>() ??
                            view.GetComponentInParent<Character>() ??
                            view.GetComponentInChildren<Character>();
            if (character && character == localCharacter) return true;

            var localCharacterView = localCharacter.refs?.view ??
                                     localCharacter.GetComponent<PhotonView>() ??
                                     localCharacter.GetComponentInParent<PhotonView>() ??
                                     localCharacter.GetComponentInChildren<PhotonView>();
            if (localCharacterView && localCharacterView.ViewID == view.ViewID) return true;

            global::Player localPlayer = null;
            try { localPlayer = localCharacter.player; }
            catch { }

            var localPlayerView = localPlayer
                ? localPlayer.photonView ??
                  localPlayer.GetComponent<PhotonView>() ??
                  localPlayer.GetComponentInParent<PhotonView>() ??
                  localPlayer.GetComponentInChildren<PhotonView>()
                : null;
            return localPlayerView && localPlayerView.ViewID == view.ViewID;
        }

        /// <summary>
        /// The segment is read with ToInt, so a missing or non-numeric third argument becomes 0,
        /// not -1.
        /// </summary>
        private static bool TryGetReviveAtPositionArgs(
            Hashtable rpcData,
            out Vector3 revivePosition,
            out bool applyStatus,
            out int segment)
        {
            revivePosition = Vector3.zero;
            applyStatus = false;
            segment = -1;

            var args = GetArguments(rpcData);
            if (args == null || args.Length < 3 || !(args[0] is Vector3 position) || !(args[1] is bool applyStatusValue))
            {
                return false;
            }

            revivePosition = position;
            applyStatus = applyStatusValue;
            segment = ToInt(args[2]);
            return true;
        }

        private static Character GetSkeletonCharacter(Skelleton skeleton)
        {
            if (!skeleton) return null;
            try
            {
                if (_skeletonCharacterField == null)
                {
                    _skeletonCharacterField = typeof(Skelleton).GetField("spawnedFromCharacter",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                }

                return _skeletonCharacterField?.GetValue(skeleton) as Character;
            }
            catch { return null; }
        }

        private static bool TryGetConstructHit(ScoutEffigy effigy, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (!effigy) return false;

            try
            {
                if (_constructHitField == null)
                {
                    _constructHitField = typeof(Constructable).GetField("currentConstructHit",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                }

                var value = _constructHitField?.GetValue(effigy);
                if (value is RaycastHit rayHit)
                {
                    hit = rayHit;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A room-owned view replayed while loading; any resolved sender passes.
        /// </summary>
        private static bool IsCampfireLoadReplay(Player sender, PhotonView rpcView)
        {
            return RpcSenderContext.ResolveAuthoritativeActor(sender) > 0 &&
                   IsRoomView(rpcView) && IsRoomOrSceneLoading();
        }

        /// <summary>
        /// A creator or owner actor of 0 also counts as a room view.
        /// </summary>
        private static bool IsRoomView(PhotonView view)
        {
            if (!view) return false;
            try { return view.IsRoomView || view.CreatorActorNr == 0 || view.OwnerActorNr == 0; }
            catch { return false; }
        }

        /// <summary>
        /// Loading means the loading screen is up, or the client is in a room without a local
        /// character yet.
        /// </summary>
        private static bool IsRoomOrSceneLoading()
        {
            try { if (LoadingScreenHandler.loading) return true; }
            catch { }

            try { return PhotonNetwork.InRoom && !Character.localCharacter; }
            catch { return false; }
        }

        private static bool IsRoomJoinSpamGraceActive()
        {
            RefreshRoomJoinSpamGrace();
            return Time.realtimeSinceStartup < _roomJoinSpamGraceUntil || IsRoomOrSceneLoading();
        }

        /// <summary>
        /// Detects a change of InRoom or room name on any call. Joining clears state and opens
        /// fall, spam and inventory grace, like NoteRoomJoined but without resetting sibling
        /// protections; leaving zeroes grace.
        /// </summary>
        private static void RefreshRoomJoinSpamGrace()
        {
            bool inRoom;
            string roomKey;
            try
            {
                inRoom = PhotonNetwork.InRoom;
                roomKey = inRoom ? GetCurrentRoomKeySafe() : string.Empty;
            }
            catch
            {
                inRoom = false;
                roomKey = string.Empty;
            }

            if (_trackedInRoom == inRoom && string.Equals(_trackedRoomKey, roomKey, StringComparison.Ordinal))
            {
                return;
            }

            _trackedInRoom = inRoom;
            _trackedRoomKey = roomKey;
            if (inRoom)
            {
                ClearRoomGenerationState();
                _localFallJoinGraceUntil = Time.realtimeSinceStartup + 15f;
                ExtendSpamGrace(GetEffectiveJoinGraceSeconds(RoomJoinSpamGraceSeconds));
                ExtendInventoryJoinGrace(GetEffectiveJoinGraceSeconds(InventoryJoinGraceSeconds));
            }
            else
            {
                _roomJoinSpamGraceUntil = 0f;
                _inventoryJoinGraceUntil = 0f;
                ClearRoomGenerationState();
            }
        }

        /// <summary>
        /// Empties every per-room map and local window, including PacketBudgets and all timeouts.
        /// </summary>
        private static void ClearRoomGenerationState()
        {
            PacketBudgets.Clear();
            ExplosiveSpawnCleanupUntil.Clear();
            ClearSpamRateWindows();
            SenderTimeoutsUntil.Clear();
            RecentJoinedActors.Clear();
            RecentValidInventoryDrops.Clear();
            RecentTrustedReviveInventoryRelays.Clear();
            RecentLocalSelfFallRpcs.Clear();
            _localGameplayFallUntil = 0f;
            _localFallJoinGraceUntil = 0f;
            _localFallEchoUntil = 0f;
            _localFallEchoView = null;
            _localInventoryRelayUntil = 0f;
            _localRescueFallRelayUntil = 0f;
            _localFallEmoteRelayUntil = 0f;
        }

        private static void ClearSpamRateWindows()
        {
            RpcRateWindows.Clear();
            EventRateWindows.Clear();
            SpawnRateWindows.Clear();
            SenderStrikeWindows.Clear();
        }

        /// <summary>
        /// Every call empties all rate windows, even when the grace end does not move.
        /// </summary>
        private static void ExtendSpamGrace(float seconds)
        {
            ClearSpamRateWindows();

            var until = Time.realtimeSinceStartup + seconds;
            if (until > _roomJoinSpamGraceUntil) _roomJoinSpamGraceUntil = until;
        }

        private static void ExtendInventoryJoinGrace(float seconds)
        {
            var until = Time.realtimeSinceStartup + seconds;
            if (until > _inventoryJoinGraceUntil) _inventoryJoinGraceUntil = until;
        }

        private static bool IsInventoryJoinGraceActive()
        {
            return Time.realtimeSinceStartup < _inventoryJoinGraceUntil || IsRoomOrSceneLoading();
        }

        private static string GetCurrentRoomKeySafe()
        {
            try { return PhotonNetwork.CurrentRoom == null ? string.Empty : PhotonNetwork.CurrentRoom.Name ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// For a ghost, the target must be a Character and the sender its owner, or any resolved
        /// sender during join grace. For a ScoutCannon, the master or owner may set view ID -1 or a
        /// Character view.
        /// </summary>
        private static bool IsValidSetTarget(Hashtable rpcData, Player sender, PhotonView rpcView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 1 || !rpcView) return false;

            if (ViewHasComponent<PlayerGhost>(rpcView))
            {
                if (!ViewHasComponent<Character>(GetArgumentPhotonView(rpcData, 0))) return false;
                if (IsViewOwner(rpcView, sender)) return true;
                return IsRoomJoinSpamGraceActive() &&
                       RpcSenderContext.ResolveAuthoritativeActor(sender) > 0;
            }

            if (!ViewHasComponent<ScoutCannon>(rpcView)) return false;
            if (!IsMasterClientSender(sender) && !IsViewOwner(rpcView, sender)) return false;

            var targetViewId = ToInt(args[0]);
            return targetViewId == -1 || ViewHasComponent<Character>(PhotonView.Find(targetViewId));
        }

        /// <summary>
        /// The item name must be non-blank, the RPC view must carry GameUtils, and the target
        /// Character from argument 1 must not be local.
        /// </summary>
        private static bool IsValidInstantiateAndGrab(Hashtable rpcData, Player sender, PhotonView rpcView, PhotonView targetView)
        {
            var args = GetArguments(rpcData);
            if (args == null || args.Length < 2 || !(args[0] is string itemName) || string.IsNullOrWhiteSpace(itemName))
            {
                return false;
            }

            if (!ViewHasComponent<GameUtils>(rpcView) ||
                !targetView ||
                !ViewHasComponent<Character>(targetView)) return false;

            var target = GetViewCharacter(targetView);
            var player = target ? SafeGetPlayer(target) : GetViewPlayer(targetView);
            if (IsLocalCharacterOrPlayer(target, player)) return false;

            return IsMasterClientSender(sender) || IsViewOwner(targetView, sender) ||
                   player && SenderMatchesPlayer(sender, player);
        }

        private static bool IsSunscreenPtfxRpc(PhotonView rpcView)
        {
            if (!rpcView || !ViewHasComponent<Action_Spawn>(rpcView)) return false;
            return ViewObjectNameContains(rpcView, "Sunscreen");
        }

        private static bool ViewObjectNameContains(PhotonView view, string token)
        {
            if (!view || string.IsNullOrWhiteSpace(token)) return false;
            if (GameObjectNameContains(view.gameObject, token)) return true;

            var item = view.GetComponent<Item>() ??
                       view.GetComponentInParent<Item>() ??
                       view.GetComponentInChildren<Item>();
            return item && GameObjectNameContains(item.gameObject, token);
        }

        private static bool GameObjectNameContains(GameObject gameObject, string token)
        {
            return gameObject &&
                   !string.IsNullOrWhiteSpace(gameObject.name) &&
                   gameObject.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Loading counts as legitimate. Otherwise any character meeting the win condition
        /// suffices, or every valid character must be dead; an empty list fails.
        /// </summary>
        private static bool IsLegitimateEndGameState()
        {
            if (IsRoomOrSceneLoading()) return true;

            try
            {
                var characters = Character.AllCharacters;
                if (characters == null || characters.Count == 0) return false;

                var sawCharacter = false;
                var everyoneDead = true;
                foreach (var character in characters)
                {
                    if (!character || !character.data) continue;
                    sawCharacter = true;
                    if (Character.CheckWinCondition(character)) return true;
                    if (!character.data.dead) everyoneDead = false;
                }

                return sawCharacter && everyoneDead;
            }
            catch { return false; }
        }

        private static bool IsReviveInventoryDropRelay(Character targetCharacter, global::Player targetPlayer, PhotonView rpcView)
        {
            return IsDeadOrDown(targetCharacter, targetPlayer) ||
                   HasRecentTrustedReviveInventoryRelay(targetCharacter, targetPlayer, rpcView);
        }

        /// <summary>
        /// Example key: "RPCA_Fall:1001" for local view 1001.
        /// </summary>
        private static string GetLocalSelfFallRpcKey(Character character, string methodName)
        {
            var view = character
                ? character.refs?.view ?? character.GetComponent<PhotonView>() ??
                  character.GetComponentInParent<PhotonView>() ?? character.GetComponentInChildren<PhotonView>()
                : null;
            return GetLocalSelfFallRpcKey(view, methodName);
        }

        private static string GetLocalSelfFallRpcKey(PhotonView view, string methodName)
        {
            if (!view || !IsFallRpc(methodName) || !IsLocalCharacterView(view)) return string.Empty;
            return methodName + ":" + view.ViewID.ToString();
        }

        private static bool IsFallRpc(string methodName)
        {
            return string.Equals(methodName, "RPCA_Fall", StringComparison.Ordinal);
        }

        private static bool IsFallLikeEmote(string emote)
        {
            if (string.IsNullOrWhiteSpace(emote)) return false;
            return emote.IndexOf("PlayDead", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   emote.IndexOf("BackFlip", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   emote.IndexOf("Fall", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Drops within 35 units of the local character's center pass, with the transform used if
        /// Center throws.
        /// </summary>
        private static bool IsDropPositionNearLocal(Vector3 dropPosition)
        {
            var localCharacter = Character.localCharacter;
            if (!localCharacter) return false;

            try { return Vector3.Distance(dropPosition, localCharacter.Center) <= 35f; }
            catch { return Vector3.Distance(dropPosition, localCharacter.transform.position) <= 35f; }
        }

        /// <summary>
        /// Prefers the character's view ID, then the Player's, then the RPC view's.
        /// </summary>
        private static string GetReviveInventoryRelayKey(Character character, global::Player player, PhotonView view)
        {
            var characterView = character
                ? character.refs?.view ?? character.GetComponent<PhotonView>() ??
                  character.GetComponentInParent<PhotonView>() ?? character.GetComponentInChildren<PhotonView>()
                : null;
            if (characterView) return "character:" + characterView.ViewID.ToString();

            var playerView = player
                ? player.photonView ?? player.GetComponent<PhotonView>() ??
                  player.GetComponentInParent<PhotonView>() ?? player.GetComponentInChildren<PhotonView>()
                : null;
            if (playerView) return "player:" + playerView.ViewID.ToString();
            return view ? "view:" + view.ViewID.ToString() : string.Empty;
        }

        /// <summary>
        /// True when either object is the local one, or the Player's character is the local
        /// character.
        /// </summary>
        private static bool IsLocalCharacterOrPlayer(Character character, global::Player player)
        {
            var localCharacter = Character.localCharacter;
            if (character && localCharacter && character == localCharacter) return true;

            var localPlayer = global::Player.localPlayer;
            if (player && localPlayer && player == localPlayer) return true;

            if (!player || !localCharacter) return false;

            try { return player.character && player.character == localCharacter; }
            catch { return false; }
        }

        private static bool IsLocalInventorySource(Component source)
        {
            if (!source) return true;

            var character = source.GetComponent<Character>() ??
                            source.GetComponentInParent<Character>() ??
                            source.GetComponentInChildren<Character>();
            if (character && IsLocalCharacterOrPlayer(character, null)) return true;

            var player = source.GetComponent<global::Player>() ??
                         source.GetComponentInParent<global::Player>() ??
                         source.GetComponentInChildren<global::Player>();
            return IsLocalCharacterOrPlayer(null, player);
        }

        /// <summary>
        /// Local when the hook's item is held or slotted locally, or its holder is the local scout.
        /// </summary>
        private static bool IsLocalRescueHook(RescueHook hook)
        {
            if (!hook) return false;
            try
            {
                if (hook.item && LocalItemScope.IsLocalHeldOrSlotted(hook.item)) return true;
            }
            catch { }

            try
            {
                var holder = hook.playerHoldingItem;
                return holder && IsLocalCharacterOrPlayer(holder, null);
            }
            catch { return false; }
        }

        private static bool SlotExists(global::Player player, byte slot)
        {
            if (!player) return false;
            try { return player.GetItemSlot(slot) != null; }
            catch { return false; }
        }

        /// <summary>
        /// A drop recorded in the last five seconds that left the slot empty makes a repeated
        /// removal acceptable.
        /// </summary>
        private static bool IsRedundantRecentInventoryDropRelay(global::Player player, byte slot)
        {
            return HasRecentValidInventoryDrop(player, slot) && SlotIsEmpty(player, slot);
        }

        private static bool SlotIsEmpty(global::Player player, byte slot)
        {
            if (!player) return false;
            try
            {
                var itemSlot = player.GetItemSlot(slot);
                return itemSlot != null && itemSlot.IsEmpty();
            }
            catch { return false; }
        }

        private static global::Player SafeGetPlayer(Character character)
        {
            if (!character) return null;

            try { return character.player; }
            catch { return null; }
        }

        private static global::Player GetViewPlayer(PhotonView view)
        {
            if (!view) return null;

            var player = view.GetComponent<global::Player>() ??
                         view.GetComponentInParent<global::Player>() ??
                         view.GetComponentInChildren<global::Player>();
            if (player) return player;

            var character = GetViewCharacter(view);
            if (!character) return null;

            try { return character.player; }
            catch { return null; }
        }

        /// <summary>
        /// Matches through PlayerHandler's registry, then the Player's character view, then the
        /// Player's own view.
        /// </summary>
        private static bool SenderMatchesPlayer(Player sender, global::Player targetPlayer)
        {
            if (!targetPlayer) return false;

            var senderActor = RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (senderActor <= 0) return false;

            try
            {
                if (PlayerHandler.TryGetPlayer(senderActor, out var registeredPlayer) &&
                    registeredPlayer && registeredPlayer == targetPlayer)
                {
                    return true;
                }
            }
            catch { }

            try
            {
                var characterView = targetPlayer.character?.refs?.view;
                if (characterView && IsViewOwner(characterView, sender)) return true;
            }
            catch { }

            return IsViewOwner(targetPlayer.GetComponent<PhotonView>() ??
                               targetPlayer.GetComponentInChildren<PhotonView>(), sender);
        }

        private static bool IsTrustedCharacterFlowSender(Player sender, PhotonView rpcView)
        {
            return IsMasterClientSender(sender) || IsViewOwner(rpcView, sender);
        }

        /// <summary>
        /// Ownership of the view, a matching Player, or an actor number equal to the view's
        /// resolved actor.
        /// </summary>
        private static bool IsCharacterOwnerFlow(Player sender, PhotonView rpcView, Character target)
        {
            if (!rpcView) return false;
            var senderActor = RpcSenderContext.ResolveAuthoritativeActor(sender);
            if (senderActor <= 0) return false;
            if (IsViewOwner(rpcView, sender)) return true;

            var targetPlayer = GetViewPlayer(rpcView);
            if (SenderMatchesPlayer(sender, targetPlayer)) return true;

            var targetActorNumber = GetViewActorNumber(rpcView, target);
            return targetActorNumber > 0 && senderActor == targetActorNumber;
        }

        private static Character GetViewCharacter(PhotonView view)
        {
            if (!view) return null;

            return view.GetComponent<Character>() ??
                   view.GetComponentInParent<Character>() ??
                   view.GetComponentInChildren<Character>();
        }

        private static bool IsDeadOrDown(Character character)
        {
            return character && character.data &&
                   (character.data.dead || character.data.fullyPassedOut);
        }

        /// <summary>
        /// A missing character or a failing read counts as settling.
        /// </summary>
        private static bool IsPlayerCharacterSettling(Character character)
        {
            if (!character) return true;
            try { return character.IsPlayerControlled && !character.IsRegisteredToPlayer; }
            catch { return true; }
        }

        private static bool IsDeadOrDown(Character character, global::Player player)
        {
            if (IsDeadOrDown(character)) return true;
            if (!player) return false;

            try { return IsDeadOrDown(player.character); }
            catch { return false; }
        }

        /// <summary>
        /// Priority order: owner, controller, creator, the Player objects, then the character's
        /// Player view; -1 when nothing resolves.
        /// </summary>
        private static int GetViewActorNumber(PhotonView view, Character character = null)
        {
            if (view)
            {
                try
                {
                    if (view.OwnerActorNr > 0) return view.OwnerActorNr;
                    if (view.ControllerActorNr > 0) return view.ControllerActorNr;
                    if (view.CreatorActorNr > 0) return view.CreatorActorNr;
                }
                catch { }

                try
                {
                    var owner = view.Owner ?? view.Controller;
                    if (owner != null && owner.ActorNumber > 0) return owner.ActorNumber;
                }
                catch { }
            }

            if (character)
            {
                try
                {
                    var player = character.player;
                    var playerView = player
                        ? player.photonView ?? player.GetComponent<PhotonView>() ??
                          player.GetComponentInParent<PhotonView>() ?? player.GetComponentInChildren<PhotonView>()
                        : null;
                    if (playerView) return GetViewActorNumber(playerView);
                }
                catch { }
            }

            return -1;
        }

        /// <summary>
        /// Expired entries are removed as they are read.
        /// </summary>
        private static bool IsRecentlyJoinedActor(int actorNumber)
        {
            if (actorNumber <= 0) return false;
            if (!RecentJoinedActors.TryGetValue(actorNumber, out var expiresAt)) return false;
            if (expiresAt >= Time.realtimeSinceStartup) return true;

            RecentJoinedActors.Remove(actorNumber);
            return false;
        }

        private static void PruneRecentJoinedActors()
        {
            if (RecentJoinedActors.Count == 0) return;

            var now = Time.realtimeSinceStartup;
            List<int> expired = null;
            foreach (var entry in RecentJoinedActors.Where(entry => entry.Value < now))
            {
                expired ??= new List<int>();
                expired.Add(entry.Key);
            }

            if (expired == null) return;
            foreach (var actorNumber in expired)
            {
                RecentJoinedActors.Remove(actorNumber);
            }
        }

        private static bool IsBlockedByHostOnlyKiosk(Player sender, PhotonView rpcView)
        {
            return Host.HostOnlyKioskSettings.ShouldEnforceAsHost &&
                   RpcViewIsAirportKiosk(rpcView) &&
                   !IsMasterClientSender(sender);
        }

        private static bool RpcViewIsAirportKiosk(PhotonView view)
        {
            if (!view) return false;
            return view.GetComponent<AirportCheckInKiosk>() != null ||
                   view.GetComponentInParent<AirportCheckInKiosk>() != null ||
                   view.GetComponentInChildren<AirportCheckInKiosk>() != null;
        }

        /// <summary>
        /// A missing or zero view ID gives null without calling PhotonView.Find.
        /// </summary>
        private static PhotonView GetRpcView(Hashtable rpcData)
        {
            var viewId = GetInt(rpcData, ViewIdKey);
            return viewId != 0 ? PhotonView.Find(viewId) : null;
        }

        private static PhotonView GetArgumentPhotonView(Hashtable rpcData, int index)
        {
            var args = GetArguments(rpcData);
            if (args == null || index < 0 || index >= args.Length) return null;

            if (args[index] is PhotonView directView) return directView;

            var viewId = ToInt(args[index]);
            return viewId != 0 ? PhotonView.Find(viewId) : null;
        }

        /// <summary>
        /// Stops at the first PhotonView, or the first argument Convert.ToInt32 turns non-zero
        /// (bools, floats and numeric strings included), and returns that Find result even if null.
        /// </summary>
        private static PhotonView GetFirstArgumentPhotonView(Hashtable rpcData)
        {
            var args = GetArguments(rpcData);
            if (args == null) return null;

            foreach (var arg in args)
            {
                if (arg is PhotonView directView) return directView;

                var viewId = ToInt(arg);
                if (viewId != 0) return PhotonView.Find(viewId);
            }

            return null;
        }

        private static bool ViewHasComponent<T>(PhotonView view) where T : UnityEngine.Component
        {
            return view && (view.GetComponent<T>() != null ||
                            view.GetComponentInParent<T>() != null ||
                            view.GetComponentInChildren<T>() != null);
        }

        /// <summary>
        /// A name string wins; otherwise the shortcut index is mapped back through PUN's table.
        /// </summary>
        private static string GetRpcMethodName(Hashtable rpcData)
        {
            var name = GetValue(rpcData, MethodNameKey) as string;
            if (name != null) return name;

            if (!TryGetInt(GetValue(rpcData, ShortcutKey), out var shortcut)) return null;
            return ResolveRpcShortcut(shortcut);
        }

        /// <summary>
        /// Reverse map built from PUN's name-to-index table. When indices repeat, the last name
        /// enumerated wins. Any reflection failure returns null.
        /// </summary>
        private static string ResolveRpcShortcut(int shortcut)
        {
            try
            {
                if (_rpcShortcutsField == null)
                {
                    _rpcShortcutsField = typeof(PhotonNetwork).GetField("rpcShortcuts",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                }

                if (!(_rpcShortcutsField?.GetValue(null) is Dictionary<string, int> shortcuts)) return null;

                if (_rpcShortcutLookup == null || _rpcShortcutLookupSourceCount != shortcuts.Count)
                {
                    _rpcShortcutLookup = new Dictionary<int, string>(shortcuts.Count);
                    foreach (var entry in shortcuts) _rpcShortcutLookup[entry.Value] = entry.Key;
                    _rpcShortcutLookupSourceCount = shortcuts.Count;
                }

                return _rpcShortcutLookup.GetValueOrDefault(shortcut);
            }
            catch { }

            return null;
        }

        private static object[] GetArguments(Hashtable rpcData)
        {
            return GetValue(rpcData, ArgumentsKey) as object[];
        }

        private static bool HasArguments(Hashtable rpcData)
        {
            var args = GetArguments(rpcData);
            return args != null && args.Length > 0;
        }

        private static int GetInt(Hashtable rpcData, byte key)
        {
            return ToInt(GetValue(rpcData, key));
        }

        /// <summary>
        /// The Photon Hashtable is used as a Dictionary&lt;object, object&gt;. A byte key is tried
        /// first, then the same number as an int.
        /// </summary>
        private static object GetValue(Hashtable rpcData, byte key)
        {
            if (rpcData == null) return null;

            if (((Dictionary<object, object>)rpcData).ContainsKey(key)) return rpcData[key];

            var boxedKey = (int)key;
            return ((Dictionary<object, object>)rpcData).ContainsKey(boxedKey) ? rpcData[boxedKey] : null;
        }

        /// <summary>
        /// Null or unconvertible values become 0, which callers treat as "no view".
        /// </summary>
        private static int ToInt(object value)
        {
            if (value == null) return 0;
            try { return Convert.ToInt32(value); }
            catch { return 0; }
        }

        private static bool TryGetInt(object value, out int result)
        {
            result = 0;
            if (value == null) return false;
            try { result = Convert.ToInt32(value); return true; }
            catch { return false; }
        }

        /// <summary>
        /// NaN and infinities are rejected even when conversion succeeds.
        /// </summary>
        private static bool TryGetFloat(object value, out float result)
        {
            result = 0f;
            if (value == null) return false;
            try
            {
                result = Convert.ToSingle(value);
                return IsFinite(result);
            }
            catch { return false; }
        }

        /// <summary>
        /// Values outside 0 to 255 throw inside Convert.ToByte and return false.
        /// </summary>
        private static bool TryGetByte(object value, out byte result)
        {
            result = 0;
            if (value == null) return false;
            try { result = Convert.ToByte(value); return true; }
            catch { return false; }
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Keeps the text after the last slash unless the slash is last, then strips a trailing
        /// "(Clone)".
        /// </summary>
        private static string NormalizePrefabName(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName)) return string.Empty;

            var value = prefabName.Trim();
            var slash = value.LastIndexOf('/');
            if (slash >= 0 && slash + 1 < value.Length)
            {
                value = value.Substring(slash + 1);
            }

            if (value.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                value = value.Substring(0, value.Length - "(Clone)".Length).Trim();
            }

            return value;
        }

        /// <summary>
        /// Vanilla RPCs that are sent often skip rate counting when they validate; unlisted names
        /// return false.
        /// </summary>
        private static bool IsValidHighRateVanillaRpc(
            string methodName,
            Player sender,
            PhotonView rpcView,
            Hashtable rpcData)
        {
            var valid = methodName switch
            {
                "SyncStatusesRPC" => IsValidStatusSync(rpcData, sender, rpcView),
                "SyncAfflictionsRPC" => IsValidAfflictionSync(rpcData, sender, rpcView),
                "SyncThornsRPC_Remote" => ViewHasComponent<CharacterAfflictions>(rpcView) &&
                                         (IsMasterClientSender(sender) || IsViewOwner(rpcView, sender)),
                "RPC_ApplyStatusesFromFloatArray" => IsValidApplyStatusesFromFloatArray(rpcData, sender, rpcView),
                "SyncInventoryRPC" => IsValidInventorySync(rpcData, sender, rpcView),
                "OnPickupAccepted" => IsValidOnPickupAccepted(rpcData, sender, rpcView),
                "DropItemFromSlotRPC" => IsValidDropItemFromSlot(rpcData, sender, rpcView),
                "EquipSlotRpc" => IsValidNonLocalEquipSlotRpc(rpcData, sender, rpcView),
                "StopClimbingRpc" => IsValidNonLocalClimbStopRpc(methodName, rpcData, sender, rpcView),
                "StopRopeClimbingRpc" => IsValidNonLocalClimbStopRpc(methodName, rpcData, sender, rpcView),
                "StopVineClimbingRpc" => IsValidNonLocalClimbStopRpc(methodName, rpcData, sender, rpcView),
                "RPCA_AddForceAtPosition" => IsValidPhysicsForceRpc(sender, rpcView),
                "RPCA_AddForceToBodyPart" => IsValidPhysicsBodyPartForceRpc(sender, rpcView),
                "SetKinematicRPC" => IsValidSetKinematicRpc(sender, rpcView),
                "JetpackRPC" => IsValidJetpackRpc(rpcData, sender, rpcView),
                "RPC_DisableThorn" => IsValidPhysicsForceRpc(sender, rpcView),
                "RemoveThornRPC" => IsValidRemoveThornRpc(rpcData, rpcView),
                _ => false
            };
            if (valid) ClearVanillaSyncFalsePositive(sender);
            return valid;
        }

        private static void ClearVanillaSyncFalsePositive(Player sender)
        {
            if (sender == null) return;
            PlayerFlagDetector.ClearDetectedModder(sender, "Inventory Sync");
            PlayerFlagDetector.ClearDetectedModder(sender, "Pickup Accepted");
            PlayerFlagDetector.ClearDetectedModder(sender, "Affliction Sync");
            PlayerFlagDetector.ClearDetectedModder(sender, "SyncAfflictionsRPC");
            PlayerFlagDetector.ClearDetectedModder(sender, "Apply Afflictions");
        }

        /// <summary>
        /// Substring match ignoring case, so "BeeSwarm_Large" or "SunscreenSpray" match.
        /// </summary>
        private static bool IsExplosiveSpamPrefab(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName)) return false;

            return prefabName.IndexOf(ExplosiveSpamClassName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   prefabName.IndexOf("Beehive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   prefabName.IndexOf("BeeHive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   prefabName.IndexOf(BeeSwarmSpamClassName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   prefabName.IndexOf("Bee Swarm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   prefabName.IndexOf("HealingDart", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   prefabName.IndexOf("Sunscreen", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsItemNetworkInstantiate(string prefabName)
        {
            return !string.IsNullOrWhiteSpace(prefabName) &&
                   prefabName.IndexOf("0_Items/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsVanillaSceneLoadInstantiate(string prefabName)
        {
            return string.Equals(prefabName, "Passport", StringComparison.OrdinalIgnoreCase) &&
                   (IsAirportScene() || IsRoomOrSceneLoading());
        }

        private static bool IsAirportScene()
        {
            try
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                return !string.IsNullOrWhiteSpace(scene) &&
                       scene.IndexOf("Airport", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Example: "Ana #7"; an empty nickname becomes "player #7".
        /// </summary>
        private static string FormatSender(Player sender)
        {
            if (sender == null)
            {
                var attribution = RpcSenderContext.Current;
                return attribution?.HasAuthoritativeSender == true ? attribution.SenderName : "unknown";
            }

            var name = string.IsNullOrEmpty(sender.NickName) ? "player" : sender.NickName;
            return name + " #" + sender.ActorNumber;
        }

        internal static string FormatIncomingTraffic(RpcAttribution attribution)
        {
            return FormatIncomingTrafficCore(attribution, readable: false);
        }

        internal static string FormatIncomingTrafficBlock(RpcAttribution attribution)
        {
            return FormatIncomingTrafficCore(attribution, readable: true);
        }

        /// <summary>
        /// The current event is used only when its sender matches the attribution. RPC data comes
        /// from a code-200 event, else from the attribution. Readable mode writes labelled lines
        /// with compact values, and the raw payload is always written in full.
        /// </summary>
        private static string FormatIncomingTrafficCore(RpcAttribution attribution, bool readable)
        {
            var photonEvent = IncomingTrafficLogScope.Current;
            if (photonEvent != null && attribution != null && photonEvent.Sender != attribution.SenderActor) photonEvent = null;
            var rpcData = photonEvent?.Code == RpcEventCode
                ? photonEvent.CustomData as Hashtable
                : attribution?.RawRpcData;
            if (photonEvent == null && rpcData == null)
            {
                return readable ? string.Empty : " incomingDetails=unavailable";
            }

            var payload = new IncomingPayloadWriter();
            try
            {
                if (rpcData != null)
                {
                    payload.Text(readable ? "  RPC: " : " incomingRpc=");
                    payload.Value(GetRpcMethodName(rpcData) ?? "<unresolved>");
                    payload.Text(readable ? Environment.NewLine + "  Args: " : " incomingArgs=");
                    payload.CompactValues = readable;
                    payload.Value(GetValue(rpcData, ArgumentsKey));
                    payload.Text(readable ? Environment.NewLine + "  View ID: " : " incomingViewId=");
                    payload.Value(GetValue(rpcData, ViewIdKey));
                    payload.Text(readable ? Environment.NewLine + "  RPC shortcut: " : " incomingRpcShortcut=");
                    payload.Value(GetValue(rpcData, ShortcutKey));
                }
                payload.CompactValues = readable;
                payload.Text(readable
                    ? rpcData == null
                        ? "  Event code: "
                        : Environment.NewLine + "  Event code: "
                    : " incomingEventCode=");
                // With no current event the code shown defaults to 200.
                payload.Value(photonEvent?.Code ?? RpcEventCode);
                if (photonEvent != null)
                {
                    payload.Text(readable ? Environment.NewLine + "  Sender actor: " : " incomingSenderActor=");
                    payload.Value(photonEvent.Sender);
                }
                payload.CompactValues = false;
                payload.Text(readable ? Environment.NewLine + "  Raw payload: " : " incomingPayload=");
                payload.Value(photonEvent != null ? photonEvent.CustomData : rpcData);
            }
            catch { payload.Text(" <payload-format-error>"); }
            return payload.ToString();
        }
    }
}
