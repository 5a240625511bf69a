namespace TelvaRen.Runtime.Network;

/// <summary>
/// Where a Steam lobby join came from: a TelvaRen menu row, a Steam invite or overlay join, or the
/// game's own TryJoinLobby call.
/// </summary>
public enum SteamJoinSource
{
    TelvaRenMenu,
    SteamInvite,
    GameTryJoin,
}
