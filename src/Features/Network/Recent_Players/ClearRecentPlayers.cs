/*
 * A menu button that empties the recent-players store, clears the current selection and confirms
 * with a notification.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class ClearRecentPlayers : ButtonFeature
{
    public ClearRecentPlayers()
    {
        Name = "Clear Recent Players";
        Description = "Removes every saved recent player from recent_players.json.";
        ButtonLabel = "Clear";
    }

    public override string KeybindId => "TelvaRen.Features.Player.ClearRecentPlayers";

    public override void Execute()
    {
        RecentPlayersStore.Clear();
        // Clearing the selection keeps it from pointing at a record that no longer exists.
        RecentPlayersDirectory.SelectedRecentPlayer = null;
        NotificationSystem.Push("Recent Players Cleared", string.Empty, NotificationKind.Success);
    }
}
