/*
 * A toggle for MenuConfig.ShowFooter. Enabling or disabling sets the flag directly, and
 * SyncFromConfig refreshes Enabled from the config, which ResetCustomization calls after restoring
 * defaults.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class ShowFooter : Feature, ISettingsFeature
{
    public ShowFooter()
    {
        Name = "Show Footer";
        Description = "Display the version and arrow indicators at the bottom.";
        Enabled = MenuConfig.ShowFooter;
    }

    public void SyncFromConfig()
    {
        Enabled = MenuConfig.ShowFooter;
    }

    protected override void OnEnable() { MenuConfig.ShowFooter = true; }
    protected override void OnDisable() { MenuConfig.ShowFooter = false; }
}
