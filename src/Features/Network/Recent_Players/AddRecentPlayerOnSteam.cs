/*
 * A menu button that opens Steam's add-friend prompt for the player selected in the recent-players
 * list. It warns through notifications when no Steam ID was saved (SteamId 0) or the overlay call
 * returns false.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class AddRecentPlayerOnSteam : ButtonFeature
{
    public AddRecentPlayerOnSteam()
    {
        Name = "Add On Steam";
        Description = "Opens Steam's add-friend prompt for the selected recent player.";
        ButtonLabel = "Add";
    }

    public override string KeybindId => "TelvaRen.Features.Player.AddRecentPlayerOnSteam";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        if (selected == null || selected.SteamId == 0)
        {
            NotificationSystem.Push("Recent Players", "No Steam ID saved for this player.", NotificationKind.Warning);
            return;
        }

        if (!SteamPlayerActions.OpenAddFriend(selected.SteamId))
        {
            NotificationSystem.Push("Add On Steam", "Steam overlay add-friend prompt was not available.", NotificationKind.Warning);
        }
    }
}
