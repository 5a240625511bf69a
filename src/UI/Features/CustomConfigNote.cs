/*
 * A text field whose every change is written to CustomConfigSelection.Note. SaveCustomConfig
 * stores that note in the next custom file, and a null value becomes an empty string.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class CustomConfigNote : TextFeature
{
    public CustomConfigNote()
    {
        Name = "New File Note";
        Description = "Optional note stored inside the next custom config file.";
        EmptyDisplayText = "Optional note";
        MaxLength = 220;
        SetText(CustomConfigSelection.Note);
    }

    protected override void OnTextChanged(string newValue)
    {
        CustomConfigSelection.Note = newValue ?? string.Empty;
    }
}
