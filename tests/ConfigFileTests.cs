/*
 * These tests check ConfigService's file rules directly, along with start-up when the stored
 * config is broken. Saved names are cleaned up, and the main config.json can be neither renamed
 * nor deleted. Unreadable JSON is logged, and the menu keeps its defaults.
 */
using TelvaRen.Core;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The file rules that Settings > Config rests on.
/// </summary>
public class ConfigFileTests
{
    [Fact]
    public void NamesAreSanitisedAndTheMainFileIsNeitherRenamedNorDeleted()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Assert.True(ConfigService.SaveCurrentAs("config_My Setup.v2"));
        Assert.True(ConfigService.SaveCurrentAs("   "));
        Assert.True(ConfigService.SaveCurrent());
        // The expected list shows the cleaning: "config_My Setup.v2" is saved as
        // config_My_Setup.json, and the blank name gets the numbered config_1.json.
        Assert.Equal(new[] { "config.json", "config_1.json", "config_My_Setup.json" },
            ConfigService.GetConfigFiles().Select(file => file.FileName));

        // This rename fails because "My Setup" cleans to the name of the file that already exists.
        Assert.False(ConfigService.RenameFile("config_1.json", "My Setup"));
        Assert.False(ConfigService.RenameFile("config.json", "Other"));
        Assert.False(ConfigService.DeleteFile("config.json"));
        Assert.True(ConfigService.RenameFile("config_1.json", "Second"));
        Assert.True(File.Exists(Game.DataFile("Configs", "config_Second.json")));
    }

    [Fact]
    public void AnUnreadableConfigLeavesTheDefaults()
    {
        if (Isolated.Outside(this)) return;
        Directory.CreateDirectory(Game.DataFile("Configs"));
        File.WriteAllText(Game.DataFile("Configs", "config.json"), "{ not json");

        Game.Start();

        Assert.Contains(Game.Log, line => line.Contains("Failed to read config"));
        Assert.Contains("Settings", Game.Log.Single(line => line.Contains("loaded: pages")));
        Assert.Equal(480f, TelvaRen.UI.MenuConfig.MenuWidth);
    }
}
