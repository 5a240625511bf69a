/*
 * Three hook groups feed BigGhostRuntime. Character death, warp and fall methods end the ghost
 * session while the runtime reports the character as controlled. CharacterItems.Update is skipped
 * whenever the runtime says item updates should be blocked. GhostBall's Update and FixedUpdate are
 * skipped for the ghost visual the runtime owns.
 */
using HarmonyLib;
using Peak;
using TelvaRen.Runtime.Self;

namespace TelvaRen.Patches.Self
{
    [HarmonyPatch]
    internal static class BigGhostCharacterLifecyclePatch
    {
        /// <summary>
        /// Resolves each name separately and yields only the methods that exist, so a missing name
        /// is skipped instead of failing the whole patch; one Prefix serves them all.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] names =
            {
                "WarpPlayer", "WarpPlayerRPC", "RPCA_Die", "RPCA_SetDead",
                "RPCA_PassOut", "RPCA_Fall", "DieInstantly", "HandleDeath"
            };
            foreach (string name in names)
            {
                System.Reflection.MethodInfo method =
                    AccessTools.Method(typeof(Character), name);
                if (method != null)
                    yield return method;
            }
        }

        private static void Prefix(
            Character __instance, System.Reflection.MethodBase __originalMethod)
        {
            if (BigGhostRuntime.IsControlledCharacter(__instance))
                BigGhostRuntime.Exit(__originalMethod?.Name ?? "the character state change");
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "Update")]
    internal static class BigGhostItemUpdatePatch
    {
        private static bool Prefix(CharacterItems __instance)
        {
            // Returning false from a Harmony prefix skips the original Update for that frame.
            return !BigGhostRuntime.ShouldBlockItemUpdate(__instance);
        }
    }

    [HarmonyPatch]
    internal static class BigGhostVisualUpdatePatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Reflection.MethodInfo update =
                AccessTools.Method(typeof(GhostBall), "Update");
            System.Reflection.MethodInfo fixedUpdate =
                AccessTools.Method(typeof(GhostBall), "FixedUpdate");
            if (update != null)
                yield return update;
            if (fixedUpdate != null)
                yield return fixedUpdate;
        }

        private static bool Prefix(GhostBall __instance)
        {
            // Skips GhostBall's own Update or FixedUpdate only for the visual the runtime owns;
            // other ghost visuals run normally.
            return !BigGhostRuntime.IsOwnedGhostVisual(__instance);
        }
    }
}
