/*
 * A menu button that opens the selected recent player's Steam profile. It pushes a warning when no
 * Steam ID was saved or SteamPlayerActions.OpenProfile returns false.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class OpenRecentPlayerSteamProfile : ButtonFeature
{
    public OpenRecentPlayerSteamProfile()
    {
        Name = "Open Steam Profile";
        Description = "Opens the selected recent player's Steam profile.";
        ButtonLabel = "Open";
    }

    public override string KeybindId => "TelvaRen.Features.Player.OpenRecentPlayerSteamProfile";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        // A Steam ID of 0 is treated as not saved.
        if (selected == null || selected.SteamId == 0)
        {
            NotificationSystem.Push("Recent Players", "No Steam ID saved for this player.", NotificationKind.Warning);
            return;
        }

        if (!SteamPlayerActions.OpenProfile(selected.SteamId))
        {
            NotificationSystem.Push("Steam Profile", "Steam overlay/profile URL was not available.", NotificationKind.Warning);
        }
    }
}
