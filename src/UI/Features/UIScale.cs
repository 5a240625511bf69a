/*
 * A slider from 0.5 to a resolution-dependent maximum, in 0.1 steps, stored through
 * MenuConfig.SetUIScale. Max is recomputed from GetMaxUIScale before every sync, display and
 * change, so the upper bound follows the current limit.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class UIScale : NumberFeature, ISettingsFeature
{
    public UIScale()
    {
        Name = "UI Scale";
        Description = "Scale the whole menu. 1920x1080 is 1.0x; higher resolutions allow larger values.";
        Min = 0.5f;
        Max = MenuConfig.GetMaxUIScale();
        Decimals = 1;
        Step = 0.1f;
        Unit = "x";
        Value = MenuConfig.UIScale;
    }

    public void SyncFromConfig()
    {
        Max = MenuConfig.GetMaxUIScale();
        SetValue(MenuConfig.UIScale);
    }

    public override string GetDisplayValue()
    {
        Max = MenuConfig.GetMaxUIScale();
        // Shows the resolved scale from MenuConfig rather than the slider's own Value.
        return MenuConfig.GetResolvedUIScale().ToString("F1") + Unit;
    }

    protected override void OnValueChanged(float v)
    {
        Max = MenuConfig.GetMaxUIScale();
        MenuConfig.SetUIScale(v);
    }
}
