/*
 * Menu button that opens the Steam profile of the player selected in PlayerDirectory through
 * SteamPlayerActions. Failures appear as in-game warning notifications, not log lines.
 */
using TelvaRen.Core;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Player.PlayerActions
{
    public class OpenSelectedPlayerSteamProfile : ButtonFeature
    {
        public OpenSelectedPlayerSteamProfile()
        {
            Name = "Open Steam Profile";
            Description = "Opens the selected player's Steam profile.";
            ButtonLabel = "Open";
        }

        public override void Execute()
        {
            var target = PlayerDirectory.SelectedPlayer;
            // A SteamId of 0 counts as no ID; unlike the add-friend action, the local player is
            // not excluded.
            if (target == null || target.SteamId == 0)
            {
                NotificationSystem.Push(
                    "Steam Profile",
                    "Selected player has no Steam ID.",
                    NotificationKind.Warning);
                return;
            }

            // A false return only raises a notification; nothing is retried.
            if (!SteamPlayerActions.OpenProfile(target.SteamId))
            {
                NotificationSystem.Push(
                    "Steam Profile",
                    "Steam overlay/profile URL was not available.",
                    NotificationKind.Warning);
            }
        }
    }
}
