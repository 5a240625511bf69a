/*
 * Harmony prefix on the isKickMode getter: with PeakKick off the game's getter runs; otherwise a
 * successful TryApplyPeakKickDropInput supplies the result and skips it.
 */
using HarmonyLib;

namespace TelvaRen.Features.Self
{
    [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.isKickMode), MethodType.Getter)]
    internal static class PeakKickDropModePatch
    {
        private static bool Prefix(Character ___character, ref bool __result)
        {
            if (!QualityOfLifeRuntime.PeakKick)
                return true;

            return !QualityOfLifeRuntime.TryApplyPeakKickDropInput(___character, out __result);
        }
    }
}
