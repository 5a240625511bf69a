/*
 * Copies a Steam lobby join link for the selected recent player. It uses the same lobby resolution
 * as "Copy Lobby ID" and passes the player's Steam ID to BuildLobbyJoinLink.
 */
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;

namespace TelvaRen.Features.Network.Recent_Players;

public class CopyRecentPlayerJoinLink : CopyRecentPlayerValue
{
    public CopyRecentPlayerJoinLink()
    {
        Name = "Copy Join Link";
        Description = "Copies a steam://joinlobby link for the lobby this player is in.";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyRecentPlayerJoinLink";

    protected override string ValueLabel => "join link";

    protected override string? ResolveValue(RecentPlayerRecord record)
    {
        var lobbyId = CopyRecentPlayerLobbyId.ResolveLobbyId(record);
        // When no lobby can be resolved, the result is an empty string rather than a link.
        if (lobbyId == 0)
            return string.Empty;

        return SteamPlayerActions.BuildLobbyJoinLink(lobbyId, record.SteamId);
    }
}
