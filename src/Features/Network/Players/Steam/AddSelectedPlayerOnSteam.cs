/*
 * A menu button that opens Steam's add-friend prompt for the player selected in the player
 * directory. It stops with a logged warning, not an on-screen notification, when there is no
 * selection or Steam ID, when the selection is the local player, or when the overlay call reports
 * failure.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Players.Steam;

public class AddSelectedPlayerOnSteam : ButtonFeature
{
    public AddSelectedPlayerOnSteam()
    {
        Name = "Add On Steam";
        Description = "Opens Steam's add-friend prompt for the selected player.";
        ButtonLabel = "Add";
    }

    public override string KeybindId => "TelvaRen.Features.Player.PlayerActions.AddSelectedPlayerOnSteam";

    public override void Execute()
    {
        var selected = PlayerDirectory.SelectedPlayer;
        // A Steam ID of 0 is treated as missing.
        if (selected == null || selected.SteamId == 0)
        {
            Plugin.Log.LogWarning("[Add On Steam] Selected player has no Steam ID.");
            return;
        }

        if (selected.IsLocal)
        {
            Plugin.Log.LogWarning("[Add On Steam] Cannot add your own Steam account.");
            return;
        }

        // A false return from OpenAddFriend means the prompt could not be shown.
        if (!SteamPlayerActions.OpenAddFriend(selected.SteamId))
        {
            Plugin.Log.LogWarning("[Add On Steam] Steam overlay add-friend prompt was not available.");
        }
    }
}
