/*
 * Provides blacklist buttons: one adds the selected recent player through PlayerBlacklistStore,
 * one clears the whole store, and one copies a blacklisted player's Steam ID. They read the
 * current selections from RecentPlayersDirectory and PlayerBlacklistDirectory, so a row must be
 * selected before Add or Copy has anything to act on.
 */
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Player
{
    public class AddRecentPlayerToBlacklist : ButtonFeature
    {
        public AddRecentPlayerToBlacklist()
        {
            Name = "Add To Blacklist";
            Description = "Adds the selected recent player to the persistent blacklist. If you are host/master, they are kicked and blocked from rejoining; otherwise the blacklist is local/passive.";
            ButtonLabel = "Add";
        }

        public override void Execute()
        {
            RecentPlayerRecord record = RecentPlayersDirectory.SelectedRecentPlayer;
            // With nothing selected the click does nothing and shows no message.
            if (record == null)
                return;

            // A success notice appears only when AddWithHostEnforcement returns true; on false the
            // click stays silent.
            if (PlayerBlacklistStore.AddWithHostEnforcement(record))
                NotificationSystem.Push("Added To Blacklist", record.DisplayName, NotificationKind.Success);
        }
    }

    public class ClearPlayerBlacklist : ButtonFeature
    {
        public ClearPlayerBlacklist()
        {
            Name = "Clear Blacklist";
            Description = "Removes every saved player from blacklisted_players.json.";
            ButtonLabel = "Clear";
        }

        public override void Execute()
        {
            PlayerBlacklistStore.Clear();
            // The selection is dropped along with the entries, so nothing keeps pointing at a
            // removed record.
            PlayerBlacklistDirectory.SelectedBlacklistedPlayer = null;
            NotificationSystem.Push("Blacklist Cleared", string.Empty, NotificationKind.Success);
        }
    }

    public class CopyBlacklistedPlayerSteamId : ButtonFeature
    {
        public CopyBlacklistedPlayerSteamId()
        {
            Name = "Copy Steam ID";
            Description = "Copies this blacklisted player's Steam ID to the clipboard.";
            ButtonLabel = "Copy";
        }

        public override void Execute()
        {
            var record = PlayerBlacklistDirectory.SelectedBlacklistedPlayer;
            // A Steam ID of 0 is treated as not saved, the same as having no selection.
            if (record == null || record.SteamId == 0)
            {
                NotificationSystem.Push("Blacklist", "No Steam ID saved for this player.", NotificationKind.Warning);
                return;
            }

            UnityEngine.GUIUtility.systemCopyBuffer = record.SteamId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            NotificationSystem.Push("Steam ID Copied", record.DisplayName, NotificationKind.Success);
        }
    }
}
