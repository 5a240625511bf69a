/*
 * A toggle that mirrors MenuConfig.ShowBreadcrumb. Enabling or disabling writes the flag, and
 * SyncFromConfig copies the flag back into Enabled after config changes, for example a reset.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class ShowBreadcrumb : Feature, ISettingsFeature
{
    public ShowBreadcrumb()
    {
        Name = "Show Breadcrumb";
        Description = "Display the navigation path under the title.";
        Enabled = MenuConfig.ShowBreadcrumb;
    }

    public void SyncFromConfig()
    {
        Enabled = MenuConfig.ShowBreadcrumb;
    }

    protected override void OnEnable() { MenuConfig.ShowBreadcrumb = true; }
    protected override void OnDisable() { MenuConfig.ShowBreadcrumb = false; }
}
