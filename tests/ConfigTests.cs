/*
 * These tests cover saving, loading, auto-save, auto-load at start, custom save files and Reset to
 * Defaults. They mostly act through menu rows and then read config.json, or the feature and
 * MenuConfig state, back.
 */
using Newtonsoft.Json.Linq;
using TelvaRen.Core;
using TelvaRen.Features.Visuals;
using TelvaRen.UI;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Settings > Config and Reset to Defaults.
/// </summary>
public class ConfigTests
{
    /// <summary>
    /// The file is read and parsed again on each access, so the value reflects the latest write.
    /// </summary>
    private static JObject MainConfig => JObject.Parse(File.ReadAllText(Game.DataFile("Configs", "config.json")));

    /// <summary>
    /// Single throws if the feature id is missing or appears twice.
    /// </summary>
    private static JToken FeatureState(JObject config, string id) =>
        config["features"]!.Single(feature => (string?)feature["id"] == id);

    [Fact]
    public void SaveWritesMenuAndFeatureStatesAndLoadRestoresThem()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "HUD & UI", "Watermark");
        Game.Press(KeyCode.Escape);
        Game.Go("Layout");
        Game.Select("Visible Rows");
        // RightArrow moves Visible Rows up one step, from the default 10 to the 11 checked below.
        Game.Press(KeyCode.RightArrow, KeyCode.Escape);
        Game.Go("Config", "Save");

        var saved = MainConfig;
        Assert.Equal(4, (int)saved["version"]!);
        Assert.Equal(11, (int)saved["menu"]!["maxVisibleRows"]!);
        Assert.True((bool)FeatureState(saved, typeof(Watermark).FullName!)["enabled"]!);
        Assert.Equal("Insert", (string?)saved["menu"]!["menuBind"]);

        Game.Feature<Watermark>().Enabled = false;
        Game.Select("Load");
        Game.Press(KeyCode.Return);
        Assert.True(Game.Feature<Watermark>().Enabled);
        Assert.Equal(11, MenuConfig.MaxVisibleRows);
    }

    [Fact]
    public void AChangeIsSavedAboutASecondLater()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Feature<Watermark>().Enabled = true;
        // 30 frames are too early for the delayed save, while 70 frames in all are enough for it.
        Game.Frames(30);
        Assert.False(File.Exists(Game.DataFile("Configs", "config.json")));
        Game.Frames(40);
        Assert.True((bool)FeatureState(MainConfig, typeof(Watermark).FullName!)["enabled"]!);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheStoredConfigIsAppliedAtStartOnlyWithAutoLoad(bool autoLoad)
    {
        if (Isolated.Outside(this, new object[] { autoLoad })) return;
        Directory.CreateDirectory(Game.DataFile("Configs"));
        File.WriteAllText(Game.DataFile("Configs", "config.json"), new JObject
        {
            ["version"] = 4,
            ["menu"] = new JObject { ["autoLoadOnStart"] = autoLoad, ["autoSave"] = true, ["maxVisibleRows"] = 50, ["menuWidth"] = double.NaN, ["uiScale"] = 1 },
            ["features"] = new JArray(new JObject { ["id"] = typeof(Watermark).FullName, ["enabled"] = true })
        }.ToString());

        Game.Start();

        Assert.Equal(autoLoad, Game.Feature<Watermark>().Enabled);
        // Stored values are brought into the rows' ranges; a broken width falls back.
        Assert.Equal(autoLoad ? 18 : 10, MenuConfig.MaxVisibleRows);
        Assert.Equal(480f, MenuConfig.MenuWidth);
    }

    [Fact]
    public void CustomSavesAreWrittenListedLoadedAndDeleted()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "Config", "Custom Saves", "New File Name");
        Game.Press(KeyCode.Backspace);
        Game.Type("Farm Run");
        Game.Press(KeyCode.Return);
        Game.Go("Save Custom");
        var path = Game.DataFile("Configs", "config_Farm_Run.json");
        // The typed "Farm Run" is stored with its space replaced, both in the file name
        // config_Farm_Run.json and in the display name Farm_Run.
        Assert.Equal("Farm_Run", (string?)JObject.Parse(File.ReadAllText(path))["metadata"]!["displayName"]);

        Game.Feature<Watermark>().Enabled = true;
        // The custom file was saved with the watermark off. Loading it after this change turns the
        // watermark off again.
        Game.Frames(60);
        Game.Go("Farm_Run");
        Assert.Contains("CONFIG FILE", Game.Screen);
        Game.Go("Load");
        Assert.False(Game.Feature<Watermark>().Enabled);
        Game.Go("Delete");
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ResetToDefaultsRestoresRowsAndMenuSettingsAndSaves()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Feature<Watermark>().Enabled = true;
        // The value is moved away from its default of 1, so the reset below can be seen to restore
        // it.
        Game.Feature<TelvaRen.Features.Settings.HUD___UI.NumericalHud>().SetValue(1.5f);
        MenuConfig.MenuWidth = 700f;
        Game.Go("Settings", "Reset to Defaults");

        Assert.False(Game.Feature<Watermark>().Enabled);
        Assert.Equal(1f, Game.Feature<TelvaRen.Features.Settings.HUD___UI.NumericalHud>().Value);
        Assert.Equal(480f, MenuConfig.MenuWidth);
        // The reset also writes the main file, which now holds the default width of 480.
        Assert.Equal(480f, (float)MainConfig["menu"]!["menuWidth"]!);
    }
}
