/*
 * A toggle bound to MenuConfig.ShowDescription. OnEnable and OnDisable write the flag, and
 * SyncFromConfig sets Enabled from the stored flag when MenuConfig changes outside this row.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class ShowDescription : Feature, ISettingsFeature
{
    public ShowDescription()
    {
        Name = "Show Description";
        Description = "Display the description box under the menu.";
        Enabled = MenuConfig.ShowDescription;
    }

    public void SyncFromConfig()
    {
        Enabled = MenuConfig.ShowDescription;
    }

    protected override void OnEnable() { MenuConfig.ShowDescription = true; }
    protected override void OnDisable() { MenuConfig.ShowDescription = false; }
}
