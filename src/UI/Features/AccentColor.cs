/*
 * Connects a color-picker setting to the menu accent held in MenuConfig. The constructor seeds
 * Value from the current accent. Picker edits go back through OnColorChanged to
 * MenuConfig.SetAccentColor, and SyncFromConfig pushes the stored accent into the picker through
 * SetColor.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.UI.Features;

/// <summary>
///     RGB color picker + preset swatches for the TelvaRen menu accent.
/// </summary>
public class AccentColor : ColorFeature, ISettingsFeature
{
    public AccentColor()
    {
        Name = "Accent Color";
        Description = "Pick the menu accent color with the color picker and preset swatches.";
        Value = MenuConfig.AccentColor;
    }

    public override int PresetCount => MenuConfig.Presets.Length;

    public void SyncFromConfig() => SetColor(MenuConfig.AccentColor);

    /// <summary>
    /// An out-of-range index yields an empty name here and white from GetPresetColor, so callers
    /// can probe any index without an exception.
    /// </summary>
    public override string GetPresetName(int index) =>
        index >= 0 && index < MenuConfig.Presets.Length ? MenuConfig.Presets[index].Name : string.Empty;

    public override Color GetPresetColor(int index) =>
        index >= 0 && index < MenuConfig.Presets.Length ? MenuConfig.Presets[index].Color : Color.white;

    public override void ApplyPreset(int index)
    {
        // Out-of-range indices are ignored. Otherwise MenuConfig applies the preset, Value is
        // reread from the resulting accent, and the config is marked dirty.
        if (index < 0 || index >= MenuConfig.Presets.Length)
            return;

        MenuConfig.ApplyPreset(index);
        Value = MenuConfig.AccentColor;
        TelvaRen.Core.ConfigService.MarkDirty();
    }

    protected override void OnColorChanged(Color newColor) =>
        MenuConfig.SetAccentColor(newColor);
}
