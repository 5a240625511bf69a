/*
 * Option sets for player features: info panel display, player-list sort order, platform kinds,
 * spectate style and recent-player sort order, each with explicit integer values.
 */
namespace TelvaRen.Features.Player;

internal enum PlayerInfoPanelMode
{
    Disabled = 0,
    Info = 1,
    Visual = 2,
    /// <summary>
    /// 3 is the bitwise union of Info (1) and Visual (2), although the enum is not marked as flags.
    /// </summary>
    InfoAndVisual = 3,
}

internal enum PlayerListSortMode
{
    Alphabetical = 0,
    ActorId = 1,
}

internal enum PlayerPlatformKind
{
    Unknown = 0,
    Steam = 1,
    PC = 2,
    Mac = 3,
    Xbox = 4,
    PlayStation = 5,
    NintendoSwitch = 6,
    Android = 7,
    IOS = 8,
}

internal enum PlayerSpectateMode
{
    Regular = 0,
    PictureInPicture = 1,
}

internal enum RecentPlayersSortMode
{
    LastSeen = 0,
    Name = 1,
    FirstSeen = 2,
    SeenCount = 3,
    Region = 4,
    Online = 5,
}
