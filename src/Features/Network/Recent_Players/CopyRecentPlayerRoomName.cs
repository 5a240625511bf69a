/*
 * Copies the Photon room name stored in the selected recent player's record, exactly as saved.
 */
using TelvaRen.Features.Player;

namespace TelvaRen.Features.Network.Recent_Players;

public class CopyRecentPlayerRoomName : CopyRecentPlayerValue
{
    public CopyRecentPlayerRoomName()
    {
        Name = "Copy Room ID";
        Description = "Copies the Photon room name this player was last seen in. That name is the room's real id — it is never published in Steam lobby data.";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyRecentPlayerRoomName";

    protected override string ValueLabel => "room ID";

    protected override string? ResolveValue(RecentPlayerRecord record) => record.RoomName;
}
