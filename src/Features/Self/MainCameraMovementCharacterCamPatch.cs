/*
 * Moves the camera anchor and offset for the local character while Display Full Body is active. A
 * transpiler replaces the single call to Character.GetBodypart in CharacterCam with
 * CameraBodypart. CameraBodypart asks for the spine for the local character and passes the
 * original part through in every other case. A GetHeadOffset postfix replaces the offset with the
 * forward offset, or zero while climbing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TelvaRen.Core;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self
{
    [HarmonyPatch(typeof(MainCameraMovement), nameof(MainCameraMovement.CharacterCam))]
    internal static class MainCameraMovementCharacterCamPatch
    {
        /// <summary>
        /// A delegate to GetBodypart, so CameraBodypart can call it with whichever part it chooses.
        /// </summary>
        private static readonly Func<Character, BodypartType, Bodypart> GetBodypart =
            AccessTools.MethodDelegate<Func<Character, BodypartType, Bodypart>>(
                AccessTools.Method(
                    typeof(Character),
                    "GetBodypart",
                    new[] { typeof(BodypartType) }));

        // Anchors the local character's camera to the spine while the feature is active.
        private static Bodypart CameraBodypart(Character character, BodypartType native) =>
            GetBodypart(
                character,
                DisplayFullBody.Active && SelfPatchHelpers.IsLocal(character)
                    ? BodypartType.Spine
                    : native);

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo native = AccessTools.Method(
                typeof(Character),
                "GetBodypart",
                new[] { typeof(BodypartType) });

            MethodInfo replacement = AccessTools.Method(
                typeof(MainCameraMovementCharacterCamPatch),
                nameof(CameraBodypart));

            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(native))
                {
                    // The replacement is static and takes the character as its first argument,
                    // matching the instance call's stack (the character, then the part). Only the
                    // opcode and target change.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    matches++;
                }
                yield return instruction;
            }

            // Runs after every instruction has been yielded. Unless exactly one call was replaced,
            // an exception is thrown while Harmony enumerates the result, so the patch is not
            // applied.
            if (matches != 1)
                throw new InvalidOperationException(
                    "Native ragdoll camera anchor changed.");
        }
    }

    // Moves the first-person camera forward of the body, except while climbing.
    [HarmonyPatch(typeof(MainCameraMovement), nameof(MainCameraMovement.GetHeadOffset))]
    internal static class MainCameraMovementGetHeadOffsetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result)
        {
            if (!TelvaRen.Features.Self.DisplayFullBody.Active)
                return;

            Character localCharacter = Character.localCharacter;
            if (!localCharacter || !localCharacter.data)
                return;

            __result = localCharacter.data.isClimbing
                ? 0f
                : TelvaRen.Features.Self.DisplayFullBody.CameraForwardOffset;
        }
    }
}
