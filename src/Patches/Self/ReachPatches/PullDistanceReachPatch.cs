/*
 * When the PullDistance menu flag is on, the Reach prefix lets PullDistanceRuntime handle reaching
 * and skips the game's Reach if the runtime reports it ran. A FixedUpdate postfix also runs the
 * runtime's climbing reach. When the flag is off or the runtime throws, the game behaves as
 * vanilla.
 */
using HarmonyLib;
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.Features;
using TelvaRen.Features.Self;

namespace TelvaRen.Patches.Self.ReachPatches
{
    [HarmonyPatch]
    internal static class PullDistanceReachPatch
    {
        /// <summary>
        /// Shared by both hooks, so after one warning from either, all later failures are silent.
        /// </summary>
        private static bool _loggedFailure;

        [HarmonyPatch(typeof(CharacterGrabbing), "Reach")]
        [HarmonyPrefix]
        private static bool ReachPrefix(Character ___character)
        {
            if (!MenuFeatures.PullDistance)
                return true;
            try
            {
                // TryRunReach returning true makes the prefix return false, which skips the game's
                // Reach.
                return !PullDistanceRuntime.TryRunReach(___character);
            }
            catch (System.Exception ex)
            {
                if (_loggedFailure)
                    return true;
                _loggedFailure = true;
                Debug.LogWarning($"[TelvaRen] {nameof(PullDistanceReachPatch)}.Reach threw; falling back to vanilla. {ex}");
                return true;
            }
        }

        [HarmonyPatch(typeof(CharacterGrabbing), "FixedUpdate")]
        [HarmonyPostfix]
        private static void FixedUpdatePostfix(Character ___character)
        {
            if (!MenuFeatures.PullDistance)
                return;
            try
            {
                PullDistanceRuntime.TryRunClimbingReach(___character);
            }
            catch (System.Exception ex)
            {
                if (_loggedFailure)
                    return;
                _loggedFailure = true;
                Debug.LogWarning($"[TelvaRen] {nameof(PullDistanceReachPatch)}.FixedUpdate threw; continuing vanilla FixedUpdate. {ex}");
            }
        }
    }
}
