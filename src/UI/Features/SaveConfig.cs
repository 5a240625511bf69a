/*
 * A button that writes the current state through ConfigService.SaveCurrent(true) and notifies the
 * outcome. The path shown in its description is read once, at construction.
 */
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class SaveConfig : ButtonFeature
{
    public SaveConfig()
    {
        Name = "Save";
        Description = "Write the current menu settings and feature states to " + ConfigService.ConfigPath + ".";
        ButtonLabel = "Save";
    }

    public override void Execute()
    {
        if (ConfigService.SaveCurrent(true))
        NotificationSystem.Push("Config Saved", "config.json is now saved!",  NotificationKind.Success);
        else
        NotificationSystem.Push("Config Save Failed", "config.json",  NotificationKind.Warning);
    }
}
