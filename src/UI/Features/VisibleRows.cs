/*
 * A slider from 6 to 18 rows, bound to MenuConfig.MaxVisibleRows. SyncFromConfig reloads it from
 * the config.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class VisibleRows : NumberFeature, ISettingsFeature
{
    public VisibleRows()
    {
        Name = "Visible Rows";
        Description = "Maximum number of rows shown before scrolling kicks in.";
        Min = 6f;
        Max = 18f;
        Decimals = 0;
        Step = 1f;
        Value = MenuConfig.MaxVisibleRows;
    }

    public void SyncFromConfig()
    {
        SetValue(MenuConfig.MaxVisibleRows);
    }

    protected override void OnValueChanged(float v)
    {
        // The config stores an int. Mathf.RoundToInt rounds halves to even, so 7.5 becomes 8 and
        // 8.5 also becomes 8.
        MenuConfig.MaxVisibleRows = UnityEngine.Mathf.RoundToInt(v);
    }
}
