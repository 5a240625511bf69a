/*
 * Harmony patches that tie the game's carry, backpack-pickup and input code to
 * PiggybackCarryRuntime. The start-carry prefix resolves the carrying character, can skip a
 * duplicate start, and passes the character to its postfix through __state. The pickup patch can
 * skip the original handler and only refresh carry weights, and the input patches clear a carried
 * local player's sampled input and block slot selection. Every patch first checks
 * PiggybackCarryPatchSafety.IsDisabled under its own label; on an exception it disables that label
 * and lets the game's original code run.
 */
namespace TelvaRen.Features.Player
{
    using Photon.Pun;
    using HarmonyLib;
    using UnityEngine;

    [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry", typeof(PhotonView))]
    internal static class PiggybackCarryRpcStartPatch
    {
        private static bool Prefix(CharacterCarrying __instance, PhotonView targetView, ref Character __state)
        {
            // __state is cleared first, so the postfix sees null on every early or failing path
            // and does nothing.
            __state = null;
            if (PiggybackCarryPatchSafety.IsDisabled("CharacterCarrying.RPCA_StartCarry prefix"))
            {
                return true;
            }

            try
            {
                __state = PiggybackCarryPatchSafety.ResolveCharacter(__instance);
                if (!__state)
                {
                    return true;
                }

                // Returning false makes Harmony skip the original RPCA_StartCarry, so a start the
                // runtime counts as a duplicate is not applied again.
                if (PiggybackCarryRuntime.ShouldSkipDuplicateStartCarry(__state, targetView))
                {
                    return false;
                }

                // Runs before the original applies the carry; OnStartCarryRpcApplied in the
                // postfix runs after it.
                PiggybackCarryRuntime.OnStartCarryRpcReceived(__state, targetView);
                return true;
            }
            catch (System.Exception exception)
            {
                // Clearing __state keeps the postfix from acting on a start that failed partway
                // through, and returning true lets the original RPC run as normal.
                __state = null;
                PiggybackCarryPatchSafety.Disable("CharacterCarrying.RPCA_StartCarry prefix", exception);
                return true;
            }
        }

        private static void Postfix(PhotonView targetView, Character __state)
        {
            // A null __state means the prefix found no character or failed; the postfix checks its
            // own label, so a failure here disables only the postfix.
            if (!__state || PiggybackCarryPatchSafety.IsDisabled("CharacterCarrying.RPCA_StartCarry postfix"))
            {
                return;
            }

            try
            {
                PiggybackCarryRuntime.OnStartCarryRpcApplied(__state, targetView);
            }
            catch (System.Exception exception)
            {
                PiggybackCarryPatchSafety.Disable("CharacterCarrying.RPCA_StartCarry postfix", exception);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted", typeof(byte))]
    internal static class PiggybackBackpackPickupAcceptedPatch
    {
        private static bool Prefix(CharacterItems __instance, byte slotID)
        {
            if (PiggybackCarryPatchSafety.IsDisabled("CharacterItems.OnPickupAccepted"))
            {
                return true;
            }

            try
            {
                Character character = PiggybackCarryPatchSafety.ResolveCharacter(__instance);
                // When there is no reason to preserve the carry, the original OnPickupAccepted
                // runs normally.
                if (!PiggybackCarryRuntime.ShouldPreserveCarryOnBackpackAccepted(character, slotID))
                {
                    return true;
                }

                // When the carry is preserved, carry weights are recomputed and returning false
                // skips the original handler for this slot.
                PiggybackCarryRuntime.RefreshCarryWeights(character);
                return false;
            }
            catch (System.Exception exception)
            {
                PiggybackCarryPatchSafety.Disable("CharacterItems.OnPickupAccepted", exception);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "Sample", typeof(bool))]
    internal static class PiggybackCarriedInputSamplePatch
    {
        private static void Postfix(CharacterInput __instance)
        {
            if (PiggybackCarryPatchSafety.IsDisabled("CharacterInput.Sample"))
            {
                return;
            }

            try
            {
                // Read the carried player's drop request before the input is cleared below.
                bool localDropRequested = PiggybackCarryRuntime.DidLocalCarriedRequestDrop(__instance);
                // Runs for every sampled input before the suppression check, so it does not depend
                // on whether the local player is being carried.
                PiggybackCarryRuntime.TryDropLocalCarriedByCarrierInput(__instance);

                if (!ShouldSuppress(__instance))
                {
                    return;
                }

                // The drop request read earlier is acted on only for an input that is being
                // suppressed, that is, while the local player is carried.
                if (localDropRequested)
                {
                    PiggybackCarryRuntime.TryDropLocalCarriedFromInput();
                }

                // Zeroes every movement, action, slot and scroll flag after the game's own Sample
                // has filled them, so this frame's sampled input carries no actions.
                __instance.movementInput = Vector2.zero;
                __instance.scrollInput = 0f;

                __instance.crouchIsPressed = false;
                __instance.crouchWasPressed = false;
                __instance.crouchToggleWasPressed = false;

                __instance.sprintWasPressed = false;
                __instance.sprintIsPressed = false;
                __instance.sprintToggleIsPressed = false;
                __instance.sprintToggleWasPressed = false;

                __instance.jumpWasPressed = false;
                __instance.jumpIsPressed = false;

                __instance.interactWasPressed = false;
                __instance.interactIsPressed = false;
                __instance.interactWasReleased = false;

                __instance.emoteIsPressed = false;

                __instance.dropWasPressed = false;
                __instance.dropIsPressed = false;
                __instance.dropWasReleased = false;

                __instance.usePrimaryWasPressed = false;
                __instance.usePrimaryIsPressed = false;
                __instance.usePrimaryWasReleased = false;

                __instance.useSecondaryWasPressed = false;
                __instance.useSecondaryIsPressed = false;
                __instance.useSecondaryWasReleased = false;

                __instance.pingWasPressed = false;

                __instance.selectBackpackWasPressed = false;
                __instance.scrollBackwardWasPressed = false;
                __instance.scrollForwardWasPressed = false;
                __instance.scrollBackwardIsPressed = false;
                __instance.scrollForwardIsPressed = false;
                __instance.selectSlotForwardWasPressed = false;
                __instance.selectSlotBackwardWasPressed = false;
                __instance.unselectSlotWasPressed = false;
            }
            catch (System.Exception exception)
            {
                PiggybackCarryPatchSafety.Disable("CharacterInput.Sample", exception);
            }
        }

        private static bool ShouldSuppress(CharacterInput input)
        {
            // Suppression applies only while the local character exists and the runtime reports it
            // carried and alive, and only to the local character's own input; if local.input is
            // missing, any sampled input is suppressed.
            Character local = Character.localCharacter;
            if (!local || !PiggybackCarryRuntime.IsLocalCarriedAlive())
            {
                return false;
            }

            return !local.input || local.input == input;
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "SelectSlotWasPressed", typeof(int))]
    internal static class PiggybackCarriedInputSelectSlotPatch
    {
        private static void Postfix(CharacterInput __instance, ref bool __result)
        {
            if (PiggybackCarryPatchSafety.IsDisabled("CharacterInput.SelectSlotWasPressed"))
            {
                return;
            }

            try
            {
                if (!ShouldAllow(__instance))
                {
                    __result = false;
                }
            }
            catch (System.Exception exception)
            {
                PiggybackCarryPatchSafety.Disable("CharacterInput.SelectSlotWasPressed", exception);
            }
        }

        private static bool ShouldAllow(CharacterInput input)
        {
            Character local = Character.localCharacter;
            if (!local || !PiggybackCarryRuntime.IsLocalCarriedAlive())
            {
                return true;
            }

            // This is the exact complement of ShouldSuppress in the sample patch, so slot hotkeys
            // report false on the same inputs whose other flags are cleared.
            return local.input && local.input != input;
        }
    }
}
