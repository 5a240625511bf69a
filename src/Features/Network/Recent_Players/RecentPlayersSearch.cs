/*
 * A text field that stores its contents as the recent-players search text. Input is capped at 64
 * characters.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;

namespace TelvaRen.Features.Network.Recent_Players;

internal sealed class RecentPlayersSearch : TextFeature
{
    public RecentPlayersSearch()
    {
        Name = "Search";
        Description = "Filter recent players by name, Steam ID, Photon user ID, actor, room, flags, or note.";
        EmptyDisplayText = "All recent players";
        MaxLength = 64;
    }

    public override string KeybindId => "TelvaRen.Features.Player.RecentPlayersSearch";

    /// <summary>
    /// The rows refresh on every edit, not only when editing ends.
    /// </summary>
    public override bool RefreshRowsWhileEditing => true;

    protected override void OnTextChanged(string newValue)
    {
        // A null value becomes "", so the search text is never null.
        RecentPlayersDirectory.SearchText = newValue ?? string.Empty;
    }
}
