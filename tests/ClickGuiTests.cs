/*
 * These tests switch the menu to its click GUI and drive it with the same Game helper the
 * list-menu tests use. The first test moves through the sidebar pages, toggles a row, edits a
 * number field, saves and closes. The second checks that keys pressed while a text field has focus
 * stay in that field.
 */
using TelvaRen.Features.Search;
using TelvaRen.Features.Visuals;
using TelvaRen.UI;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Settings > Appearance > Click GUI: the menu as a click GUI with a page sidebar.
/// </summary>
public class ClickGuiTests
{
    [Fact]
    public void TheClickGuiShowsThePagesAndClicksChangeRowsAsTheListMenuDoes()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "Appearance", "Click GUI");
        Assert.True(MenuConfig.UseClickGui);
        Assert.Contains("TELVAREN", Game.Screen);
        Game.Click("Search");
        Game.Click("Settings");
        Game.Click("Layout");
        Game.Click("Show Breadcrumb");
        Assert.False(MenuConfig.ShowBreadcrumb);
        // The width row is clicked by its shown value. Three Backspaces clear "480" before "600"
        // is typed, and Return commits it.
        Game.Click("480px");
        Game.Press(KeyCode.Backspace, KeyCode.Backspace, KeyCode.Backspace);
        Game.Type("600");
        Game.Press(KeyCode.Return);
        Assert.Equal(600f, MenuConfig.MenuWidth);

        Game.Click("Layout");
        Game.Click("Config");
        Game.Click("Save");
        Assert.Contains("\"menuWidth\": 600.0", File.ReadAllText(Game.DataFile("Configs", "config.json")));
        Game.Click("X");
        Assert.False(Game.Menu.IsOpen);
    }

    [Fact]
    public void KeysTypedIntoAFieldReachNeitherTheGameNorTheMenu()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "Appearance", "Click GUI");
        Game.Click("Settings");
        Game.Click("HUD & UI");
        Game.Click("Watermark");
        Game.Press(KeyCode.F8, KeyCode.K);
        Game.Click("Search");
        Game.Click("Type to search");
        // Insert is the menu bind, saved as "Insert" in the config. Inside the field it neither
        // closes the menu nor adds text, so the value stays "k".
        Game.Press(KeyCode.K, KeyCode.Insert);

        Assert.Equal("k", Game.Feature<MenuSearchText>().Value);
        Assert.True(Game.Feature<Watermark>().Enabled);
        Assert.True(Game.Menu.IsOpen);
        Assert.True(BlocksPlayerInput());
        // After Escape leaves the field, the next K reaches the game and turns the watermark off.
        // This shows that the earlier K presses made inside the field had not reached the game.
        Game.Press(KeyCode.Escape, KeyCode.K);
        Assert.False(BlocksPlayerInput());
        Assert.False(Game.Feature<Watermark>().Enabled);
    }

    /// <summary>
    /// MenuInputCapture is found by name through reflection. If the type or property is missing,
    /// the null-forgiving chain ends in a NullReferenceException rather than a false result.
    /// </summary>
    private static bool BlocksPlayerInput() =>
        (bool)typeof(MenuUI).Assembly.GetType("TelvaRen.UI.MenuInputCapture")!.GetProperty("BlocksPlayerInput")!.GetValue(null)!;
}
