/*
 * A button that saves the current settings under the normalized CustomConfigSelection.Name, with
 * CustomConfigSelection.Note as the note. Neither value is cleared afterwards, so pressing it
 * again targets the same name.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class SaveCustomConfig : ButtonFeature
{
    public SaveCustomConfig()
    {
        Name = "Save Custom";
        Description = "Write current menu settings and feature states to a custom config file.";
        ButtonLabel = "Save";
    }

    public override void Execute()
    {
        string name = ConfigService.NormalizeConfigName(CustomConfigSelection.Name);
        if (ConfigService.SaveCurrentAs(name, CustomConfigSelection.Note, true))
        NotificationSystem.Push("Config Saved", "config_" + name + ".json",  NotificationKind.Success);
        else
        NotificationSystem.Push("Config Save Failed", name,  NotificationKind.Warning);
    }
}
