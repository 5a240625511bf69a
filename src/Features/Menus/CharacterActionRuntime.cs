namespace TelvaRen.Features.Menus;

/// <summary>
/// Session state of the menu's action rows: the Steam lobby link, lobby ID or room code pasted into
/// Network > Steam Join Link, read by its info panel and its Join row.
/// </summary>
public static class CharacterActionRuntime
{
    public static string JoinLobbyLink { get; set; } = string.Empty;
}
