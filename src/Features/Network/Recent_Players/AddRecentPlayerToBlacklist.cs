/*
 * A menu button that adds the selected recent player to the blacklist store through
 * AddWithHostEnforcement. It does nothing when nothing is selected.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class AddRecentPlayerToBlacklist : ButtonFeature
{
    public AddRecentPlayerToBlacklist()
    {
        Name = "Add To Blacklist";
        Description = "Adds the selected recent player to the persistent blacklist. If you are host/master, they are kicked and blocked from rejoining; otherwise the blacklist is local/passive.";
        ButtonLabel = "Add";
    }

    public override string KeybindId => "TelvaRen.Features.Player.AddRecentPlayerToBlacklist";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        if (selected == null)
            return;

        // The success notification shows only when the store call returns true.
        if (PlayerBlacklistStore.AddWithHostEnforcement(selected))
            NotificationSystem.Push("Added To Blacklist", selected.DisplayName, NotificationKind.Success);
    }
}
