using TelvaRen.Core;

namespace TelvaRen.UI.Features;

/// <summary>
///     Toggles between the classic list menu and the click-style window UI.
/// </summary>
public class ClickGuiMode : Feature, ISettingsFeature
{
    public ClickGuiMode()
    {
        Name = "Click GUI";
        Description = "Use the click-style window UI with tabs, checkboxes, and sliders. Disable to return to the classic list menu.";
        Enabled = MenuConfig.UseClickGui;
    }

    public void SyncFromConfig() => Enabled = MenuConfig.UseClickGui;

    /// <summary>
    /// Only updates the flag. Unlike the auto-load and auto-save toggles, no save is triggered
    /// here.
    /// </summary>
    protected override void OnEnable() => MenuConfig.UseClickGui = true;

    protected override void OnDisable() => MenuConfig.UseClickGui = false;
}
