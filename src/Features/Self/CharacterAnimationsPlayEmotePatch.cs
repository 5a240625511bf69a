/*
 * After an emote starts on the local character, this records whether it should loop. It loops only
 * when the menu flag for infinite emotes is on and the emote name is non-empty.
 */
using HarmonyLib;

namespace TelvaRen.Features.Self
{
    [HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.PlayEmote))]
    internal static class CharacterAnimationsPlayEmotePatch
    {
        private static void Postfix(Character ___character, string emoteName)
        {
            if (!___character || !___character.IsLocal)
                return;

            InfiniteEmote.LoopCurrentEmote =
                MenuFeatures.InfiniteEmote &&
                !string.IsNullOrEmpty(emoteName);
        }
    }
}
