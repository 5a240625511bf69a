/*
 * A button that loads the custom file named in CustomConfigSelection.Name, after passing it
 * through NormalizeConfigName. On success the message shows "config_" + name + ".json" built from
 * the normalized name. On failure it shows the name alone.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class LoadCustomConfig : ButtonFeature
{
    public LoadCustomConfig()
    {
        Name = "Load Custom";
        Description = "Load menu settings and feature states from the selected custom config file.";
        ButtonLabel = "Load";
    }

    public override void Execute()
    {
        string name = ConfigService.NormalizeConfigName(CustomConfigSelection.Name);
        if (ConfigService.LoadNamed(name))
        NotificationSystem.Push("Config Loaded", "config_" + name + ".json",  NotificationKind.Success);
        else
        NotificationSystem.Push("Config Load Failed", name,  NotificationKind.Warning);
    }
}
