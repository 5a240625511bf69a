/*
 * Exposes the player-row info panel mode as a whole-number slider from 0 to 3. Each value is shown
 * by its name and written back to PlayerDirectorySettings when it changes.
 */
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Player
{
    public sealed class DisplayPlayerInfoPanel : Core.NumberFeature
    {
        private static readonly string[] ModeNames =
        {
            "Disabled",
            "Info",
            "Visual",
            "Info + Visual"
        };

        public DisplayPlayerInfoPanel()
        {
            Name = "Display Info Panel";
            Description = "Chooses whether player rows show information, the live character visual, both, or neither.";
            Min = 0f;
            // With four mode names, Max is 3, so the slider covers the indices 0 to 3.
            Max = ModeNames.Length - 1;
            // Starts from the current setting, so the slider matches the mode in effect when the
            // feature is built.
            Value = (int)PlayerDirectorySettings.InfoPanelMode;
            Step = 1f;
            Decimals = 0;
        }

        public override string KeybindId => "TelvaRen.Features.Player.DisplayPlayerInfoPanel";
        public override bool AllowTextInput => false;

        public override string GetDisplayValue()
        {
            // Rounds a fractional value first and then clamps it, so 2.6 shows "Info + Visual" and
            // any out-of-range value still indexes the array safely.
            var modeIndex = Mathf.Clamp(Mathf.RoundToInt(Value), 0, ModeNames.Length - 1);
            return ModeNames[modeIndex];
        }

        protected override void OnValueChanged(float newValue)
        {
            var modeIndex = Mathf.Clamp(Mathf.RoundToInt(newValue), 0, ModeNames.Length - 1);
            // The cast relies on the PlayerInfoPanelMode values lining up, by index, with the
            // order of ModeNames.
            PlayerDirectorySettings.InfoPanelMode = (PlayerInfoPanelMode)modeIndex;
        }
    }
}
