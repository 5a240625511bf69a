/*
 * Lets the drop input count as kick mode when no item is held. Enabling the feature sets a menu
 * flag. A prefix on the CharacterGrabbing.isKickMode getter then supplies the result for the local
 * character and skips the game's getter; for other characters, or when the flag is off, the getter
 * runs.
 */
using TelvaRen.Core;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self
{
    public class PeakKickDropMode : TelvaRen.Core.Feature
    {
        public PeakKickDropMode()
        {
            Name = "Kick Animation";
            Description = "Allows the drop input to count as kick mode while grabbing, matching the PeakKick behavior.";
        }

        protected override void OnEnable()
        {
            MenuFeatures.PeakKickDropMode = true;
        }

        protected override void OnDisable()
        {
            MenuFeatures.PeakKickDropMode = false;
        }

        [HarmonyPatch(typeof(CharacterGrabbing), "isKickMode", MethodType.Getter)]
        internal static class PeakKickDropModePatch
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0060", Justification = "Harmony parameter names are fixed.")]
            private static bool Prefix(Character ___character, ref bool __result)
            {
                if (!MenuFeatures.PeakKickDropMode)
                    return true;

                // TryApplyPeakKickDropInput returns false when the getter should run, so its
                // result is negated to form the prefix's return value.
                return !TryApplyPeakKickDropInput(___character, out __result);
            }
        }

        private static bool TryApplyPeakKickDropInput(Character character, out bool isKickMode)
        {
            isKickMode = false;

            if (!MenuFeatures.PeakKickDropMode ||
                !SelfPatchHelpers.IsLocal(character) ||
                !character.data ||
                !character.input)
            {
                return false;
            }

            // When the run's kick mode setting is 1, kick mode stays on regardless of input.
            bool permanentKickMode = RunSettings.GetValue(
                RunSettings.SETTINGTYPE.KickMode,
                false) == 1;
            bool holdingDropForKickMode = !character.data.currentItem;

            // sincePressReach is reset on the frame drop is pressed with empty hands.
            if (holdingDropForKickMode && character.input.dropWasPressed)
                character.data.sincePressReach = 0f;

            // Example: with empty hands and drop held, the result is true. With an item held, only
            // the setting or isKicking can make it true.
            isKickMode = permanentKickMode ||
                         character.data.isKicking ||
                         (holdingDropForKickMode && character.input.dropIsPressed);

            return true;
        }
    }
}
