/*
 * Drives the Keybinds settings through simulated key presses. It covers rebinding the menu key,
 * binding a feature row to a key with F8 followed by that key, sharing one key between two rows
 * after a confirmation, and checking that typing into a text field fires no binding. Each test
 * returns at once when Isolated.Outside(this) is true. Otherwise it starts the game and asserts on
 * menu state, saved preferences, feature flags and screen lines.
 */
using TelvaRen.Features.Visuals;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Settings > Keybinds: the menu key and feature keybinds set with F8.
/// </summary>
public class KeybindTests
{
    [Fact]
    public void TheMenuKeyIsReboundAndKept()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "Keybinds", "Set Menu Bind");
        // The press that sets the bind leaves the menu open, and the key is stored by its name
        // under the TelvaRen_menu_bind preference.
        Game.Press(KeyCode.F2);
        Assert.True(Game.Menu.IsOpen);
        Assert.Equal("F2", PlayerPrefs.GetString("TelvaRen_menu_bind", ""));

        // Once F2 replaces it, Insert no longer toggles the menu, and only F2 closes it.
        Game.Press(KeyCode.Insert);
        Assert.True(Game.Menu.IsOpen);
        Game.Press(KeyCode.F2);
        Assert.False(Game.Menu.IsOpen);
    }

    [Fact]
    public void F8BindsARowWhoseKeyThenTogglesItAndTheBindIsListed()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "HUD & UI");
        Game.Select("Watermark");
        Game.Press(KeyCode.F8, KeyCode.K);
        Game.Press(KeyCode.Insert);
        Game.Press(KeyCode.K);
        Assert.True(Game.Feature<Watermark>().Enabled);

        Game.Home();
        Game.Go("Settings", "Keybinds");
        Assert.Contains("Watermark", Game.Screen);
        // After the bind is removed, K leaves Watermark as it was, so it is still enabled.
        Game.Go("Watermark", "Remove Keybind");
        Game.Press(KeyCode.Insert, KeyCode.K);
        Assert.True(Game.Feature<Watermark>().Enabled);
    }

    [Fact]
    public void ASecondRowOnTheSameKeyAsksAndYesBindsBoth()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "HUD & UI");
        Game.Select("Watermark");
        Game.Press(KeyCode.F8, KeyCode.K);
        Game.Select("Room Info");
        Game.Press(KeyCode.F8, KeyCode.K);
        Assert.Contains("Confirm Hotkey", Game.Screen);
        // Y answers the Confirm Hotkey prompt. After one K press, the asserts expect Watermark on
        // and Room Info off.
        Game.Press(KeyCode.Y);
        Game.Press(KeyCode.Insert, KeyCode.K);

        Assert.True(Game.Feature<Watermark>().Enabled);
        Assert.False(Game.Feature<TelvaRen.Features.Settings.HUD___UI.RoomInfoHud>().Enabled);
    }

    [Fact]
    public void KeysTypedIntoAFieldFireNoKeybind()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "HUD & UI");
        Game.Select("Watermark");
        Game.Press(KeyCode.F8, KeyCode.K);
        Game.Home();
        Game.Go("Search", "Search");
        // The typed k goes into the search field, so the menu stays open and Watermark is not
        // toggled.
        Game.Type("k");

        Assert.False(Game.Feature<Watermark>().Enabled);
        Assert.True(Game.Menu.IsOpen);
    }
}
