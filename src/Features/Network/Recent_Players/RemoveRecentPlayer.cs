/*
 * A menu button that removes the selected recent player from the store by record Id. It confirms
 * only when the store reports a removal.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class RemoveRecentPlayer : ButtonFeature
{
    public RemoveRecentPlayer()
    {
        Name = "Remove Recent Player";
        Description = "Removes the selected recent player from the saved JSON list.";
        ButtonLabel = "Remove";
    }

    public override string KeybindId => "TelvaRen.Features.Player.RemoveRecentPlayer";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        if (selected == null)
            return;

        // A false result, such as an Id that is already gone, produces no notification.
        if (RecentPlayersStore.Remove(selected.Id))
        {
            NotificationSystem.Push("Recent Player Removed", selected.DisplayName, NotificationKind.Success);
        }
    }
}
