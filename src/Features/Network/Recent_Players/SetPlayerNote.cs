/*
 * A text field bound to one record's personal note, capped at 200 characters. Each change is
 * written to the blacklist store or the recent-players store, chosen at construction.
 */
using TelvaRen.Core;
using TelvaRen.Features.Player;

namespace TelvaRen.Features.Network.Recent_Players;

/// <summary>
/// Writes the note into the blacklist store or the recent players store.
/// </summary>
internal sealed class SetPlayerNote : TextFeature
{
    /// <summary>
    /// Stays false while the constructor seeds the existing note, so that seeding does not write
    /// back to the store.
    /// </summary>
    private readonly bool _initialized;
    private readonly bool _isBlacklist;
    private readonly string _recordId;

    public SetPlayerNote(string recordId, string currentNote, bool isBlacklist)
    {
        _recordId = recordId;
        _isBlacklist = isBlacklist;
        Name = "Note";
        Description = "Personal note for this player. Saved locally.";
        MaxLength = 200;
        EmptyDisplayText = "Add a note...";

        if (!string.IsNullOrEmpty(currentNote))
            SetText(currentNote);

        _initialized = true;
    }

    public override string KeybindId => "TelvaRen.Features.Player.SetPlayerNote";

    protected override void OnTextChanged(string newValue)
    {
        // Ignores the change raised by SetText during construction. Only edits made afterwards are
        // saved.
        if (!_initialized)
            return;

        if (_isBlacklist)
            PlayerBlacklistStore.SetNote(_recordId, newValue);
        else
            RecentPlayersStore.SetNote(_recordId, newValue);
    }
}
