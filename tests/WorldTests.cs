using TelvaRen.Features.Visuals;
using TelvaRen.Features.Visuals.Lava;
using TelvaRen.Features.Visuals.Rope;
using TelvaRen.Features.World;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The World page on the stand-in level that GameHost's "level" line loads.
/// </summary>
public class WorldTests
{
    private static readonly Color Red = new(1f, 0f, 0f);
    /// <summary>
    /// Read fresh from the global shader property each time, so it shows whatever the last frame
    /// wrote.
    /// </summary>
    private static Color Sky => Shader.GetGlobalColor(Shader.PropertyToID("SkyTopColor"));

    /// <summary>
    /// Includes inactive objects and returns the first one with the given name, or the first of any
    /// name when none is given. First throws if nothing matches.
    /// </summary>
    private static T Find<T>(string name = null) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(c => name == null || c.name == name);

    /// <summary>
    /// Reads the per-renderer override block of material slot 0. The tests treat an all-zero result
    /// as no tint override at all.
    /// </summary>
    private static Color Tint(string renderer)
    {
        var block = new MaterialPropertyBlock();
        Find<Renderer>(renderer).GetPropertyBlock(block, 0);
        return block.GetColor(Shader.PropertyToID("_Color"));
    }

    private static void StartInLevel()
    {
        Game.Start();
        StandInGame.LoadLevel("Level_1");
        Game.Frames(2);
    }

    [Fact]
    public void SkyColourOutlastsTheDayCycleAndResetRestoresTheProfileAndFog()
    {
        if (Isolated.Outside(this)) return;
        StartInLevel();
        // Captured before any override, so the reset can be compared with the level's own sky
        // colour.
        var profile = Sky;

        Game.Feature<AtmosphereSkyColor>().SetColor(Red);
        // Three frames give the day cycle time to write its own sky colour, which the override
        // must outlast.
        Game.Frames(3);
        Assert.Equal(Red, Sky);
        // Going to the row turns Disable Fog on, and Return turns it off again.
        Game.Go("World", "Environment", "Sky", "Disable Fog");
        Assert.False(RenderSettings.fog);
        Game.Press(KeyCode.Return);
        Assert.True(RenderSettings.fog);

        Game.Go("Reset to Scene Default");
        Game.Frames(3);
        Assert.Equal(profile, Sky);
        Assert.Contains(Game.Screen, text => text.Contains("DayNightManager · sun · moon · 1 rain system"));
    }

    [Fact]
    public void RainIsHiddenTintedAndThickenedThenReset()
    {
        if (Isolated.Outside(this)) return;
        StartInLevel();
        // part[0] is the storm visual's first rain particle system.
        var rain = Find<StormVisual>().part[0];

        Game.Go("World", "Environment", "Rain", "Rain Visible");
        Game.Feature<RainColor>().SetColor(Red);
        Game.Feature<RainIntensity>().SetValue(2f);
        Assert.False(rain.GetComponent<ParticleSystemRenderer>().enabled);
        Assert.Equal(Red, rain.main.startColor.color);
        // Intensity 2 doubles the scene's rate of 200 per second to 400.
        Assert.Equal(400f, rain.emission.rateOverTimeMultiplier);

        Game.Go("Reset to Scene Default");
        Assert.True(rain.GetComponent<ParticleSystemRenderer>().enabled);
        Assert.Equal(new Color(0.7f, 0.8f, 1f), rain.main.startColor.color);
        Assert.Equal(200f, rain.emission.rateOverTimeMultiplier);
        Assert.True(Game.Feature<RainVisible>().Enabled);
    }

    [Theory]
    [InlineData("Sun", "Sun Visible", "Reset to Scene Default")]
    [InlineData("Moon", "Moon Visible", "Reset Moon to Scene Default")]
    public void SunAndMoonStayHiddenAndRecolouredThroughTheCycleUntilReset(string light, string visibleRow, string resetRow)
    {
        if (Isolated.Outside(this, new object[] { light, visibleRow, resetRow })) return;
        StartInLevel();
        var target = Find<Light>(light);
        var profile = target.color;

        // The moon has its own reset row, so each case names the row that restores its light.
        Game.Go("World", "Environment", light, visibleRow);
        if (light == "Sun") Game.Feature<SunColor>().SetColor(Red);
        else Game.Feature<MoonColor>().SetColor(Red);
        Game.Frames(3);
        Assert.False(target.enabled);
        Assert.Equal(Red, target.color);

        Game.Go(resetRow);
        Game.Frames(3);
        Assert.True(target.enabled);
        Assert.Equal(profile, target.color);
    }

