/*
 * A slider from 380 to 720 px in whole steps, bound to MenuConfig.MenuWidth and written on every
 * change. SyncFromConfig reads the stored width back into the slider.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class MenuWidth : NumberFeature, ISettingsFeature
{
    public MenuWidth()
    {
        Name = "Menu Width";
        Description = "Width of the menu window before UI scale is applied.";
        Min = 380f;
        Max = 720f;
        Decimals = 0;
        Step = 1f;
        Unit = "px";
        Value = MenuConfig.MenuWidth;
    }

    public void SyncFromConfig()
    {
        SetValue(MenuConfig.MenuWidth);
    }

    protected override void OnValueChanged(float v)
    {
        MenuConfig.MenuWidth = v;
    }
}
