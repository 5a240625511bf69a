/*
 * A button that reloads the main config through ConfigService.LoadCurrent and shows a success or
 * warning notification. Its description reads ConfigPath once, when the button is constructed.
 */
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class LoadConfig : ButtonFeature
{
    public LoadConfig()
    {
        Name = "Load";
        Description = "Load menu settings and feature states from " + ConfigService.ConfigPath + ".";
        ButtonLabel = "Load";
    }

    public override void Execute()
    {
        if (ConfigService.LoadCurrent())
        NotificationSystem.Push("Config Loaded", "config.json is now loaded!", NotificationKind.Success);
        else
        NotificationSystem.Push("Config Load Failed", "config.json",  NotificationKind.Warning);
    }
}