    [Fact]
    public void RopeAndAnchorTakeTheLocalColourUntilReset()
    {
        if (Isolated.Outside(this)) return;
        StartInLevel();
        // The rope is tinted on its material directly, while the anchor is tinted through a
        // property block. Reset must therefore restore the first and clear the second.
        var rope = Find<RopeBoneVisualizer>().ropeMaterial;
        var colour = Shader.PropertyToID("_Color");
        var original = rope.GetColor(colour);

        Game.Feature<RopePlacedColor>().SetColor(Red);
        Game.Frames(2);
        Assert.Equal(Red, rope.GetColor(colour));
        Assert.Equal(Red, Tint("AnchorPart"));

        Game.Go("World", "Environment", "Rope", "Reset Colors");
        Assert.Equal(original, rope.GetColor(colour));
        Assert.Equal(default, Tint("AnchorPart"));
    }

    [Fact]
    public void LavaSurfaceAndRisingLavaAreTintedApartAndReset()
    {
        if (Isolated.Outside(this)) return;
        StartInLevel();

        Game.Feature<LavaSurfaceColor>().SetColor(Red);
        Game.Frames(2);
        Assert.Equal(Red, Tint("LavaPool"));
        // Only the pool takes the surface colour; RisingLava keeps no override, which shows the
        // two are tinted apart.
        Assert.Equal(default, Tint("RisingLava"));

        Game.Go("World", "Environment", "Lava", "Colors", "Reset Colors");
        Assert.Equal(default, Tint("LavaPool"));
    }

    [Fact]
    public void BugleIsSilentWhileTheRowIsOn()
    {
        if (Isolated.Outside(this)) return;
        StartInLevel();
        StandInGame.AddItemPrefab("Bugle");
        StandInGame.Spawn("Bugle");

        Game.Go("World", "Environment", "Disable Bugle SFX");
        StandInGame.Play("Bugle");
        Assert.DoesNotContain("Audio: Bugle SFX plays", Game.Log);

        Game.Press(KeyCode.Return);
        StandInGame.Play("Bugle");
        Assert.Contains("Audio: Bugle SFX plays", Game.Log);
    }

    [Fact]
    public void PingsShowTheirDistanceAndTakeTheScale()
    {
        if (Isolated.Outside(this)) return;
        StartInLevel();
        // The ping sits 12 units along z from the origin, so its label should read 12 m.
        var ping = StandInGame.Ping(new Vector3(0f, 0f, 12f));

        Game.Go("World", "Pings", "Ping Distance");
        Game.Frames(2);
        Assert.Contains("12 m", Game.Screen);

        // Scale 2 sets the ping's local scale to 2, and setting 1 afterwards brings it back to 1.
        Game.Feature<PingPointScale>().SetValue(2f);
        Game.Frames(2);
        Assert.Equal(2f, ping.transform.localScale.x);
        Game.Feature<PingPointScale>().SetValue(1f);
        Game.Frames(2);
        Assert.Equal(1f, ping.transform.localScale.x);
    }

    /// <summary>
    /// Restores give back what the scene held when the override began, not the stand-in's
    /// defaults: a rain rate the game changed before, and the fog of a level loaded meanwhile.
    /// </summary>
    [Fact]
    public void RestoresGiveBackTheValuesCapturedFromTheScene()
    {
        if (Isolated.Outside(this)) return;
        StartInLevel();
        var rain = Find<StormVisual>().part[0];
        var emission = rain.emission;
        // The game changes the rate to 300 before the override starts, so the restore must use 300
        // and not the level's 200. Intensity 0.5 then gives 150, and 1 gives back 300.
        emission.rateOverTimeMultiplier = 300f;

        Game.Feature<RainIntensity>().SetValue(0.5f);
        Assert.Equal(150f, rain.emission.rateOverTimeMultiplier);
        Game.Feature<RainIntensity>().SetValue(1f);
        Assert.Equal(300f, rain.emission.rateOverTimeMultiplier);

        // Fog is already off when Disable Fog starts, but Level_2 loads while the row is on.
        // Turning the row off then gives fog on, the value taken from the newly loaded level
        // rather than the earlier off.
        RenderSettings.fog = false;
        Game.Go("World", "Environment", "Sky", "Disable Fog");
        StandInGame.LoadLevel("Level_2");
        Game.Frames(2);
        Assert.False(RenderSettings.fog);
        Game.Press(KeyCode.Return);
        Assert.True(RenderSettings.fog);
    }
}
