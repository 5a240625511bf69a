/*
 * Mirrors MenuConfig.AutoSave as an on/off setting. Each toggle writes the flag and saves the
 * current config immediately, unless ConfigService is applying a config or shutting down.
 */
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

/// <summary>
///     Toggles whether config changes are saved back to disk automatically.
/// </summary>
public class AutoSaveConfig : Feature, ISettingsFeature
{
    public AutoSaveConfig()
    {
        Name = "Auto Save";
        Description = "Automatically save config changes without pressing Save.";
        Enabled = MenuConfig.AutoSave;
    }

    public void SyncFromConfig() => Enabled = MenuConfig.AutoSave;

    protected override void OnEnable() => SetFlag(true);

    protected override void OnDisable() => SetFlag(false);

    private static void SetFlag(bool value)
    {
        // The in-memory flag always changes; only the write to disk waits on the guard below.
        MenuConfig.AutoSave = value;
        if (!TelvaRen.Core.ConfigService.IsApplying &&
            !TelvaRen.Core.ConfigService.IsShuttingDown)
            TelvaRen.Core.ConfigService.SaveCurrent();
    }
}
