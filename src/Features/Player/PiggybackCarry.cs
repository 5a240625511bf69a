/*
 * Starts and ends piggyback carries between players through RPCs, and patches the game's carry and
 * input code to keep them consistent. TryStart validates both characters, permissions and
 * cooldowns. If the passenger is 8 or more units away, it warps them first and queues a coroutine
 * that retries TryStart once they arrive, or gives up after 12 seconds. Otherwise it sends
 * RPCA_StartCarry to all clients, where a Harmony prefix drops calls on inconsistent state.
 * Further patches keep a fully passed-out or live carried player attached, clear a stale carried
 * flag, and block the carried local player's input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Realtime;
using Photon.Pun;
using UnityEngine;
using TelvaRen.Core;

namespace TelvaRen.Features.Player
{
    internal static class PiggybackCarryRuntime
    {
        /// <summary>
        /// Cooldown for starting carries, in unscaled time.
        /// </summary>
        private static float _nextActionAt;
        /// <summary>
        /// Cooldown between drop requests, in unscaled time.
        /// </summary>
        private static float _nextDropAt;
        /// <summary>
        /// Deadline of a queued carry, in realtimeSinceStartup. Zero means none is pending. It uses
        /// a different clock from the two cooldowns.
        /// </summary>
        private static float _teleportPendingUntil;

        /// <summary>
        /// Each check assigns its message before testing, so a false return carries the matching
        /// error. Success sets error to null. True means either that the RPC was sent or that a
        /// warp was queued.
        /// </summary>
        internal static bool TryStart(Character carrier, Character passenger, out string error)
        {
            error = "You are not in a room.";
            if (!PhotonNetwork.InRoom) return false;
            error = "Carrier or passenger was not found.";
            if (!carrier || !passenger || !carrier.data || !passenger.data) return false;
            error = "A player cannot carry themselves.";
            if (carrier == passenger) return false;
            error = "The carrier must be alive, awake, and free to carry.";
            if (carrier.data.dead || carrier.IsGhost || carrier.data.passedOut || carrier.data.fullyPassedOut
                || carrier.data.isCarried || carrier.data.carrier || carrier.data.isClimbingAnything)
                return false;
            error = "The passenger must be alive and not climbing or carrying another player.";
            if (passenger.data.dead || passenger.IsGhost || passenger.data.isClimbingAnything || passenger.data.carriedPlayer)
                return false;
            error = "One of these players is already in a carry.";
            if (carrier.data.carriedPlayer || passenger.data.carrier || passenger.data.isCarried) return false;
            PhotonView carrierView = carrier.refs?.view;
            PhotonView passengerView = passenger.refs?.view;
            error = "A connected character PhotonView was not found.";
            if (!carrierView || !passengerView || carrierView.Owner == null || passengerView.Owner == null
                || carrierView.Owner.IsInactive || passengerView.Owner.IsInactive
                || !carrier.refs.carriying || !passenger.refs.carriying)
                return false;
            error = "Only a carry participant or the host can start this carry.";
            // The local client must own the carrier's or the passenger's PhotonView, or be the
            // master client.
            if (!carrierView.IsMine && !passengerView.IsMine && !PhotonNetwork.IsMasterClient)
                return false;
            error = "Please wait before starting another carry.";
            // A queued carry blocks every new one until it ends or its 12 s deadline passes, not only
            // this pair.
            if (Time.realtimeSinceStartup < _teleportPendingUntil || Time.unscaledTime < _nextActionAt
                || Features.Game.GameActions.IsTeleportPending(passenger))
                return false;
            // 64 is 8 units squared. For example, a passenger 10 units away gives 100 >= 64 and is
            // warped first.
            if ((passenger.Center - carrier.Center).sqrMagnitude >= 64f)
            {
                if (!Features.Game.GameActions.WarpCharacter(passenger, carrier.Center))
                {
                    error = "The passenger could not be teleported to you.";
                    return false;
                }
                // Returns true even though the carry has not started yet. A later failure is
                // reported by notification from CarryAfterTeleport.
                _teleportPendingUntil = Time.realtimeSinceStartup + 12f;
                carrier.StartCoroutine(CarryAfterTeleport(carrier, passenger));
                error = null;
                return true;
            }
            // Only the carrier's owner clears the carrier's equipped slot before the RPC is sent.
            if (carrierView.IsMine && carrier.refs.items)
                carrier.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
            // AllViaServer runs RPCA_StartCarry on every client, including this one, and each run
            // passes through PiggybackCarryStartPatch.
            if (!Features.Actions.ActionRpc.Try(carrierView, RpcTarget.AllViaServer,
                "RPCA_StartCarry", new object[] { passengerView }))
            {
                error = "The carry RPC could not be sent.";
                return false;
            }
            // The start cooldown is set only on the immediate-RPC path.
            _nextActionAt = Time.unscaledTime + 0.25f;
            error = null;
            return true;
        }

        /// <summary>
        /// Captures the room, both views and their owners, and aborts silently if any of them
        /// change. It clears the shared pending deadline only while it still holds this coroutine's
        /// value.
        /// </summary>
        private static IEnumerator CarryAfterTeleport(Character carrier, Character passenger)
        {
            float deadline = _teleportPendingUntil;
            Room room = PhotonNetwork.CurrentRoom;
            PhotonView carrierView = carrier.refs?.view;
            PhotonView passengerView = passenger.refs?.view;
            Photon.Realtime.Player carrierOwner = carrierView ? carrierView.Owner : null;
            Photon.Realtime.Player passengerOwner = passengerView ? passengerView.Owner : null;
            try
            {
                while (true)
                {
                    // Yields first, so the checks begin on the frame after the warp was requested.
                    yield return null;
                    if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom != room
                        || !carrier || !passenger || !carrierView || !passengerView
                        || carrier.refs?.view != carrierView || passenger.refs?.view != passengerView
                        || carrierView.Owner != carrierOwner || passengerView.Owner != passengerOwner)
                        yield break;
                    if (!Features.Game.GameActions.IsTeleportPending(passenger)
                        && (passenger.Center - carrier.Center).sqrMagnitude < 64f)
                    {
                        // Cleared before calling TryStart, since a still-set deadline would make
                        // TryStart reject this queued carry with "Please wait".
                        if (_teleportPendingUntil == deadline) _teleportPendingUntil = 0f;
                        // Repeats every validation. The positions were just checked to be under 8
                        // units, so TryStart takes the RPC path rather than warping again.
                        if (!TryStart(carrier, passenger, out string queuedError))
                            Features.Actions.ActionFeedback.NotifyWarning("Carry Failed", queuedError);
                        yield break;
                    }
                    // Tested after the arrival check, so an arrival on the deadline frame still
                    // starts the carry.
                    if (Time.realtimeSinceStartup >= deadline) break;
                }
                Features.Actions.ActionFeedback.NotifyWarning("Carry Failed",
                    "The passenger did not finish teleporting and recovering their items.");
            }
            finally
            {
                // Covers the timeout path and every yield break, so the wait cannot outlast those
                // exits.
                if (_teleportPendingUntil == deadline) _teleportPendingUntil = 0f;
            }
        }

        /// <summary>
        /// True only when the local character exists, is not dead or fully passed out, is flagged
        /// as carried and has a carrier reference.
        /// </summary>
        public static bool IsLocalCarriedAlive()
        {
            Character local = Character.localCharacter;
            return local && local.data && !local.data.dead && !local.data.fullyPassedOut
                && local.data.isCarried && local.data.carrier;
        }

        /// <summary>
        /// Works from either side. A local character with a carrier is the passenger; otherwise the
        /// local character is treated as the carrier of its carried player. Every failure before
        /// the RPC keeps the message "You are not in a carry."
        /// </summary>
        public static bool TryManualDismount(out string message)
        {
            Character local = Character.localCharacter;
            message = "You are not in a carry.";
            if (!PhotonNetwork.InRoom || !local || !local.data || Time.unscaledTime < _nextDropAt)
                return false;
            Character carrier = local.data.carrier ? local.data.carrier : local;
            Character passenger = local.data.carrier ? local : local.data.carriedPlayer;
            PhotonView carrierView = carrier ? carrier.refs?.view : null;
            PhotonView passengerView = passenger ? passenger.refs?.view : null;
            // The local client must own one of the two views. A missing passenger leaves
            // passengerView null and fails here.
            if (!carrierView || !passengerView || (!carrierView.IsMine && !passengerView.IsMine))
                return false;
            if (!Features.Actions.ActionRpc.Try(carrierView, RpcTarget.AllViaServer,
                "RPCA_Drop", new object[] { passengerView }))
            {
                message = "The drop RPC could not be sent.";
                return false;
            }
            // Throttles repeated requests, such as a held dismount key feeding TryManualDismount
            // every frame.
            _nextDropAt = Time.unscaledTime + 0.25f;
            message = "Dismount requested.";
            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterCarrying), "Update")]
    internal static class PiggybackCarryUpdatePatch
    {
        /// <summary>
        /// Substitutes for the native fully-passed-out check. It keeps the original condition and
        /// also keeps a living carried player with a carrier attached.
        /// </summary>
        internal static bool CanRemainCarried(CharacterData data)
        {
            return data.fullyPassedOut || (data.isCarried && data.carrier && !data.dead);
        }

        /// <summary>
        /// Requires exactly two loads of fullyPassedOut and throws otherwise, so a changed Update
        /// aborts the patch. Only the first load is rewritten. ldfld and the static call both
        /// consume the CharacterData reference and push a bool, so the stack shape is unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo passedOut = AccessTools.Field(typeof(CharacterData), nameof(CharacterData.fullyPassedOut));
            MethodInfo replacement = AccessTools.Method(typeof(PiggybackCarryUpdatePatch),
                nameof(CanRemainCarried));
            int matches = 0;
            foreach (CodeInstruction instruction in code)
                if (instruction.LoadsField(passedOut)) matches++;
            if (matches != 2)
                throw new InvalidOperationException(
                    "Native carry drop checks changed; leaving Update unpatched.");
            bool replaced = false;
            foreach (CodeInstruction instruction in code)
            {
                if (!replaced && instruction.LoadsField(passedOut))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced = true;
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry",
        new Type[] { typeof(PhotonView) })]
    internal static class PiggybackCarryStartPatch
    {
        // Returning false skips the native handler on this client. It requires two distinct
        // characters that are not already linked to any carry, a carrier that is not dead or fully
        // passed out, and a passenger that is not dead. A passed-out passenger is allowed.
        private static bool Prefix(CharacterCarrying __instance, PhotonView targetView)
        {
            Character carrier = __instance.GetComponent<Character>();
            Character passenger = targetView ? targetView.GetComponent<Character>() : null;
            return carrier && passenger && carrier != passenger && carrier.data && passenger.data
                && !carrier.data.carriedPlayer && !carrier.data.carrier && !carrier.data.isCarried
                && !passenger.data.carrier && !passenger.data.isCarried && !passenger.data.carriedPlayer
                && !carrier.data.dead && !carrier.data.fullyPassedOut && !passenger.data.dead;
        }
    }

    [HarmonyPatch(typeof(CharacterCarrying), "RPCA_Drop",
        new Type[] { typeof(PhotonView) })]
    internal static class PiggybackCarryDropPatch
    {
        // Runs the native drop only when the pair is linked in at least one direction and neither
        // side is linked to someone else. For example, a carrier holding another player X makes a
        // drop for this passenger a no-op.
        private static bool Prefix(CharacterCarrying __instance, PhotonView targetView)
        {
            Character carrier = __instance.GetComponent<Character>();
            Character passenger = targetView ? targetView.GetComponent<Character>() : null;
            return carrier && passenger && carrier.data && passenger.data
                && (!carrier.data.carriedPlayer || carrier.data.carriedPlayer == passenger)
                && (!passenger.data.carrier || passenger.data.carrier == carrier)
                && (carrier.data.carriedPlayer == passenger || passenger.data.carrier == carrier);
        }
    }

    [HarmonyPatch(typeof(CharacterCarrying), "CarrierGone")]
    internal static class PiggybackCarrierGonePatch
    {
        /// <summary>
        /// After the native handler, a character left with no carrier has isCarried cleared.
        /// TryStart and IsLocalCarriedAlive read that flag.
        /// </summary>
        private static void Postfix(CharacterCarrying __instance)
        {
            Character carrier = __instance.GetComponent<Character>();
            if (carrier && carrier.data && !carrier.data.carrier)
                carrier.data.isCarried = false;
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "Sample", new Type[] { typeof(bool) })]
    internal static class PiggybackCarriedInputPatch
    {
        // Acts only on the local character's input while it is carried and alive. Jump, crouch,
        // crouch toggle and drop are read before clearing and turned into a dismount request. Then
        // movement and every action flag are zeroed, so the passenger cannot move, interact or use
        // items.
        private static void Postfix(CharacterInput __instance)
        {
            Character local = Character.localCharacter;
            if (!local || local.input != __instance || !PiggybackCarryRuntime.IsLocalCarriedAlive()) return;
            if (__instance.jumpWasPressed || __instance.crouchWasPressed || __instance.crouchToggleWasPressed || __instance.dropWasPressed)
                PiggybackCarryRuntime.TryManualDismount(out _);
            __instance.movementInput = Vector2.zero;
            __instance.jumpWasPressed = __instance.jumpIsPressed = false;
            __instance.crouchWasPressed = __instance.crouchIsPressed = false;
            __instance.crouchToggleWasPressed = false;
            __instance.interactWasPressed = __instance.interactIsPressed = false;
            __instance.dropWasPressed = __instance.dropIsPressed = false;
            __instance.sprintWasPressed = __instance.sprintIsPressed = false;
            __instance.sprintToggleWasPressed = __instance.sprintToggleIsPressed = false;
            __instance.usePrimaryWasPressed = __instance.usePrimaryIsPressed = false;
            __instance.useSecondaryWasPressed = __instance.useSecondaryIsPressed = false;
            __instance.selectBackpackWasPressed = false;
            __instance.scrollBackwardWasPressed = __instance.scrollForwardWasPressed = false;
            __instance.selectSlotForwardWasPressed = __instance.selectSlotBackwardWasPressed = false;
            __instance.unselectSlotWasPressed = __instance.emoteIsPressed = false;
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "SelectSlotWasPressed", new Type[] { typeof(int) })]
    internal static class PiggybackCarriedSlotPatch
    {
        // SelectSlotWasPressed is a separate query from the sampled flags, so slot selection is
        // forced false here as well.
        private static void Postfix(CharacterInput __instance, ref bool __result)
        {
            Character local = Character.localCharacter;
            if (local && local.input == __instance && PiggybackCarryRuntime.IsLocalCarriedAlive())
                __result = false;
        }
    }
}
