/*
 * Exercises the list menu from start-up: the load log line naming the pages, Insert toggling the
 * menu, moving into submenus by row name, editing boolean, number, colour and text rows, and
 * Escape stepping back one level. Each test returns early when Isolated.Outside(this) is true. It
 * then reads results from MenuConfig, the selected row or the screen lines.
 */
using TelvaRen.Core;
using TelvaRen.UI;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The start and the list menu: open with Insert, move, enter submenus, edit rows, go back.
/// </summary>
public class MenuTests
{
    [Fact]
    public void StartLoadsThePagesAndInsertOpensTheMenu()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        // The load line carries the version and the page list, which ends with Settings and
        // Search.
        Assert.Contains(Game.Log, line => line.Contains("TelvaRen 3.6.0 loaded: pages ") && line.Contains("Settings, Search;"));
        // The menu starts closed, so no Settings line is on screen until Insert is pressed.
        Assert.DoesNotContain("Settings", Game.Screen);
        Game.Press(KeyCode.Insert);
        Assert.Contains("Settings", Game.Screen);
        Assert.Contains("Search", Game.Screen);
        Game.Press(KeyCode.Insert);
        Assert.False(Game.Menu.IsOpen);
    }

    [Fact]
    public void RowsToggleAndEscapeGoesBack()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "Layout");
        Assert.Contains("Home › Settings › Layout", Game.Screen);
        Game.Select("Show Breadcrumb");
        // Return on a boolean row flips it. The assert expects Show Breadcrumb off afterwards, and
        // the Layout page stays open.
        Game.Press(KeyCode.Return);
        Assert.False(MenuConfig.ShowBreadcrumb);
        Assert.Contains("Layout", Game.Screen);
        Game.Press(KeyCode.Escape);
        Assert.Contains("Settings", Game.Screen);
        Assert.Contains("Appearance", Game.Screen);
    }

    [Fact]
    public void NumberTextAndColourRowsAreEdited()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "Layout");
        Game.Select("Menu Width");
        Game.Press(KeyCode.RightArrow, KeyCode.RightArrow);
        // Two right-arrow steps give 482. Return then opens the value as text, three backspaces
        // clear its three digits, and the second Return commits 600.
        Assert.Equal(482f, MenuConfig.MenuWidth);
        Game.Press(KeyCode.Return);
        Game.Press(KeyCode.Backspace, KeyCode.Backspace, KeyCode.Backspace);
        Game.Type("600");
        Game.Press(KeyCode.Return);
        Assert.Equal(600f, MenuConfig.MenuWidth);

        Game.Press(KeyCode.Escape);
        Game.Go("Appearance", "Accent Color");
        var before = MenuConfig.AccentColor;
        // Arrows and Return on a colour row change the accent; the assert only checks that it
        // differs from the value before.
        Game.Press(KeyCode.RightArrow, KeyCode.RightArrow, KeyCode.Return);
        Assert.NotEqual(before, MenuConfig.AccentColor);

        Game.Press(KeyCode.Escape);
        Game.Go("Config", "Custom Saves", "New File Name");
        Game.Press(KeyCode.Backspace);
        Game.Type("Farm Run");
        Game.Press(KeyCode.Return);
        // The edited text is read back from the selected row, which must be a TextFeature.
        Assert.Equal("Farm Run", ((TextFeature)Game.SelectedRow!).Value);
    }
}
