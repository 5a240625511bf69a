/*
 * Tests the HUD overlays and the Credits page. After Game.Start each test builds by hand the game
 * objects the overlays read (stamina bar, GUI manager, day/night manager, version label), turns
 * rows on with Game.Go, and reads either the drawn screen text or the live TextMeshPro objects.
 * Each test first reruns itself in isolation.
 */
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using TelvaRen.Features.Visuals;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Settings > HUD & UI and Settings > Credits.
/// </summary>
public class HudTests
{
    /// <summary>
    /// Each object gets a RectTransform, which UI components on a plain GameObject need.
    /// </summary>
    private static T Make<T>(string name) where T : Component => new GameObject(name, typeof(RectTransform)).AddComponent<T>();

    [Fact]
    public void NumericalHudLabelsTheStaminaBarUntilItIsTurnedOff()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var bar = Make<StaminaBar>("Bar");
        bar.staminaBar = (RectTransform)bar.transform;
        // The field is private, so reflection sets it; with the bar set up this way the label is
        // expected to read "50".
        typeof(StaminaBar).GetField("desiredStaminaSize", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(bar, 300f);
        GUIManager.instance = Make<GUIManager>("GUIManager");
        GUIManager.instance.bar = bar;
        GUIManager.instance.hudCanvas = Make<Canvas>("HUD");

        Game.Go("Settings", "HUD & UI", "Numerical HUD");
        Game.Frames(3);
        Assert.Contains("50", Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Select(text => text.text));

        Game.Press(KeyCode.Return);
        // Turning the row off removes the labels entirely, so FindObjectsOfTypeAll finds none
        // left.
        Assert.Empty(Resources.FindObjectsOfTypeAll<TextMeshProUGUI>());
    }

    [Fact]
    public void DayNightHudShowsTheGameTimeOrAnEstimate()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "HUD & UI", "Day/Night Time");
        // With no DayNightManager the shown time ends in " ?", an estimate; once one exists at
        // 21.5 with the day ending at 20, the overlay shows "21:30" and "NIGHT".
        Assert.Contains(Game.Screen, text => text.StartsWith("09:") && text.EndsWith(" ?"));
        DayNightManager.instance = Make<DayNightManager>("DayNight");
        DayNightManager.instance.timeOfDay = 21.5f;
        DayNightManager.instance.dayStart = 6f;
        DayNightManager.instance.dayEnd = 20f;
        Game.Frames(40);
        Assert.Contains("NIGHT", Game.Screen);
        Assert.Contains("21:30", Game.Screen);
    }

    [Fact]
    public void WatermarkAndRoomInfoDescribeTheSession()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        // The room line is drawn from the start, before any room exists.
        Assert.Contains(Game.Screen, text => text.StartsWith("Room : Not connected"));
        PhotonHost.CreateRoom("ABCD", "Me");
        PhotonHost.Join("Ann");
        PhotonNetwork.CloudRegion = "eu";
        Game.Go("Settings", "HUD & UI", "Watermark");
        Game.Frames(40);

        Assert.Contains(Game.Screen, text => text.StartsWith("TelvaRen | v3.6.0 | "));
        var roomInfo = Game.Screen.Single(text => text.Contains("Level"));
        // "2 / 4" counts Me and Ann against the room's limit.
        Assert.Contains("Scouts : 2 / 4", roomInfo);
        Assert.Contains("Region : eu", roomInfo);
    }

    [Fact]
    public void CacheAlertAppearsWhenTheCacheIsFromAnotherGameVersion()
    {
        if (Isolated.Outside(this)) return;
        // The cache is written for v1.1.a before start, so no alert appears until the version
        // label shows v1.2.a; the alert then shows both versions without the dot before the
        // letter.
        Directory.CreateDirectory(Game.DataFile("Cache"));
        File.WriteAllText(Game.DataFile("Cache", "spawn_item_cache.json"),
            "{\"Version\":2,\"GameVersion\":\"v1.1.a\",\"ItemCount\":1,\"Items\":[{\"DisplayName\":\"Rope\",\"PrefabName\":\"Rope\"}]}");
        Game.Start();
        Assert.DoesNotContain(Game.Screen, text => text.Contains("Item Cache Rebuild Needed"));

        var label = Make<VersionString>("Version");
        Make<TextMeshProUGUI>("Text").transform.SetParent(label.transform, false);
        label.GetComponentInChildren<TextMeshProUGUI>(true).text = "v1.2.a";
        // 61 frames cover the once-a-second lookup of the version label.
        Game.Frames(61);

        Assert.Contains(Game.Screen, text => text.Contains("Item Cache Rebuild Needed"));
        Assert.Contains(Game.Screen, text => text.StartsWith("Game v1.2a") && text.Contains("Cached v1.1a"));
    }

    [Fact]
    public void CreditsListTheAuthorAndTheUser()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Game.Go("Settings", "Credits");
        Assert.Contains("Developed by", Game.Screen);
        Assert.Contains("Mivenia", Game.Screen);
        Assert.Contains("YOU", Game.Screen);
    }
}
