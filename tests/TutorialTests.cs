/*
 * Runs the first-run flow on a fresh data folder and its replay from Settings, checking what each
 * choice writes under State and Configs. On first run, the welcome screen keeps the menu closed
 * until both the tutorial and the Discord prompt have been answered. After that, the newly bound
 * key opens the menu.
 */
using TelvaRen.UI;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The first-run tutorial and prompt on a fresh data folder, and Settings > Replay Tutorial.
/// </summary>
public class TutorialTests
{
    [Fact]
    public void AFreshStartAsksForTheMenuKeyAndStyleBeforeTheMenu()
    {
        if (Isolated.Outside(this)) return;
        Game.Start(firstRun: true);

        Assert.Contains("Welcome to TelvaRen!", Game.Screen);
        Game.Press(KeyCode.Insert);
        // Insert does nothing while the welcome screen is up.
        Assert.False(Game.Menu.IsOpen);

        Game.Click("Set Menu Key");
        // F3 becomes the menu key here, and pressing it again at the end shows that the binding
        // took.
        Game.Press(KeyCode.F3);
        Game.Click("Classic List Menu");
        Game.Click("Next");
        Game.Click("Skip Tutorial");
        Assert.Equal("1", File.ReadAllText(Game.DataFile("State", "tutorial_completed")));

        Assert.Contains("Join the TelvaRen Discord?", Game.Screen);
        Game.Click("Not Now");
        Assert.True(File.Exists(Game.DataFile("State", "discord_prompt_seen")));
        Game.Press(KeyCode.F3);
        Assert.True(Game.Menu.IsOpen);
        Assert.Contains("Settings", Game.Screen);
    }

    [Fact]
    public void ReplayStartsAtTheStyleChoiceAndTheChoiceIsSaved()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "Replay Tutorial");
        // Split keeps only the text before " Both", so a screen line that runs on past the prompt
        // still matches exactly.
        Assert.Contains("Pick your interface style to get started.", Game.Screen.Select(text => text.Split(" Both")[0]));
        Game.Click("Click GUI");
        Assert.True(MenuConfig.UseClickGui);
        Assert.Contains("\"useClickGui\": true", File.ReadAllText(Game.DataFile("Configs", "config.json")));
    }
}
