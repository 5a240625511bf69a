/*
 * Copies the Photon user ID stored in the selected recent player's record, exactly as saved.
 */
using TelvaRen.Features.Player;

namespace TelvaRen.Features.Network.Recent_Players;

public class CopyRecentPlayerPhotonId : CopyRecentPlayerValue
{
    public CopyRecentPlayerPhotonId()
    {
        Name = "Copy Photon ID";
        Description = "Copies the Photon user ID this player presented. PEAK uses the Steam ID as the Photon user ID, so a mismatch between the two is itself worth noticing.";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyRecentPlayerPhotonId";

    protected override string ValueLabel => "Photon ID";

    protected override string? ResolveValue(RecentPlayerRecord record) => record.PhotonUserId;
}
