/*
 * Holds shared static settings for the player directory, a base action that copies a field of the
 * selected recent player to the system clipboard, and an action that blacklists the selected live
 * player. The copy and blacklist actions each check the selection before doing anything and report
 * the result through notifications.
 */
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Player
{
    internal static class PlayerDirectorySettings
    {
        /// <summary>
        /// The panel defaults to showing both information and the live visual until the player
        /// picks another mode.
        /// </summary>
        public static PlayerInfoPanelMode InfoPanelMode { get; set; } = PlayerInfoPanelMode.InfoAndVisual;

        public static PlayerListSortMode SortMode { get; set; } = PlayerListSortMode.Alphabetical;
    }

    /// <summary>
    /// Subclasses supply only the label and how to pull the value from a record, while Execute
    /// handles selection, empty values, the clipboard and notifications.
    /// </summary>
    public abstract class CopyRecentPlayerValue : Core.ButtonFeature
    {
        protected CopyRecentPlayerValue()
        {
            ButtonLabel = "Copy";
        }

        protected abstract string ValueLabel { get; }

        /// <summary>
        /// May return null or whitespace to mean the record has no such value, and Execute then
        /// warns instead of copying.
        /// </summary>
        protected abstract string ResolveValue(RecentPlayerRecord record);

        public override void Execute()
        {
            var record = RecentPlayersDirectory.SelectedRecentPlayer;
            if (record == null)
            {
                NotificationSystem.Push("Recent Players", "No recent player is selected.", NotificationKind.Warning);
                return;
            }

            var value = ResolveValue(record);
            if (string.IsNullOrWhiteSpace(value))
            {
                NotificationSystem.Push("Recent Players", $"No {ValueLabel} saved for this player.", NotificationKind.Warning);
                return;
            }

            // Writes to the operating system clipboard through Unity's GUI utility.
            GUIUtility.systemCopyBuffer = value;
            NotificationSystem.Push($"Copied {ValueLabel}", record.DisplayName, NotificationKind.Success);
        }
    }

    public class AddSelectedPlayerToBlacklist : Core.ButtonFeature
    {
        public AddSelectedPlayerToBlacklist()
        {
            Name = "Add To Blacklist";
            Description = "Adds the selected player to the persistent blacklist. If you are host/master, they are kicked and blocked from rejoining; otherwise the blacklist is local/passive.";
            ButtonLabel = "Add";
        }

        public override string KeybindId => "TelvaRen.Features.Player.AddSelectedPlayerToBlacklist";

        public override void Execute()
        {
            var entry = PlayerDirectory.SelectedPlayer;
            if (entry == null)
            {
                // Returns without a notification when nothing is selected.
                return;
            }

            if (entry.IsLocal)
            {
                NotificationSystem.Push("Blacklist", "You cannot blacklist yourself.", NotificationKind.Warning);
                return;
            }

            // When the store reports failure, no success notice is pushed.
            if (!PlayerBlacklistStore.AddWithHostEnforcement(PlayerBlacklistStore.BuildRecord(entry)))
            {
                return;
            }

            NotificationSystem.Push("Added To Blacklist", entry.DisplayName, NotificationKind.Success);
        }
    }
}
