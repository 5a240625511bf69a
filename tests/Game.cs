using System.Collections;
using System.Reflection;
using TelvaRen.Core;
using TelvaRen.UI;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Starts the plug-in as GameHost does (a GameObject, the plug-in added to it, frames run by the
/// stand-in engine) and drives it the way a user does, with keys.
/// </summary>
internal static class Game
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelvaRen", "Peak");

    public static string DataFile(params string[] parts) => Path.Combine(DataFolder, Path.Combine(parts));

    public static List<string> Log { get; } = new();

    public static IReadOnlyList<string> Screen => StandInEngine.LastFrameText;

    public static MenuUI Menu => Plugin.MenuUi!;

    /// <summary>
    /// With firstRun false the tutorial and the Discord prompt count as already seen.
    /// </summary>
    public static void Start(bool firstRun = false)
    {
        if (!firstRun)
        {
            Directory.CreateDirectory(DataFile("State"));
            File.WriteAllText(DataFile("State", "tutorial_completed"), "1");
            File.WriteAllText(DataFile("State", "discord_prompt_seen"), "1");
        }

        StandInEngine.Reset();
        StandInGame.Start();
        Application.logMessageReceived += (message, _, _) => Log.Add(message);
        _ = typeof(Steamworks.CSteamID).Assembly; // loaded at start, as Unity loads every game assembly
        UseThisRunsSteam();
        new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));
        Frames(2);
    }

    /// <summary>
    /// SteamPlayerActions finds Steamworks and game types by name over every loaded assembly; in an
    /// isolated run that would be another run's copy, so its cache is pointed at this run's.
    /// </summary>
    private static void UseThisRunsSteam()
    {
        var cache = (Dictionary<string, Type>)typeof(Plugin).Assembly.GetType("TelvaRen.Runtime.Player.SteamPlayerActions")!
            .GetField("SteamworksTypeCache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        foreach (var type in typeof(Steamworks.CSteamID).Assembly.GetTypes().Where(type => type.IsPublic))
            cache[type.FullName!] = type;
        cache["SteamLobbyHandler"] = typeof(SteamLobbyHandler);
    }

    public static void Quit() => StandInEngine.Quit();

    public static void Frames(int count)
    {
        for (var i = 0; i < count; i++)
            StandInEngine.RunFrame();
    }

    public static void Press(params KeyCode[] keys)
    {
        foreach (var key in keys)
        {
            StandInEngine.QueueKey(key);
            Frames(2);
        }
    }

    public static void Type(string text)
    {
        foreach (var c in text)
        {
            StandInEngine.QueueChar(c);
            Frames(1);
        }

        Frames(1);
    }

    /// <summary>
    /// Clicks the centre of the button drawn with this text in the last frame.
    /// </summary>
    public static void Click(string buttonText)
    {
        StandInEngine.QueueClick(StandInEngine.ButtonCenter(buttonText));
        Frames(2);
    }

    /// <summary>
    /// Opens the menu if needed, then for each name moves down to that row and presses Enter.
    /// </summary>
    public static void Go(params string[] rowNames)
    {
        if (!Menu.IsOpen)
            Press(KeyCode.Insert);
        foreach (var name in rowNames)
        {
            Select(name);
            Press(KeyCode.Return);
        }
    }

    /// <summary>
    /// Opens the menu if needed and goes back to its top level.
    /// </summary>
    public static void Home()
    {
        if (!Menu.IsOpen)
            Press(KeyCode.Insert);
        for (var i = 0; i < 8 && MenuField("_category") != null; i++)
            Press(KeyCode.Escape);
    }

    public static void Select(string rowName)
    {
        for (var i = 0; i < 64 && SelectedName != rowName; i++)
            Press(KeyCode.DownArrow);
        Assert.Equal(rowName, SelectedName);
    }

    public static object? SelectedRow
    {
        get
        {
            var rows = (IList)MenuField("_rows")!;
            var selected = (int)MenuField("_selected")!;
            return selected < rows.Count ? rows[selected] : null;
        }
    }

    private static object? MenuField(string name) => typeof(MenuUI).GetField(name, Private)!.GetValue(Menu);

    private static string? SelectedName => SelectedRow is Feature feature ? feature.Name : SelectedRow as string;

    public static T Feature<T>() where T : Feature => FeatureManager.Current!.Find<T>()!;
}
