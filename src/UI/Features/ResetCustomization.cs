/*
 * A button that restores defaults in two passes and then saves the result.
 */
using TelvaRen.UI;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class ResetCustomization : ButtonFeature
{
    public ResetCustomization()
    {
        Name = "Reset to Defaults";
        Description = "Reset all features and menu settings back to their defaults.";
        ButtonLabel = "Reset";
    }

    public override void Execute()
    {
        // MenuConfig is reset first so that the sync pass below reads the default values.
        MenuConfig.ResetToDefaults();

        FeatureManager manager = FeatureManager.Current;
        // With no FeatureManager, only MenuConfig is reset and nothing is saved.
        if (manager == null) return;
        foreach (Feature feature in manager.All)
        {
            // Settings rows are skipped here because the second loop refreshes them from
            // MenuConfig. Buttons, submenus, separators and info rows are skipped as well.
            if (feature is ISettingsFeature || feature is ButtonFeature || feature is SubmenuFeature ||
                feature is SeparatorFeature || feature is InfoFeature) continue;
            feature.ResetToCapturedDefaults();
        }
        foreach (Feature feature in manager.All)
        {
            if (feature is ISettingsFeature settings)
                settings.SyncFromConfig();
        }

        // Saved only after both passes, so the file receives the reset state.
        ConfigService.SaveCurrent(false);
    }
}
