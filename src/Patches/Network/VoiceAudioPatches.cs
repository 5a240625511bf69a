/*
 * After each CharacterVoiceHandler.Update, adjusts the voice AudioSource of remote characters when
 * NoMoreAudioFilters or Hear Passed-out Players is on. Private fields are reached through FieldRef
 * accessors. NoMoreAudioFilters hands the source and the current audio level to its ApplyVoice and
 * pins the measured falloff at 1. The passed-out option then sets the volume to the audio level
 * for passed-out characters.
 */
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch(typeof(CharacterVoiceHandler), "Update")]
    internal static class VoiceAudioPatches
    {
        private static readonly AccessTools.FieldRef<CharacterVoiceHandler, Character> CharacterField =
            AccessTools.FieldRefAccess<CharacterVoiceHandler, Character>("m_character");

        private static readonly AccessTools.FieldRef<CharacterVoiceHandler, AudioSource> SourceField =
            AccessTools.FieldRefAccess<CharacterVoiceHandler, AudioSource>("m_source");

        private static readonly AccessTools.FieldRef<CharacterVoiceHandler, float> AudioLevelField =
            AccessTools.FieldRefAccess<CharacterVoiceHandler, float>("audioLevel");

        private static readonly AccessTools.FieldRef<CharacterVoiceHandler, float> FalloffField =
            AccessTools.FieldRefAccess<CharacterVoiceHandler, float>("_lastMeasuredFalloff");

        [HarmonyPostfix]
        private static void Postfix(CharacterVoiceHandler __instance)
        {
            // Returns early when neither option is on, leaving the game's own voice settings in
            // place.
            if (!Features.Misc.NoMoreAudioFilters.IsActive
                && !Features.MenuFeatures.HearPassedOutPlayers)
                return;

            Character character = CharacterField(__instance);
            // The local player's own voice is never changed.
            if (!character || character.IsLocal)
                return;

            AudioSource source = SourceField(__instance);
            if (!source)
                return;

            float audioLevel = AudioLevelField(__instance);
            if (Features.Misc.NoMoreAudioFilters.IsActive)
                ApplyNoMoreAudioFilters(__instance, source, audioLevel);

            // Runs afterwards so Passed-out Voices wins for knocked-out characters.
            if (Features.MenuFeatures.HearPassedOutPlayers)
                ApplyPassedOutVoice(character, source, audioLevel);
        }

        private static void ApplyNoMoreAudioFilters(
            CharacterVoiceHandler handler,
            AudioSource source,
            float audioLevel)
        {
            Features.Misc.NoMoreAudioFilters.ApplyVoice(source, audioLevel);

            // Written through the field reference, so the handler reads a falloff of 1 until
            // something assigns it again.
            FalloffField(handler) = 1f;
        }

        private static void ApplyPassedOutVoice(
            Character character,
            AudioSource source,
            float audioLevel)
        {
            CharacterData data = character.data;
            // Applies to both passed-out and fully passed-out characters; conscious characters
            // keep their volume.
            if (!data || (!data.passedOut && !data.fullyPassedOut))
                return;

            source.volume = audioLevel;
        }
    }
}
