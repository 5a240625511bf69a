/*
 * A menu button that opens the selected live player's Steam profile. It pushes a warning
 * notification when there is no selection, the Steam ID is 0, or SteamPlayerActions.OpenProfile
 * returns false.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Players.Steam;

public class OpenSelectedPlayerSteamProfile : ButtonFeature
{
    public OpenSelectedPlayerSteamProfile()
    {
        Name = "Open Steam Profile";
        Description = "Opens the selected player's Steam profile.";
        ButtonLabel = "Open";
    }

    public override string KeybindId => "TelvaRen.Features.Player.PlayerActions.OpenSelectedPlayerSteamProfile";

    public override void Execute()
    {
        var selected = PlayerDirectory.SelectedPlayer;
        if (selected == null || selected.SteamId == 0)
        {
            NotificationSystem.Push("Steam Profile", "Selected player has no Steam ID.", NotificationKind.Warning);
            return;
        }

        if (!SteamPlayerActions.OpenProfile(selected.SteamId))
        {
            NotificationSystem.Push("Steam Profile", "Steam overlay/profile URL was not available.", NotificationKind.Warning);
        }
    }
}
