/*
 * Menu button that turns on the protection options, together with the Harmony patches that route
 * incoming Photon traffic and some local actions into the protection guards. Each blocking patch
 * is a Prefix that returns false to skip the patched method. On an exception it returns true so
 * the original still runs; patches with a _failureLogged flag log only their first failure.
 * Body-sync repair relies on BodySyncSenderPatch holding the sending player in a thread-static
 * field while a CharacterSyncData stream is read. Host takeover handling spans two calls: the
 * OnEvent postfix records a pending culprit and asks Photon to make the local player master again,
 * and OnMasterChanged reports the reclaim once that happens.
 */
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Self.Protections
{
    public sealed class EnableAllProtections : ButtonFeature
    {
        public EnableAllProtections()
        {
            Name = "Enable All";
            Description = "Enables protection detections, blocking, notifications, and normal log output. Text-chat announcements and host kicks stay off by default; blacklist adds stay off except the dedicated Cheaters auto-blacklist entry.";
            ButtonLabel = "Enable";
        }
        public override string KeybindId
        {
            get { return "TelvaRen.Features.Self.EnableAllProtections"; }
        }

        public override void Execute()
        {
            ProtectionSettings.EnableAll();
            NotificationSystem.Push("Protections", "All protections enabled.", NotificationKind.Success);
            ProtectionLog.Write("INFO", "Protections", "Enable All selected. Detection, blocking, notifications, and normal log output enabled; chat announcements and host kicks left disabled, only the dedicated Cheaters auto-blacklist entry keeps blacklist adds enabled.");
        }
    }

    /// <summary>
    /// Harmony prefix on CharacterAfflictions.AddStatus; returning false skips the original, and
    /// __result becomes what AddStatus returns to its caller.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class AntiModderCrabAfflictionPatch
    {
        private static bool Prefix(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, float amount, bool fromRPC, ref bool __result)
        {
            try
            {
                // Only positive Crab additions reach the guard; any other status, or an amount of
                // zero or less, runs the original untouched.
                if (statusType != CharacterAfflictions.STATUSTYPE.Crab || amount <= 0f) return true;
                if (!CrabAfflictionGuard.ShouldBlock(__instance, fromRPC)) return true;
                // A blocked addition reports false to the caller as well as being skipped.
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Photon.Pun.PhotonNetwork), "ExecuteRpc",
        new System.Type[] { typeof(ExitGames.Client.Photon.Hashtable), typeof(Photon.Realtime.Player) })]
    internal static class AntiModderIncomingRpcPatch
    {
        // Set after the first guard failure so later failures stop logging but still let the RPC
        // run.
        private static bool _failureLogged;

        // High priority makes Harmony run this prefix ahead of normal-priority prefixes on
        // ExecuteRpc.
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
        private static bool Prefix(ExitGames.Client.Photon.Hashtable rpcData, Photon.Realtime.Player sender)
        {
            // A true ShouldBlock result becomes false here, which stops Photon from executing the
            // incoming RPC.
            try { return !IncomingRpcGuard.ShouldBlock(rpcData, sender); }
            catch (System.Exception ex)
            {
                if (_failureLogged) return true;
                _failureLogged = true;
                Plugin.Log?.LogWarning("[RPC Protection] Incoming guard failed open: " + ex.GetBaseException().Message);
                return true;
            }
        }
    }

    /// <summary>
    /// These prefixes return void, so they never stop the original; they only tell IncomingRpcGuard
    /// about a local rescue-hook use or item drop before the method body runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class AntiModderLocalActionRelayPatch
    {
        [HarmonyLib.HarmonyPatch(typeof(RescueHook), "Fire")]
        [HarmonyLib.HarmonyPrefix]
        private static void RescueHookFirePrefix(RescueHook __instance)
        {
            IncomingRpcGuard.NoteLocalRescueHookUse(__instance);
        }

        /// <summary>
        /// Both the Fire and OnPrimaryFinishedCast entry points record the same local hook use.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(RescueHook), "OnPrimaryFinishedCast")]
        [HarmonyLib.HarmonyPrefix]
        private static void RescueHookFinishedCastPrefix(RescueHook __instance)
        {
            IncomingRpcGuard.NoteLocalRescueHookUse(__instance);
        }

        [HarmonyLib.HarmonyPatch(typeof(CharacterItems), "DoDropping")]
        [HarmonyLib.HarmonyPrefix]
        private static void CharacterItemsDroppingPrefix(CharacterItems __instance)
        {
            IncomingRpcGuard.NoteLocalInventoryMutation(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Photon.Pun.PhotonNetwork), "NetworkInstantiate",
        new System.Type[] { typeof(Photon.Pun.InstantiateParameters), typeof(bool), typeof(bool) })]
    internal static class AntiModderNetworkInstantiatePatch
    {
        private static bool _failureLogged;

        // Photon's InstantiateParameters arrive by ref but are only read here; the guard decides
        // from them and the instantiateEvent flag.
        private static bool Prefix(ref Photon.Pun.InstantiateParameters parameters,
            bool instantiateEvent, ref UnityEngine.GameObject __result)
        {
            try
            {
                if (!IncomingRpcGuard.ShouldBlockNetworkInstantiate(parameters, instantiateEvent))
                    return true;
                // A blocked instantiate skips Photon's method and hands the caller a null
                // GameObject instead of a spawned object.
                __result = null;
                return false;
            }
            catch (System.Exception ex)
            {
                if (_failureLogged) return true;
                _failureLogged = true;
                Plugin.Log?.LogWarning("[Instantiate Protection] Guard failed open: " + ex.GetBaseException().Message);
                return true;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Photon.Pun.PhotonNetwork), "OnEvent",
        new System.Type[] { typeof(ExitGames.Client.Photon.EventData) })]
    internal static class AntiModderPhotonDestroyPatch
    {
        private static bool _failureLogged;
        // High priority places this prefix ahead of normal-priority prefixes on
        // PhotonNetwork.OnEvent.
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
        private static bool Prefix(ExitGames.Client.Photon.EventData photonEvent)
        {
            try
            {
                // The checks run in a fixed order and the first one that matches drops the event,
                // so later guards never see it.
                if (IncomingRpcGuard.ShouldBlockPacketOverload(photonEvent)) return false;
                if (IncomingRpcGuard.ShouldBlockTimedOutSenderEvent(photonEvent)) return false;
                if (IncomingRpcGuard.ShouldBlockPhotonEvent(photonEvent)) return false;
                return !IncomingPhotonDestroyGuard.ShouldBlock(photonEvent);
            }
            catch (System.Exception ex)
            {
                if (_failureLogged) return true;
                _failureLogged = true;
                Plugin.Log?.LogWarning("[Photon Protection] Incoming event guard failed open: " + ex.GetBaseException().Message);
                return true;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Bugfix), "TryFindCharacterAndAttachBug")]
    internal static class AntiModderTickAttachPatch
    {
        private static bool Prefix(Bugfix __instance, int targetID)
        {
            // A true ShouldBlock result skips TryFindCharacterAndAttachBug; exceptions let the
            // attach proceed.
            try { return !TickAttachGuard.ShouldBlock(__instance, targetID); }
            catch { return true; }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterSyncer), "OnDataReceived")]
    internal static class BodySyncProtectionPatch
    {
        private static bool _failureLogged;
        /// <summary>
        /// Harmony injects the private m_character and RemoteValue fields through the
        /// triple-underscore parameters; data is by ref, so repairs reach the original method.
        /// </summary>
        private static void Prefix(Character ___m_character,
            ref CharacterSyncData data, ref Zorro.Core.Optionable<CharacterSyncData> ___RemoteValue)
        {
            // Non-null only while BodySyncSenderPatch is reading a stream on this thread; outside
            // that window the prefix does nothing.
            Photon.Realtime.Player sender = BodySyncSenderPatch.CurrentSender;
            // Only remote characters with a known remote sender are checked; the local character
            // and local or unknown senders pass through.
            if (!___m_character || ___m_character.IsLocal || sender == null || sender.IsLocal) return;
            try
            {
                // Any NaN or infinite component in a position, velocity, normal, look pair or
                // scalar marks the whole packet invalid.
                bool invalid = !Finite(data.hipLocation) || !Finite(data.groundPos) || !Finite(data.climbPos)
                    || !Finite(data.averageVelocity) || !Finite(data.groundNormal)
                    || !Unity.Mathematics.math.all(Unity.Mathematics.math.isfinite(data.lookValues))
                    || !Finite(data.sinceGrounded) || !Finite(data.ropePercent) || !Finite(data.stammina)
                    || !Finite(data.extraStammina) || !Finite(data.spectateZoom) || !Finite(data.isChargingThrow);
                Photon.Pun.PhotonView view = ___m_character.GetComponent<Photon.Pun.PhotonView>();
                bool changed = false;
                // Deny is only called when the packet is invalid, and the repair runs only when
                // ProtectionRuntime.Handle returns true.
                if (invalid && Deny("invalid_body_sync", "Invalid Body Sync", sender, view))
                {
                    // Non-finite positions fall back to the character's current Center, or the
                    // origin if Center itself is not finite.
                    UnityEngine.Vector3 replacement = ___m_character.Center;
                    if (!Finite(replacement)) replacement = UnityEngine.Vector3.zero;
                    // Each field keeps its value when finite; for example hipLocation (NaN, 1, 2)
                    // becomes Center while a finite groundPos stays as sent.
                    data.hipLocation = Finite(data.hipLocation) ? data.hipLocation : (Unity.Mathematics.float3)replacement;
                    data.groundPos = Finite(data.groundPos) ? data.groundPos : (Unity.Mathematics.float3)replacement;
                    data.climbPos = Finite(data.climbPos) ? data.climbPos : (Unity.Mathematics.float3)replacement;
                    data.averageVelocity = Finite(data.averageVelocity) ? data.averageVelocity : Unity.Mathematics.float3.zero;
                    // A bad ground normal becomes straight up, and a bad velocity or look pair
                    // becomes zero.
                    data.groundNormal = Finite(data.groundNormal) ? data.groundNormal : new Unity.Mathematics.float3(0f, 1f, 0f);
                    data.lookValues = Unity.Mathematics.math.all(Unity.Mathematics.math.isfinite(data.lookValues))
                        ? data.lookValues : Unity.Mathematics.float2.zero;
                    // Clean turns any NaN or infinite scalar into 0 and keeps finite ones.
                    data.sinceGrounded = Clean(data.sinceGrounded);
                    data.ropePercent = Clean(data.ropePercent);
                    data.stammina = Clean(data.stammina);
                    data.extraStammina = Clean(data.extraStammina);
                    data.spectateZoom = Clean(data.spectateZoom);
                    data.isChargingThrow = Clean(data.isChargingThrow);
                    changed = true;
                }
                // Non-bot characters whose hip sits below y = -5000 are treated as hidden; the
                // body is moved to the climb point when climbing, otherwise one unit above
                // groundPos.
                if (!___m_character.isBot && data.hipLocation.y < -5000f && Deny("hidden_body_sync", "Hidden Body", sender, view))
                {
                    Unity.Mathematics.float3 safe = data.isClimbing ? data.climbPos : data.groundPos + new Unity.Mathematics.float3(0f, 1f, 0f);
                    // The move is skipped when the fallback is itself not finite or also below
                    // -5000; groundPos.y = -6000 gives -5999 and leaves the hip unchanged.
                    if (Finite(safe) && safe.y >= -5000f)
                    {
                        data.hipLocation = safe;
                        changed = true;
                    }
                }
                // When anything was repaired, the repaired struct is also written into
                // RemoteValue, alongside the ref parameter.
                if (changed) ___RemoteValue = Zorro.Core.Optionable<CharacterSyncData>.Some(data);
            }
            catch (System.Exception ex)
            {
                if (_failureLogged) return;
                _failureLogged = true;
                Plugin.Log?.LogWarning("[Body Sync Protection] Repair failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Resolves attribution for the sending actor, marks it as denied, and returns
        /// ProtectionRuntime.Handle's verdict, which gates the repair in Prefix.
        /// </summary>
        private static bool Deny(string entry, string name, Photon.Realtime.Player sender, Photon.Pun.PhotonView view)
        {
            TelvaRen.Runtime.Network.RpcAttribution attribution = TelvaRen.Runtime.Network.RpcSenderContext.ResolveEventActor(sender.ActorNumber,
                sender, view, "CharacterSyncData", 0);
            TelvaRen.Runtime.Network.RpcSenderContext.SetValidation(attribution, TelvaRen.Runtime.Network.RpcValidationOutcome.Denied,
                "blocked invalid body data");
            return ProtectionRuntime.Handle(entry, name, sender, view, "CharacterSyncData", null, false, false, attribution,
                "blocked invalid body data");
        }
        private static bool Finite(Unity.Mathematics.float3 value)
        {
            return Unity.Mathematics.math.all(Unity.Mathematics.math.isfinite(value));
        }
        private static bool Finite(float value) { return SyncPayloadValidation.IsFinite(value); }
        private static float Clean(float value) { return Finite(value) ? value : 0f; }
    }

    [HarmonyLib.HarmonyPatch(typeof(PhotonBinaryStreamSerializer<CharacterSyncData>), "OnPhotonSerializeView")]
    internal static class BodySyncSenderPatch
    {
        /// <summary>
        /// ThreadStatic gives each thread its own sender, so a read on one thread cannot leak its
        /// sender into another.
        /// </summary>
        [System.ThreadStatic]
        internal static Photon.Realtime.Player CurrentSender;

        private static void Prefix(Photon.Pun.PhotonStream stream,
            ref Photon.Pun.PhotonMessageInfo info, ref Photon.Realtime.Player __state)
        {
            // The previous value goes into __state so a nested serialize call restores it
            // afterwards; writes store null, so outgoing data is never checked.
            __state = CurrentSender;
            CurrentSender = stream.IsWriting ? null : info.Sender;
        }

        /// <summary>
        /// Harmony runs the finalizer even when the original throws; returning the same exception
        /// rethrows it after the sender is restored.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, Photon.Realtime.Player __state)
        {
            CurrentSender = __state;
            return __exception;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Photon.Realtime.LoadBalancingClient), "OnEvent",
        new System.Type[] { typeof(ExitGames.Client.Photon.EventData) })]
    internal static class HostTakeoverProtectionPatch
    {
        private static bool _failureLogged;
        // Pending state describing one detected takeover, held until OnMasterChanged confirms the
        // reclaim or the attempt fails.
        private static Photon.Realtime.Room _pendingRoom;
        private static Photon.Realtime.Player _pendingSender;
        private static TelvaRen.Runtime.Network.RpcAttribution _pendingAttribution;
        // Deadline in unscaled time, so a changed time scale does not stretch or shrink the
        // ten-second window.
        private static float _pendingUntil;

        public static void Reset()
        {
            _pendingRoom = null;
            _pendingSender = null;
            _pendingAttribution = null;
            _pendingUntil = 0f;
        }

        public static void OnMasterChanged(Photon.Realtime.Player newMaster)
        {
            // Acts only when the local player has just become master and a takeover is pending.
            if (newMaster == null || !newMaster.IsLocal || _pendingSender == null) return;
            Photon.Realtime.Player culprit = _pendingSender;
            TelvaRen.Runtime.Network.RpcAttribution attribution = _pendingAttribution;
            // The reclaim counts only in the same room, before the deadline, while the culprit is
            // still in that room.
            bool valid = ReferenceEquals(_pendingRoom, Photon.Pun.PhotonNetwork.CurrentRoom)
                && UnityEngine.Time.unscaledTime < _pendingUntil
                && object.Equals(Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(culprit.ActorNumber, false), culprit);
            // Pending state is cleared before reporting, so a second master change cannot report
            // the same takeover again.
            Reset();
            if (valid)
                ProtectionRuntime.Handle("host_takeover", "Host Reclaimed", culprit, null, "HostTakeover",
                    "Photon acknowledged host reclaim", true, true, attribution,
                    "prevented unauthorized host transfer");
        }

        private static void Prefix(Photon.Realtime.LoadBalancingClient __instance,
            ExitGames.Client.Photon.EventData photonEvent, ref int __state)
        {
            // Only events on PUN's own client with code 253 are watched, and only while the local
            // player is master in a room.
            if (!ReferenceEquals(__instance, Photon.Pun.PhotonNetwork.NetworkingClient)
                || photonEvent?.Code != 253 || !Photon.Pun.PhotonNetwork.InRoom
                || !Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                return;
            }
            // Stores the local actor number for the postfix; ineligible events leave __state at 0,
            // which the postfix treats as nothing to check.
            __state = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
        }

        private static void Postfix(ExitGames.Client.Photon.EventData photonEvent, int __state)
        {
            // Continues only if a remote sender sent the event and the local player lost master
            // status because of it.
            if (__state <= 0 || !Photon.Pun.PhotonNetwork.InRoom || photonEvent.Sender <= 0
                || photonEvent.Sender == __state || Photon.Pun.PhotonNetwork.IsMasterClient) return;
            try
            {
                ExitGames.Client.Photon.Hashtable parameters =
                    photonEvent.Parameters[(byte)251]
                        as ExitGames.Client.Photon.Hashtable;
                // Key 248 of the properties at parameter 251 must hold an int that differs from
                // the local actor and matches the room's current MasterClientId.
                if (parameters == null
                    || !(parameters[(byte)248] is int newMaster)
                    || newMaster == __state
                    || Photon.Pun.PhotonNetwork.CurrentRoom.MasterClientId != newMaster) return;
                Photon.Realtime.Player previousMaster = Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(__state, false);
                Photon.Realtime.Player sender = Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(photonEvent.Sender, false);
                // The previous master here is the local player, who must still be active; a
                // missing or local sender is ignored.
                if (previousMaster == null || previousMaster.IsInactive || sender == null || sender.IsLocal) return;
                TelvaRen.Runtime.Network.RpcAttribution attribution = TelvaRen.Runtime.Network.RpcSenderContext.ResolvePhotonEvent(
                    photonEvent, null, "HostTakeover");
                TelvaRen.Runtime.Network.RpcSenderContext.SetValidation(attribution, TelvaRen.Runtime.Network.RpcValidationOutcome.Denied,
                    "blocked unauthorized host change without the previous master's transfer");
                // When Handle returns false the takeover is only recorded through attribution, and
                // no reclaim is attempted.
                if (!ProtectionRuntime.Handle("host_takeover", "Host Takeover", sender, null, "HostTakeover",
                    "previousMaster=" + __state + " newMaster=" + newMaster, true, false, attribution,
                    "prevented unauthorized host transfer"))
                    return;
                _pendingRoom = Photon.Pun.PhotonNetwork.CurrentRoom;
                _pendingSender = sender;
                _pendingAttribution = attribution;
                // The reclaim must be confirmed by OnMasterChanged within 10 seconds of this
                // request.
                _pendingUntil = UnityEngine.Time.unscaledTime + 10f;
                // If Photon refuses the request, pending state is cleared at once so a later
                // master change is not mistaken for the reclaim.
                if (!Photon.Pun.PhotonNetwork.SetMasterClient(Photon.Pun.PhotonNetwork.LocalPlayer))
                {
                    Reset();
                    ProtectionRuntime.Warning("host_takeover", "Photon refused the host reclaim request.");
                }
            }
            catch (System.Exception ex)
            {
                if (_failureLogged) return;
                _failureLogged = true;
                Plugin.Log?.LogWarning("[Host Protection] Takeover check failed: " + ex.GetBaseException().Message);
            }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class PickupRequestTrackingPatch
    {
        /// <summary>
        /// Targets both PhotonView.RPC overloads, by RpcTarget and by Player, so every outgoing RPC
        /// name is seen.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.Method(typeof(Photon.Pun.PhotonView), "RPC",
                new System.Type[] { typeof(string), typeof(Photon.Pun.RpcTarget), typeof(object[]) });
            yield return HarmonyLib.AccessTools.Method(typeof(Photon.Pun.PhotonView), "RPC",
                new System.Type[] { typeof(string), typeof(Photon.Realtime.Player), typeof(object[]) });
        }

        /// <summary>
        /// Harmony binds methodName by parameter name; the void prefix never stops the call.
        /// </summary>
        private static void Prefix(string methodName)
        {
            PickupRequestProtection.NoteOutgoing(methodName);
        }
    }
}
