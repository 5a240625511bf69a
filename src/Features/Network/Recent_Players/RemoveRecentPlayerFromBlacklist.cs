/*
 * A menu button that removes the selected recent player from the blacklist. It tries the record Id
 * first and falls back to an identity match.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class RemoveRecentPlayerFromBlacklist : ButtonFeature
{
    public RemoveRecentPlayerFromBlacklist()
    {
        Name = "Remove From Blacklist";
        Description = "Removes the selected recent player from the persistent blacklist.";
        ButtonLabel = "Remove";
    }

    public override string KeybindId => "TelvaRen.Features.Player.RemoveRecentPlayerFromBlacklist";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        if (selected == null)
            return;

        // The || operator short-circuits, so RemoveIdentity runs only when removal by Id returns
        // false. The notification shows if either call succeeds.
        if (PlayerBlacklistStore.Remove(selected.Id) || PlayerBlacklistStore.RemoveIdentity(selected.SteamId, selected.PhotonUserId, selected.DisplayName, selected.ActorText))
            NotificationSystem.Push("Removed From Blacklist", selected.DisplayName, NotificationKind.Success);
    }
}
