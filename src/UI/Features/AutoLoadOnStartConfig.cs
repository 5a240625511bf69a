/*
 * Mirrors MenuConfig.AutoLoadOnStart as an on/off setting. Enabling or disabling writes the flag
 * and saves the config at once, except while ConfigService is applying a config or shutting down.
 */
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

/// <summary>
///     Toggles whether TelvaRen reapplies the saved config automatically during startup.
/// </summary>
public class AutoLoadOnStartConfig : Feature, ISettingsFeature
{
    public AutoLoadOnStartConfig()
    {
        Name = "Auto Load on Start";
        Description = "Load the saved config automatically when TelvaRen starts.";
        Enabled = MenuConfig.AutoLoadOnStart;
    }

    public void SyncFromConfig() => Enabled = MenuConfig.AutoLoadOnStart;

    protected override void OnEnable() => SetFlag(true);

    protected override void OnDisable() => SetFlag(false);

    private static void SetFlag(bool value)
    {
        // The flag is written before the guard, so it changes in memory even when the save is
        // skipped.
        MenuConfig.AutoLoadOnStart = value;
        if (!TelvaRen.Core.ConfigService.IsApplying &&
            !TelvaRen.Core.ConfigService.IsShuttingDown)
            TelvaRen.Core.ConfigService.SaveCurrent();
    }
}
