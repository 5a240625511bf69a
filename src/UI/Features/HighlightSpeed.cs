/*
 * A slider from 4 to 40 in whole steps, bound to MenuConfig.HighlightLerpSpeed. Each change is
 * written straight through, and SyncFromConfig reads the value back after MenuConfig changes
 * elsewhere, as ResetCustomization does.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class HighlightSpeed : NumberFeature, ISettingsFeature
{
    public HighlightSpeed()
    {
        Name = "Highlight Speed";
        Description = "How quickly the white highlight slides between rows. Higher = snappier.";
        Min = 4f;
        Max = 40f;
        Decimals = 0;
        Step = 1f;
        Value = MenuConfig.HighlightLerpSpeed;
    }

    public void SyncFromConfig()
    {
        SetValue(MenuConfig.HighlightLerpSpeed);
    }

    protected override void OnValueChanged(float v)
    {
        MenuConfig.HighlightLerpSpeed = v;
    }
}
