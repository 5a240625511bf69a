/*
 * Two player-directory menu features. The button removes the selected player from the persistent
 * blacklist and notifies only when something was removed. The slider picks the player-list sort
 * mode, stores it in PlayerDirectorySettings and asks PlayerDirectory to refresh immediately.
 */
using TelvaRen.Core;

namespace TelvaRen.Features.Player
{
    public class RemoveSelectedPlayerFromBlacklist : ButtonFeature
    {
        public RemoveSelectedPlayerFromBlacklist()
        {
            Name = "Remove From Blacklist";
            Description = "Removes the selected player from the persistent blacklist.";
            ButtonLabel = "Remove";
        }

        public override string KeybindId => "TelvaRen.Features.Player.RemoveSelectedPlayerFromBlacklist";

        /// <summary>
        /// Does nothing when no player is selected. All four identifiers are passed on, and the
        /// notification appears only when RemoveIdentity returns true.
        /// </summary>
        public override void Execute()
        {
            var selected = PlayerDirectory.SelectedPlayer;
            if (selected == null)
                return;

            if (PlayerBlacklistStore.RemoveIdentity(
                selected.SteamId,
                selected.PhotonUserId,
                selected.DisplayName,
                selected.ActorText))
            {
                UI.NotificationSystem.Push("Removed From Blacklist", selected.DisplayName, UI.NotificationKind.Success);
            }
        }
    }

    public sealed class SortPlayerList : NumberFeature
    {
        /// <summary>
        /// Labels by index. The same index is cast to PlayerListSortMode, so each label shows for
        /// the enum value with that number.
        /// </summary>
        private static readonly string[] SortNames = { "Alphabetical", "ID" };

        public SortPlayerList()
        {
            Name = "Sort PlayerList";
            Description = "Sorts live players alphabetically or by their Photon actor ID.";
            Min = 0f;
            Max = SortNames.Length - 1;
            Value = (int)PlayerDirectorySettings.SortMode;
            Step = 1f;
            Decimals = 0;
        }

        public override string KeybindId => "TelvaRen.Features.Player.SortPlayerList";

        public override bool AllowTextInput => false;

        public override string GetDisplayValue()
        {
            // Rounds and clamps so fractional or out-of-range values still pick a label. For
            // example, 0.6 rounds to 1 and shows "ID", and 3 clamps to 1.
            var index = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(Value), 0, SortNames.Length - 1);
            return SortNames[index];
        }

        protected override void OnValueChanged(float newValue)
        {
            // Uses the same round-and-clamp as the display, so the stored mode always matches the
            // label shown.
            PlayerDirectorySettings.SortMode = (PlayerListSortMode)UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.RoundToInt(newValue), 0, SortNames.Length - 1);
            PlayerDirectory.RequestImmediateRefresh();
        }
    }
}
