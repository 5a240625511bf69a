/*
 * A menu button that joins a Steam lobby for the selected recent player. It prefers the live lobby
 * Steam reports at click time and falls back to the lobby ID given when the button was built.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Network.Recent_Players;

public class JoinRecentPlayerGame : ButtonFeature
{
    /// <summary>
    /// The lobby ID known when this button was created, used when no live lobby is found.
    /// </summary>
    private readonly ulong _lobbyId;

    public JoinRecentPlayerGame(ulong lobbyId)
    {
        _lobbyId = lobbyId;
        Name = "Join Game";
        Description = "Attempts to join the live Steam lobby currently reported for this recent player.";
        ButtonLabel = "Join";
    }

    public override string KeybindId => "TelvaRen.Features.Player.JoinRecentPlayerGame";

    public override void Execute()
    {
        var selected = RecentPlayersDirectory.SelectedRecentPlayer;
        var lobbyId = _lobbyId;
        // Whenever the live lookup succeeds, its result replaces the stored ID, even if that
        // result is 0. The check below catches that case.
        if (selected != null && selected.SteamId != 0 && SteamPlayerActions.TryGetJoinableGameLobby(selected.SteamId, out var liveLobby))
            lobbyId = liveLobby;

        // A lobby ID of 0 means there is nothing to join.
        if (lobbyId == 0)
        {
            NotificationSystem.Push("Recent Players", "Steam no longer reports a joinable PEAK lobby for this player.", NotificationKind.Warning);
            return;
        }

        if (!SteamPlayerActions.JoinLobby(lobbyId))
        {
            NotificationSystem.Push("Join Failed", "Steam lobby join API was not available.", NotificationKind.Warning);
        }
    }
}
