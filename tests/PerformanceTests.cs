/*
 * Builds bare Unity objects and game components, turns Performance rows on through the menu or
 * Game.Feature, and checks engine settings, component state and the game calls that
 * StandInGameCalls records. It then turns the rows off and checks that the earlier state comes
 * back. Objects lie along the x axis, so their x is their distance from a local scout or camera at
 * the origin. Run calls game methods by reflection so that Harmony patches apply, and Ran counts
 * the recorded entries. Several tests clear StandInGameCalls.Ran first so that setup frames are
 * not counted.
 */
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TelvaRen.Core;
using TelvaRen.Features.Performance;
using TelvaRen.Features.Performance.Frame_Rate;
using TelvaRen.UI;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The Performance page and the rules its rows rest on: distance bands and update
/// intervals, and the restore of what a row changed once it is turned off.
/// </summary>
public class PerformanceTests
{
    /// <summary>
    /// Each object sits at (x, 0, 0); with the local scout and camera at the origin, x is its
    /// distance from them.
    /// </summary>
    private static T Make<T>(string name, float x = 0f) where T : Component
    {
        var component = new GameObject(name).AddComponent<T>();
        component.transform.position = new Vector3(x, 0f, 0f);
        return component;
    }

    private static T Child<T>(Component parent, string name) where T : Component
    {
        var child = new GameObject(name);
        // worldPositionStays false puts the child at its parent's position, so a collider or
        // renderer shares its character's distance.
        child.transform.SetParent(parent.transform, false);
        return child.AddComponent<T>();
    }

    /// <summary>
    /// Calls a game method the way the game would (patched methods are reached through Harmony's detour).
    /// </summary>
    private static void Run(object target, string method, params object?[] arguments) =>
        AccessTools.Method(target as Type ?? target.GetType(), method)
            .Invoke(target is Type ? null : target, arguments);

    /// <summary>
    /// Counts the entries StandInGameCalls recorded for a game call, written with its arguments,
    /// such as "Mob.TestSleepMode 5000".
    /// </summary>
    private static int Ran(string entry) => StandInGameCalls.Count(entry);

    private static Character Scout(string name, float x, bool local = false)
    {
        var character = Make<Character>(name, x);
        // data and refs are filled in so that tests can set dead, ragdoll and stats on the scout.
        character.data = character.gameObject.AddComponent<CharacterData>();
        character.refs = new CharacterRefs();
        if (local)
            Character.localCharacter = character;
        Character.AllCharacters.Add(character);
        return character;
    }

    [Fact]
    public void RowsAreSavedUnderTheIdsOfTheBuiltCopies()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        Game.Feature<AltTabFpsRecovery>().Enabled = true;
        Game.Feature<TelvaRen.Features.Performance.Rendering.DisablePostProcessing>().Enabled = true;
        Game.Feature<SkipItemWind>().Enabled = true;

