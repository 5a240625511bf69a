/*
 * A menu button that asks SteamPlayerActions to invite the selected recent player to the current
 * lobby. It pushes a success or warning notification depending on the boolean result.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class InviteRecentPlayerToLobby : ButtonFeature
{
    public InviteRecentPlayerToLobby()
    {
        Name = "Invite To Lobby";
        Description = "Sends the selected recent Steam player an invite to your current lobby.";
        ButtonLabel = "Invite";
    }

    public override string KeybindId => "TelvaRen.Features.Player.InviteRecentPlayerToLobby";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        // Without a saved Steam ID there is no one to invite.
        if (selected == null || selected.SteamId == 0)
        {
            NotificationSystem.Push("Recent Players", "No Steam ID saved for this player.", NotificationKind.Warning);
            return;
        }

        // A false result covers both having no active lobby and Steam rejecting the invite, so the
        // warning names both causes.
        if (SteamPlayerActions.InviteToCurrentLobby(selected.SteamId))
        {
            NotificationSystem.Push("Invite Sent", selected.DisplayName, NotificationKind.Success);
        }
        else
        {
            NotificationSystem.Push("Invite Failed", "No active Steam lobby or Steam rejected the invite.", NotificationKind.Warning);
        }
    }
}
