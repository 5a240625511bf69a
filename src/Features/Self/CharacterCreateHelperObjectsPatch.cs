/*
 * When the local character builds its helper objects, this installs the looping emote animation
 * overrides on its animator; other characters are skipped.
 */
using HarmonyLib;

namespace TelvaRen.Features.Self
{
    [HarmonyPatch(typeof(Character), nameof(Character.CreateHelperObjects))]
    internal static class CharacterCreateHelperObjectsPatch
    {
        private static void Postfix(Character __instance)
        {
            if (!__instance || !__instance.IsLocal)
                return;

            InfiniteEmote.ApplyLoopingAnimations(__instance);
        }
    }
}
