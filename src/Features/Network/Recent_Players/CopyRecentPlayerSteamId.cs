/*
 * A menu button that copies the selected recent player's Steam ID to the system clipboard as
 * invariant-culture digits. It pushes a warning instead when nothing is selected or the ID is 0.
 */
using System.Globalization;
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Network.Recent_Players;

public class CopyRecentPlayerSteamId : ButtonFeature
{
    public CopyRecentPlayerSteamId()
    {
        Name = "Copy Steam ID";
        Description = "Copies the selected recent player's Steam ID to the clipboard.";
        ButtonLabel = "Copy";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyRecentPlayerSteamId";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        if (selected == null || selected.SteamId == 0)
        {
            NotificationSystem.Push("Recent Players", "No Steam ID saved for this player.", NotificationKind.Warning);
            return;
        }

        // Invariant culture keeps the ID as plain digits, with no locale grouping separators.
        GUIUtility.systemCopyBuffer = selected.SteamId.ToString(CultureInfo.InvariantCulture);
        NotificationSystem.Push("Steam ID Copied", selected.DisplayName, NotificationKind.Success);
    }
}
