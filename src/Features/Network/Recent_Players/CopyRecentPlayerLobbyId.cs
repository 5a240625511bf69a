/*
 * Copies the Steam lobby ID for the selected recent player as invariant-culture text, or an empty
 * string when it resolves to 0. The resolver is shared with the join-link action.
 */
using System.Globalization;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;

namespace TelvaRen.Features.Network.Recent_Players;

public class CopyRecentPlayerLobbyId : CopyRecentPlayerValue
{
    public CopyRecentPlayerLobbyId()
    {
        Name = "Copy Lobby ID";
        Description = "Copies the Steam lobby ID this player was last seen in, preferring their live joinable lobby when Steam reports one.";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyRecentPlayerLobbyId";

    protected override string ValueLabel => "lobby ID";

    protected override string? ResolveValue(RecentPlayerRecord record)
    {
        var lobbyId = ResolveLobbyId(record);
        return lobbyId != 0
            ? lobbyId.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// A live joinable lobby reported by Steam wins, but only when the player has a Steam ID and
    /// the lookup returns a non-zero ID. Otherwise the lobby saved in the record is used, which may
    /// itself be 0.
    /// </summary>
    internal static ulong ResolveLobbyId(RecentPlayerRecord record)
    {
        if (record.SteamId != 0
            && SteamPlayerActions.TryGetJoinableGameLobby(record.SteamId, out var liveLobby)
            && liveLobby != 0)
        {
            return liveLobby;
        }

        return record.SteamLobbyId;
    }
}
