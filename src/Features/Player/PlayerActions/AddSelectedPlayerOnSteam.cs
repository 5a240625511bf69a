/*
 * Menu button that asks SteamPlayerActions to open the add-friend prompt for the player selected
 * in PlayerDirectory. When there is no usable target, or the prompt cannot be opened, it logs a
 * warning instead.
 */
using TelvaRen.Core;
using TelvaRen.Runtime.Player;

namespace TelvaRen.Features.Player.PlayerActions
{
    public class AddSelectedPlayerOnSteam : ButtonFeature
    {
        public AddSelectedPlayerOnSteam()
        {
            Name = "Add On Steam";
            Description = "Opens Steam's add-friend prompt for the selected player.";
            ButtonLabel = "Add";
        }

        public override void Execute()
        {
            var target = PlayerDirectory.SelectedPlayer;
            // A SteamId of 0 is treated as missing, so such players are rejected before any Steam
            // call.
            if (target == null || target.SteamId == 0)
            {
                Plugin.Log.LogWarning("[Add On Steam] Selected player has no Steam ID.");
                return;
            }
            // The local player is refused even when it has a valid ID.
            if (target.IsLocal)
            {
                Plugin.Log.LogWarning("[Add On Steam] Cannot add your own Steam account.");
                return;
            }

            // A false return from OpenAddFriend is only logged; nothing is retried.
            if (!SteamPlayerActions.OpenAddFriend(target.SteamId))
            {
                Plugin.Log.LogWarning("[Add On Steam] Steam overlay add-friend prompt was not available.");
            }
        }
    }
}
