/*
 * A text field that edits the note on one saved player record and writes each change to
 * PlayerBlacklistStore or RecentPlayersStore, chosen by isBlacklist. The record id is fixed at
 * construction, so the field keeps editing that record whatever becomes selected later.
 */
namespace TelvaRen.Features.Player
{
    using TelvaRen.Core;
    using TelvaRen.Runtime.Player;

    /// <summary>
    /// Edits the local-only note attached to a saved player record.
    /// </summary>
    internal sealed class SetPlayerNote : TextFeature
    {
        private readonly string _recordId;
        private readonly bool _isBlacklist;

        // Keeps the constructor's SetText call from writing the note back to the store.
        private readonly bool _initialized;

        public SetPlayerNote(string recordId, string currentNote, bool isBlacklist)
        {
            _recordId = recordId;
            _isBlacklist = isBlacklist;
            Name = "Note";
            Description = "Personal note for this player. Saved locally.";
            MaxLength = 200;
            EmptyDisplayText = "Add a note...";

            // An empty or null note skips SetText entirely and leaves the field at its initial
            // blank text.
            if (!string.IsNullOrEmpty(currentNote))
            {
                SetText(currentNote);
            }

            _initialized = true;
        }

        protected override void OnTextChanged(string newValue)
        {
            if (!_initialized)
            {
                return;
            }

            // Every change is written at once, including an empty string when the note is cleared;
            // the flag picks which store receives it.
            if (_isBlacklist)
            {
                PlayerBlacklistStore.SetNote(_recordId, newValue);
            }
            else
            {
                RecentPlayersStore.SetNote(_recordId, newValue);
            }
        }
    }
}
