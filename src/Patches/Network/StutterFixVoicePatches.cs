/*
 * Harmony patches on CharacterVoiceHandler that only change anything while
 * StutterFixRuntime.Enabled is set. The asynchronous check hands its work to
 * StutterFixRuntime.WaitForVoiceData. The synchronous check is skipped for a null player, and its
 * casts to string stop throwing on non-string values. Start registers each handler with the
 * runtime, and OnDisable or OnDestroy removes it, so the runtime's handlers follow their lifetime.
 * With the flag off, every patch falls through to the game's own code.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using TelvaRen.Runtime.Network;
using HarmonyLib;
using Photon.Realtime;

namespace TelvaRen.Patches.Network
{
    using Player = Photon.Realtime.Player;

    [HarmonyPatch]
    // Leaves the game's own voice cleanup running and only swaps the
    // asynchronous communication check for the runtime's waiting routine.
    internal static class StutterFixVoicePatches
    {
        [HarmonyPatch(
            typeof(CharacterVoiceHandler),
            "CheckCommunicationWithUser")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> SafeUserId(
            IEnumerable<CodeInstruction> instructions)
        {
            // Each castclass to string is rewritten in place into a call to ReadUserId, and every
            // other instruction passes through untouched. The call takes the same object off the
            // stack and leaves a string, so the stack shape stays the same.
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Castclass &&
                    Equals(instruction.operand, typeof(string)))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(StutterFixVoicePatches),
                        nameof(ReadUserId));
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// This is checked at run time rather than at patch time, so turning the fix off later
        /// brings back the original cast and its InvalidCastException. With the fix on, a
        /// non-string value yields null.
        /// </summary>
        private static string ReadUserId(object value)
        {
            if (!StutterFixRuntime.Enabled)
            {
                return (string)value;
            }

            return value as string;
        }

        [HarmonyPatch(
            typeof(CharacterVoiceHandler),
            "AsyncCheckCommunicationWithUser")]
        [HarmonyPrefix]
        private static bool WaitForData(
            CharacterVoiceHandler __instance,
            Player p,
            ref IEnumerator __result)
        {
            if (!StutterFixRuntime.Enabled)
            {
                return true;
            }

            // Returning false skips the game's method, so the caller runs the enumerator from the
            // runtime instead of the original one.
            __result = StutterFixRuntime.WaitForVoiceData(__instance, p);
            return false;
        }

        [HarmonyPatch(
            typeof(CharacterVoiceHandler),
            "CheckCommunicationWithUser")]
        [HarmonyPrefix]
        private static bool CheckPlayer(Player p)
        {
            // With the fix on, a null player skips the original check entirely. With it off, this
            // always returns true.
            return !StutterFixRuntime.Enabled || p != null;
        }

        [HarmonyPatch(typeof(CharacterVoiceHandler), "Start")]
        [HarmonyPostfix]
        private static void Bind(CharacterVoiceHandler __instance)
        {
            StutterFixRuntime.RegisterVoiceHandler(__instance);
        }

        /// <summary>
        /// Both hooks are patched, so a handler that is disabled and later destroyed is passed to
        /// ForgetVoiceHandler twice.
        /// </summary>
        [HarmonyPatch(typeof(CharacterVoiceHandler), "OnDestroy")]
        [HarmonyPrefix]
        private static void Forget(CharacterVoiceHandler __instance)
        {
            StutterFixRuntime.ForgetVoiceHandler(__instance);
        }

        // Harmony keeps one target per patch method, so OnDisable has its own.
        [HarmonyPatch(typeof(CharacterVoiceHandler), "OnDisable")]
        [HarmonyPrefix]
        private static void ForgetOnDisable(CharacterVoiceHandler __instance) => Forget(__instance);
    }
}
