/*
 * A toggle that mirrors MenuConfig.ShowScrollbar. OnEnable and OnDisable write true or false, and
 * SyncFromConfig pulls the current flag back into Enabled after the config is changed elsewhere.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class ShowScrollbar : Feature, ISettingsFeature
{
    public ShowScrollbar()
    {
        Name = "Show Scrollbar";
        Description = "Display the left-side scrollbar for long menus.";
        Enabled = MenuConfig.ShowScrollbar;
    }

    public void SyncFromConfig()
    {
        Enabled = MenuConfig.ShowScrollbar;
    }

    protected override void OnEnable() { MenuConfig.ShowScrollbar = true; }
    protected override void OnDisable() { MenuConfig.ShowScrollbar = false; }
}
