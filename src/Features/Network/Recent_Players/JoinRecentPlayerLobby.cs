/*
 * A menu button that joins the Steam lobby saved in the selected recent player's record, ignoring
 * any live lobby.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class JoinRecentPlayerLobby : ButtonFeature
{
    public JoinRecentPlayerLobby()
    {
        Name = "Join Saved Lobby";
        Description = "Attempts to join the Steam lobby saved when this player was last seen.";
        ButtonLabel = "Join";
    }

    public override string KeybindId => "TelvaRen.Features.Player.JoinRecentPlayerLobby";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        // A saved lobby ID of 0 is treated as missing.
        if (selected == null || selected.SteamLobbyId == 0)
        {
            NotificationSystem.Push("Recent Players", "No Steam lobby was saved for this player.", NotificationKind.Warning);
            return;
        }

        // A false return from JoinLobby means the Steam join call was unavailable.
        if (!SteamPlayerActions.JoinLobby(selected.SteamLobbyId))
        {
            NotificationSystem.Push("Join Failed", "Steam lobby join API was not available.", NotificationKind.Warning);
        }
    }
}
