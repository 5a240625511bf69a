/*
 * Copies the selected recent player's stored display name through the shared copy-value base.
 */
using TelvaRen.Features.Player;

namespace TelvaRen.Features.Network.Recent_Players;

public class CopyRecentPlayerName : CopyRecentPlayerValue
{
    public CopyRecentPlayerName()
    {
        Name = "Copy Name";
        Description = "Copies the selected recent player's display name to the clipboard.";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyRecentPlayerName";

    protected override string ValueLabel => "name";

    protected override string? ResolveValue(RecentPlayerRecord record) => record.DisplayName;
}