        // SaveCurrent returns true, and the config then lists each feature with an id and an
        // enabled flag.
        Assert.True(ConfigService.SaveCurrent());
        var enabled = JObject.Parse(File.ReadAllText(Game.DataFile("Configs", "config.json")))["features"]!
            .Where(feature => (bool)feature["enabled"]!).Select(feature => (string?)feature["id"]).ToList();
        // The saved ids are not the types' namespaces: DisablePostProcessing lives in
        // ...Performance.Rendering but is saved under ...Performance, and SkipItemWind is saved
        // under ...Visuals.
        Assert.Contains("TelvaRen.Features.Performance.AltTabFpsRecovery", enabled);
        Assert.Contains("TelvaRen.Features.Performance.DisablePostProcessing", enabled);
        Assert.Contains("TelvaRen.Features.Visuals.SkipItemWind", enabled);
    }

    [Fact]
    public void ASavedDistantMobUpdateCullTurnsOnDistantMobSleep()
    {
        if (Isolated.Outside(this)) return;
        Directory.CreateDirectory(Game.DataFile("Configs"));
        // Only the old DistantMobUpdateCull id is saved, enabled with number 900; there is no
        // MobCullDistance entry.
        File.WriteAllText(Game.DataFile("Configs", "config.json"),
            "{\"version\":4,\"features\":[{\"id\":\"TelvaRen.Features.Visuals.DistantMobUpdateCull\",\"enabled\":true,\"hasNumber\":true,\"numberValue\":900}]}");
        Game.Start();

        // Loading maps that entry onto MobCullDistance, keeping both the enabled flag and the
        // value.
        Assert.True(Game.Feature<MobCullDistance>().Enabled);
        Assert.Equal(900f, Game.Feature<MobCullDistance>().Value);
    }

    [Fact]
    public void PerformancePresetAppliesTheChosenValuesAndRestoresThePreviousOnes()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var camera = Make<Camera>("Main Camera");
        // 5000 is the far clip to restore, above the preset's 1000.
        camera.farClipPlane = 5000f;
        Game.Feature<TelvaRen.Features.Performance.Rendering.PerformanceRenderDistance>().SetValue(1000f);
        // A texture limit of 2.6 shows up below as mipmap limit 3.
        Game.Feature<TelvaRen.Features.Performance.Rendering.PerformanceTextureLimit>().SetValue(2.6f);

        Game.Go("Performance", "Frame Rate", "Performance Preset");
        Assert.Equal(1000f, camera.farClipPlane);
        // lodBias, shadows and vSync get the preset's own values rather than values from rows.
        Assert.Equal(0.6f, QualitySettings.lodBias);
        Assert.Equal(3, QualitySettings.globalTextureMipmapLimit);
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(120, Application.targetFrameRate);

        // Return on the same row turns the preset off, and each setting goes back: 5000, 1, 0,
        // All, 1, and -1 for no cap.
        Game.Press(KeyCode.Return);
        Assert.Equal(5000f, camera.farClipPlane);
        Assert.Equal(1f, QualitySettings.lodBias);
        Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
        Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
        Assert.Equal(1, QualitySettings.vSyncCount);
        Assert.Equal(-1, Application.targetFrameRate);
    }

    [Fact]
    public void PresetCapsTheFrameRateAndNeverRaisesAFarClip()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var near = Make<Camera>("Near Camera");
        near.farClipPlane = 300f;
        // The cap is rounded to whole frames; the slider goes to 600, the preset itself to 240.
        Game.Feature<PerformanceTargetFps>().SetValue(62.4f);
        Game.Feature<FpsBoostMode>().Enabled = true;
        // 62.4 rounds to 62.
        Assert.Equal(62, Application.targetFrameRate);
        Game.Feature<PerformanceTargetFps>().SetValue(900f);
        Game.Frames(2);
        // 900 is clamped to the slider's 600, and the applied cap is 240.
        Assert.Equal(600f, Game.Feature<PerformanceTargetFps>().Value);
        Assert.Equal(240, Application.targetFrameRate);
        // The 300 camera is not raised to the preset's render distance.
        Assert.Equal(300f, near.farClipPlane);
    }

    [Fact]
    public void FocusRegainReappliesTheDisplayModeVSyncAndFrameCap()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // Choosing the row turns it on; the 144 fps, no-vSync state set next is what it restores.
        Game.Go("Performance", "Frame Rate", "Restore Frame Pacing on Focus");
        Application.targetFrameRate = 144;
        QualitySettings.vSyncCount = 0;
        Game.Frames(2);

        // While the game is unfocused, the cap and vSync are changed to 30 and 1.
        StandInEngine.SetFocus(false);
        Application.targetFrameRate = 30;
        QualitySettings.vSyncCount = 1;
        Game.Frames(5);
        StandInEngine.SetFocus(true);
        Game.Frames(5);
        // Five frames after focus returns, nothing has been reapplied yet.
        Assert.Equal(30, Application.targetFrameRate);
        Game.Frames(60);

        // Within 65 frames of regaining focus (1.3 s at 0.02 s a frame), the earlier values are
        // back.
        Assert.Equal(144, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.vSyncCount);
        // By now three identical SetResolution lines for the current display mode are expected.
        Assert.Equal(3, Game.Log.Count(line => line == "Screen.SetResolution: 1920x1080 FullScreenWindow 60/1"));
    }

    [Fact]
    public void RenderingTogglesSwitchTheirObjectsOffAndBack()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // Both quads are camera quads, but only the bloom one is switched off.
        var bloom = Make<CameraQuad>("BloomQuad").gameObject;
        var fog = Make<CameraQuad>("FogPostQuad").gameObject;
        var grass = Make<GrassRenderer>("Grass");
        // The mirror and photobooth are made after the Airport scene loads, so the Airport Mirror
        // row applies to them.
        StandInEngine.LoadScene("Airport");
        var mirror = Make<Mirror>("Mirror");
        mirror.mirrorCamera = Child<Camera>(mirror, "Mirror Camera");
        var kiosk = Make<AirportPhotoboothKiosk>("Photobooth");
        kiosk.displayCamera = Child<Camera>(kiosk, "Display");
        Game.Frames(1);

        Game.Go("Performance", "Rendering", "Disable Post-Processing");
        // Rows are toggled by selecting them and pressing Return on the same page.
        Game.Select("Disable Grass Rendering");
        Game.Press(KeyCode.Return);
        Game.Select("Disable Airport Mirror");
        Game.Press(KeyCode.Return);
        Assert.False(bloom.activeSelf);
        Assert.True(fog.activeSelf);
        Assert.False(grass.enabled);
        Assert.False(mirror.enabled || mirror.mirrorCamera.enabled || kiosk.enabled || kiosk.displayCamera.enabled);

        // This Return turns off Disable Airport Mirror, which is still selected; the other two
        // rows follow in reverse order.
        Game.Press(KeyCode.Return);
        Game.Select("Disable Grass Rendering");
        Game.Press(KeyCode.Return);
        Game.Select("Disable Post-Processing");
        Game.Press(KeyCode.Return);
        Assert.True(bloom.activeSelf);
        Assert.True(grass.enabled);
        // Each object is back on, and the mirror's and kiosk's cameras are re-enabled with them.
        Assert.True(mirror.enabled && mirror.mirrorCamera.enabled && kiosk.enabled && kiosk.displayCamera.enabled);
    }

    [Fact]
    public void AirportMirrorRowTouchesOnlyTheAirportAndMirrorsThatStartWhileOn()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var lobbyMirror = Make<Mirror>("Lobby Mirror");
        Game.Go("Performance", "Rendering", "Disable Airport Mirror");
        Game.Frames(1);
        // Outside the Airport scene the row leaves a mirror alone.
        Assert.True(lobbyMirror.enabled);

        StandInEngine.LoadScene("Airport");
        var mirror = Make<Mirror>("Mirror");
        // A mirror made after the load while the row is on is disabled by the next frame.
        Game.Frames(1);
        Assert.False(mirror.enabled);

        // The photobooth wakes while the airport loads, before the scene counts as loaded.
        StandInGame.Airport();
        var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportPhotoboothKiosk>();
        // The kiosk and both of its cameras are off.
        Assert.False(kiosk.enabled || kiosk.displayCamera.enabled || kiosk.actualCamera.enabled);
    }

    [Fact]
    public void SimplifiedMenuLayoutHidesMenuDetailsUntilTurnedOff()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // 25 is the value to restore.
        MenuConfig.MaxVisibleRows = 25;

        Game.Go("Performance", "Rendering", "Simplified Menu Layout");
        Assert.False(MenuConfig.ShowDescription || MenuConfig.ShowFooter || MenuConfig.ShowBreadcrumb || MenuConfig.ShowScrollbar);
        // The simplified layout sets 10 rows and a lerp speed of 40.
        Assert.Equal(10, MenuConfig.MaxVisibleRows);
        Assert.Equal(40f, MenuConfig.HighlightLerpSpeed);

        Game.Press(KeyCode.Return);
        Assert.True(MenuConfig.ShowDescription && MenuConfig.ShowFooter);
        Assert.Equal(25, MenuConfig.MaxVisibleRows);
        // Turning the row off restores the earlier 25 rows and a lerp speed of 18.
        Assert.Equal(18f, MenuConfig.HighlightLerpSpeed);
    }

    [Fact]
    public void WorldEntityRowsSleepDistantMobsAndTrimExplosions()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var mob = Make<Mob>("Mob");
        var perch = Make<Peak.Island.RavenPerch>("Perch");

        Game.Go("Performance", "World Entities", "Distant Mob Sleep");
        // 6000 is asked for, but the TestSleepMode call recorded below carries 5000.
        Game.Feature<MobCullDistance>().SetValue(6000f);
        Run(mob, "TestSleepMode");
        Run(perch, "SpawnAmbienceRaven");
        Run(perch, "OnLevelGenFinished");
        // The sleep test runs once with 5000, and sleepDistance reads 100 afterwards.
        Assert.Equal(1, Ran("Mob.TestSleepMode 5000"));
        Assert.Equal(100f, mob.sleepDistance);
        // Spawning an ambience raven is skipped outright, while the level-gen hook is still
        // called, with False.
        Assert.Equal(0, Ran("RavenPerch.SpawnAmbienceRaven"));
        Assert.Equal(1, Ran("RavenPerch.OnLevelGenFinished False"));

        Game.Select("Minimal Explosion Particles");
        Game.Press(KeyCode.Return);
        var explosion = Make<ExplosionEffect>("Dynamite Explosion");
        // 12 and 4 explosion points go in, and Start is recorded with 0 and 0.
        explosion.explosionPointCount = 12;
        explosion.subExplosionPointCount = 4;
        // One frame lets Start run on the new effect.
        Game.Frames(1);
        Assert.Equal(1, Ran("ExplosionEffect.Start 0 0"));
    }

    [Fact]
    public void WorldItemAndDeadScoutChangesAreUndoneWhenTurnedOff()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        Scout("Me", 0f, local: true);
        var item = Make<Item>("Rope");
        var renderer = Child<Renderer>(item, "Mesh");
        var dead = Scout("Dead Scout", 10f);
        // The dead scout, 10 m from the local one, has the ragdoll and colliders that Dead Scout
        // Physics acts on.
        dead.data.dead = true;
        dead.refs.ragdoll = dead.gameObject.AddComponent<CharacterRagdoll>();
        var solid = Child<Collider>(dead, "Hip");
        var trigger = Child<Collider>(dead, "Reach");
        // The trigger collider stays enabled while the solid one is switched off.
        trigger.isTrigger = true;

        Game.Go("Performance", "World Entities", "Simplified World Items");
        Game.Select("Dead Scout Physics");
        Game.Press(KeyCode.Return);
        // The item's renderer stops casting and receiving shadows and generates no motion vectors.
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, renderer.shadowCastingMode);
        Assert.False(renderer.receiveShadows);
        Assert.Equal(MotionVectorGenerationMode.ForceNoMotion, renderer.motionVectorGenerationMode);
        Assert.False(solid.enabled);
        Assert.True(trigger.enabled);

        // Return turns Dead Scout Physics off first, then Simplified World Items, each restoring
        // what it changed.
        Game.Press(KeyCode.Return);
        Game.Select("Simplified World Items");
        Game.Press(KeyCode.Return);
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, renderer.shadowCastingMode);
        Assert.True(renderer.receiveShadows);
        // The motion vector mode restored is Object.
        Assert.Equal(MotionVectorGenerationMode.Object, renderer.motionVectorGenerationMode);
        Assert.True(solid.enabled);
    }

    [Fact]
    public void DeadScoutCollidersFollowDeathAndRevival()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var scout = Scout("Scout", 10f);
        scout.refs.ragdoll = scout.gameObject.AddComponent<CharacterRagdoll>();
        var hip = Child<Collider>(scout, "Hip");
        var scoutmaster = Scout("Scoutmaster", 20f);
        // A dead scoutmaster keeps its collider when the row is turned on, unlike the dead scout
        // in the previous test.
        scoutmaster.isScoutmaster = true;
        scoutmaster.data.dead = true;
        scoutmaster.refs.ragdoll = scoutmaster.gameObject.AddComponent<CharacterRagdoll>();
        var scoutmasterHip = Child<Collider>(scoutmaster, "Hip");
        Game.Go("Performance", "World Entities", "Dead Scout Physics");
        // The living scout's collider stays on.
        Assert.True(hip.enabled);
        Assert.True(scoutmasterHip.enabled);

        // The dead flag is set before RPCA_Die runs so the patched call sees the scout as dead;
        // revival clears the flag first in the same way.
        scout.data.dead = true;
        Run(scout, "RPCA_Die");
        Assert.False(hip.enabled);
        scout.data.dead = false;
        Run(scout, "ReviveCharacter");
        Assert.True(hip.enabled);
    }

    [Fact]
    public void RemoteRagdollsUpdateAtTheSpeedOfTheirDistanceBand()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // The main camera sits at the origin with the local scout, so the others are 20, 45 and
        // 100 m away.
        Make<Camera>("Main Camera");
        Scout("Me", 0f, local: true).gameObject.AddComponent<CharacterRagdoll>();
        Scout("Near", 20f).gameObject.AddComponent<CharacterRagdoll>();
        Scout("Medium", 45f).gameObject.AddComponent<CharacterRagdoll>();
        Scout("Far", 100f).gameObject.AddComponent<CharacterRagdoll>();

        Game.Go("Performance", "Remote Characters", "Remote Ragdoll Update Limit");
        // Clearing drops the calls made during setup frames.
        StandInGameCalls.Ran.Clear();
        Game.Frames(100);

        // 100 fixed steps of 0.02 s: native every step, near 5/s, medium 2/s, far 1/s; a throttled
        // update animates the whole interval it stood for.
        Assert.Equal(100, Ran("CharacterRagdoll.FixedUpdate 0.02"));
        // 100 steps are 2 s, so near at 5/s gives 10, medium at 2/s gives 4 and far at 1/s gives
        // 2, each one fewer when the phase falls short.
        Assert.InRange(Ran("CharacterRagdoll.FixedUpdate 0.2"), 9, 10);
        Assert.InRange(Ran("CharacterRagdoll.FixedUpdate 0.5"), 3, 4);
        Assert.InRange(Ran("CharacterRagdoll.FixedUpdate 1"), 1, 2);
    }

    [Fact]
    public void BandSettingsAreClampedAndASpeedOfZeroFreezesTheBand()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        Make<Camera>("Main Camera");
        Scout("Far", 100f).gameObject.AddComponent<CharacterRagdoll>();
        // 1000 is above the limit, and SetValue clamps it.
        Game.Feature<RagdollFarDistance>().SetValue(1000f);
        Game.Feature<RagdollFarUpdateSpeed>().SetValue(0f);
        Game.Feature<RemoteRagdollThrottling>().Enabled = true;
        Game.Frames(50);
        // 500 m is the far distance's limit, so 100 m is in the medium band (2/s).
        Assert.Equal(500f, Game.Feature<RagdollFarDistance>().Value);
        // 50 frames are 1 s, giving 1 or 2 updates at 2/s, each with a 0.5 s delta.
        Assert.InRange(Ran("CharacterRagdoll.FixedUpdate 0.5"), 1, 2);

        // With the far distance at 50 m, the scout at 100 m falls into the far band, whose speed
        // of 0 stops its updates entirely.
        Game.Feature<RagdollFarDistance>().SetValue(50f);
        StandInGameCalls.Ran.Clear();
        Game.Frames(100);
        Assert.DoesNotContain(StandInGameCalls.Ran, entry => entry.StartsWith("CharacterRagdoll"));
    }

    [Fact]
    public void CrowdOptimizationAndSkinningCheapenRemoteCharactersUntilTurnedOff()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        Make<Camera>("Main Camera");
        var me = Scout("Me", 0f, local: true);
        var mine = Child<SkinnedMeshRenderer>(me, "Body");
        var remote = Scout("Remote", 20f);
        var theirs = Child<SkinnedMeshRenderer>(remote, "Body");
        remote.gameObject.AddComponent<CharacterRagdoll>();

        // No ragdoll row is chosen here, yet the remote ragdoll at 20 m ends up throttled to 5/s
        // below.
        Game.Go("Performance", "Remote Characters", "Automatic Crowd Optimization");
        Game.Select("Simplified Character Skinning");
        Game.Press(KeyCode.Return);
        StandInGameCalls.Ran.Clear();
        Game.Frames(50);
        // The global skin weights drop to two bones, and only the remote renderer gets Bone2 and
        // loses skinned motion vectors.
        Assert.Equal(SkinWeights.TwoBones, QualitySettings.skinWeights);
        Assert.Equal(SkinQuality.Bone2, theirs.quality);
        Assert.False(theirs.skinnedMotionVectors);
        Assert.Equal(SkinQuality.Auto, mine.quality);
        // 50 frames are 1 s, so 5/s gives 4 or 5 updates of 0.2 s.
        Assert.InRange(Ran("CharacterRagdoll.FixedUpdate 0.2"), 4, 5);

        // Return turns Simplified Character Skinning off, then crowd optimization is turned off;
        // four bones, Auto and motion vectors return.
        Game.Press(KeyCode.Return);
        Game.Select("Automatic Crowd Optimization");
        Game.Press(KeyCode.Return);
        Assert.Equal(SkinWeights.FourBones, QualitySettings.skinWeights);
        Assert.Equal(SkinQuality.Auto, theirs.quality);
        Assert.True(theirs.skinnedMotionVectors);
    }

    [Fact]
    public void SpeedGuardStopsRemoteRagdollsAbove70MetresASecond()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var remote = Scout("Remote", 20f);
        var ragdoll = remote.gameObject.AddComponent<CharacterRagdoll>();
        var part = Child<Bodypart>(remote, "Hip");
        part.Rig = part.gameObject.AddComponent<Rigidbody>();
        ragdoll.partList.Add(part);

        Game.Go("Performance", "Remote Characters", "Remote Ragdoll Speed Guard");
        // (50, 50, 0) is about 70.7 m/s, just above 70, so both velocities are zeroed and that
        // step's ragdoll update is skipped.
        part.Rig.linearVelocity = new Vector3(50f, 50f, 0f);
        part.Rig.angularVelocity = new Vector3(0f, 3f, 0f);
        StandInGameCalls.Ran.Clear();
        Game.Frames(1);
        Assert.Equal(Vector3.zero, part.Rig.linearVelocity);
        Assert.Equal(Vector3.zero, part.Rig.angularVelocity);
        Assert.Equal(0, Ran("CharacterRagdoll.FixedUpdate 0.02"));

        // 60 m/s is under the limit and passes untouched, with one update.
        part.Rig.linearVelocity = new Vector3(60f, 0f, 0f);
        Game.Frames(1);
        Assert.Equal(new Vector3(60f, 0f, 0f), part.Rig.linearVelocity);
        // A dead scout is not guarded: 90 m/s stays, with another update, making 2 since the
        // clear.
        remote.data.dead = true;
        part.Rig.linearVelocity = new Vector3(90f, 0f, 0f);
        Game.Frames(1);
        Assert.Equal(new Vector3(90f, 0f, 0f), part.Rig.linearVelocity);
        Assert.Equal(2, Ran("CharacterRagdoll.FixedUpdate 0.02"));
    }

    [Fact]
    public void WindRowsSkipItemWindAndRemoteCharacterWind()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var zone = Make<WindChillZone>("Wind");
        var me = Scout("Me", 0f, local: true);
        var remote = Scout("Remote", 5f);

        // Local-Only Character Wind is chosen by path and Disable Item Wind by selection, so both
        // are on.
        Game.Go("Performance", "Wind Simulation", "Local-Only Character Wind");
        Game.Select("Disable Item Wind");
        Game.Press(KeyCode.Return);
        Run(zone, "AddWindForceToCharacter", me);
        Run(zone, "AddWindForceToCharacter", remote);
        Run(zone, "AddWindForceToItem", Make<Item>("Rope"));
        // Only the local scout's wind call goes through; the remote scout's and the item's are
        // skipped.
        Assert.Equal(new[] { "WindChillZone.AddWindForceToCharacter Me" }, StandInGameCalls.Ran);

        // Return turns Disable Item Wind off again, while the local-only character rule stays on.
        Game.Press(KeyCode.Return);
        Run(zone, "AddWindForceToItem", Make<Item>("Rope"));
        Assert.Equal(1, Ran("WindChillZone.AddWindForceToItem"));
    }

    [Fact]
    public void SafeguardsSkipFramesWhoseGameObjectsAreMissing()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // The GUIManager, name tag and animations are made with no local character yet.
        GUIManager.instance = Make<GUIManager>("GUIManager");
        Make<IsLookedAt>("Name Tag");
        var animations = Make<CharacterAnimations>("Animations");
        Game.Frames(2);

        Run(GUIManager.instance, "UpdateEmoteWheel");
        Run(animations, "ConfigureIK");
        Run(typeof(Peak.ItemOptimizationManager), "DeregisterItem", new object?[] { null });
        // Without the row, all three calls and the name tag's per-frame Update leave no entry in
        // Ran.
        Assert.Empty(StandInGameCalls.Ran);

        // Once a local scout with stats and input exists, UpdateEmoteWheel runs.
        var me = Scout("Me", 0f, local: true);
        me.refs.stats = me.gameObject.AddComponent<CharacterStats>();
        me.input = me.gameObject.AddComponent<CharacterInput>();
        Run(GUIManager.instance, "UpdateEmoteWheel");
        Assert.Equal(1, Ran("GUIManager.UpdateEmoteWheel"));

        // With Runtime State Safeguards on, DeregisterItem(null) is recorded, and so is the name
        // tag's Update.
        Game.Go("Performance", "Runtime & Physics", "Runtime State Safeguards");
        Run(typeof(Peak.ItemOptimizationManager), "DeregisterItem", new object?[] { null });
        Assert.Equal(1, Ran("ItemOptimizationManager.DeregisterItem null"));
        Assert.Contains("IsLookedAt.Update", StandInGameCalls.Ran);
    }

    [Fact]
    public void RedundantPhysicsFilterSkipsOnlyNoOpForcesAndDrags()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var scout = Scout("Scout", 0f);
        var part = Child<Bodypart>(scout, "Hip");

        // Before any movement input or ragdoll control is set, neither the force nor Drag(1, true)
        // is recorded.
        Run(part, "AddMovementForce", 5f);
        Run(part, "Drag", 1f, true);
        scout.data.currentRagdollControll = 0f;
        // Zero ragdoll control makes this drag a no-op as well.
        Run(part, "Drag", 0.5f, false);
        Assert.Empty(StandInGameCalls.Ran);

        // Forward input and full control make both calls do work, so both are recorded, in call
        // order.
        scout.data.worldMovementInput_Lerp = new Vector3(0f, 0f, 1f);
        scout.data.currentRagdollControll = 1f;
        Run(part, "AddMovementForce", 5f);
        Run(part, "Drag", 0.5f, false);
        Assert.Equal(new[] { "Bodypart.AddMovementForce", "Bodypart.Drag" }, StandInGameCalls.Ran);
    }
}
