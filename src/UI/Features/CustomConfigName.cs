/*
 * A text field for the name of the next custom save, stored in CustomConfigSelection.Name. Blank
 * input is stored and shown as "1", and any other input is trimmed.
 */
using System;
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class CustomConfigName : TextFeature
{
    public CustomConfigName()
    {
        Name = "New File Name";
        Description = "Name for the next custom config file. Spaces are saved as underscores in the filename.";
        EmptyDisplayText = "1 or name";
        MaxLength = 64;
        SetText(CustomConfigSelection.Name);
    }

    public override string GetDisplayValue()
    {
        return string.IsNullOrWhiteSpace(CustomConfigSelection.Name) ? "1" : CustomConfigSelection.Name;
    }

    protected override void OnTextChanged(string newValue)
    {
        // The raw text is stored here. SaveCustomConfig and LoadCustomConfig pass it through
        // ConfigService.NormalizeConfigName before use.
        CustomConfigSelection.Name = string.IsNullOrWhiteSpace(newValue) ? "1" : newValue.Trim();
    }
}
