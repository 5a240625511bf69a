/*
 * Checks the Misc page's features one job at a time. Most tests switch a feature on in code or set
 * the flag it reads. They then drive the game objects, Photon calls or Steam events it acts on,
 * and assert on log lines, screen lines or object state. The crossplay tests cover three cases:
 * voice checks that wait for a player's user id, scene views kept from duplicate instantiate and
 * destroy events, and a level load held back until the map bundle is ready. A helper makes sure
 * the version-check prefix is on this run's CloudAPI before that test calls it. The last test
 * reaches a row through the page itself.
 */
using System.Reflection;
using HarmonyLib;
using System.Collections;
using ExitGames.Client.Photon;
using Photon.Pun;
using TelvaRen.Features;
using TelvaRen.Features.Misc.Discord_Community;
using TelvaRen.Features.Misc.PauseMenuFeatures;
using TelvaRen.Features.Misc.Startup;
using TelvaRen.Features.Network;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Misc page. Most jobs are driven through the row or the flag it writes; one test walks the page itself.
/// </summary>
public class MiscTests
{
    [Fact]
    public void SkipIntroLoadsTheTitleWithoutWaitingForTheSplash()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        new GameObject("Pretitle").AddComponent<Pretitle>();
        Game.Frames(3);
        // Without the feature, three frames pass and Pretitle has still not loaded the Title
        // scene.
        Assert.DoesNotContain("Pretitle: load scene Title", Game.Log);

        // Enabling the feature is enough; two frames later the Title scene load is logged.
        new SkipIntroOnStartup().Enabled = true;
        Game.Frames(2);
        Assert.Contains("Pretitle: load scene Title", Game.Log);
    }

    [Fact]
    public void RemovePauseBackgroundHidesItWhileThePauseMenuIsOpenAndRestoresIt()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var pauseMenu = new GameObject("PauseMenu");
        pauseMenu.AddComponent<PauseMenuHandler>();
        var background = new GameObject("Background");
        background.transform.SetParent(pauseMenu.transform, false);
        pauseMenu.SetActive(false);

        // Enabling the row while the pause menu is inactive already hides its Background child.
        var row = new RemovePauseBackground { Enabled = true };
        Assert.False(background.activeSelf);
        pauseMenu.SetActive(true);
        // Closing the pause menu shows the background again and reopening hides it, so the hiding
        // follows each open and close.
        pauseMenu.SetActive(false);
        Assert.True(background.activeSelf);
        pauseMenu.SetActive(true);
        Assert.False(background.activeSelf);

        // Turning the row off restores the background even while the pause menu is open.
        row.Enabled = false;
        Assert.True(background.activeSelf);
    }

    [Fact]
    public void CrossplayFixChecksVoiceOnceThePlayersUserIdHasArrived()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        new CrossplayNetworkFix();
        PhotonHost.CreateRoom("ROOM", "Me");
        var ann = PhotonHost.Join("Ann");
        // Ann's user id is cleared so the voice check has nothing to check against yet.
        ann.UserId = null;
        var voice = new GameObject("Voice").AddComponent<CharacterVoiceHandler>();
        Game.Frames(1);

        // The private coroutine is fetched by name and stepped by hand with MoveNext.
        var check = (IEnumerator)AccessTools.Method(typeof(CharacterVoiceHandler), "AsyncCheckCommunicationWithUser").Invoke(voice, new object[] { ann })!;
        // Both steps yield, so the coroutine is still waiting, and CharacterVoiceHandler has
        // logged nothing yet.
        Assert.True(check.MoveNext() && check.MoveNext());
        Assert.DoesNotContain(Game.Log, line => line.StartsWith("CharacterVoiceHandler"));
        ann.UserId = "ann-1";
        // Once the user id is set, the next step ends the coroutine, and the check is logged with
        // that id.
        Assert.False(check.MoveNext());
        Assert.Contains("CharacterVoiceHandler: checked communication with user ann-1", Game.Log);
    }

    [Fact]
    public void CrossplayFixKeepsASceneViewFromDuplicateInstantiateAndDestroyEvents()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var fix = new CrossplayNetworkFix();
        PhotonHost.CreateRoom("ROOM", "Me");
        var campfire = new GameObject("Campfire").AddComponent<PhotonView>();
        // View 7 now belongs to the scene object Campfire, so an incoming network object that
        // claims the same id clashes with it.
        campfire.ViewID = 7;

        // The instantiate is refused and returns null. The skip is logged with the prefab name and
        // the scene object's name.
        Assert.Null(PhotonNetwork.NetworkInstantiate(new InstantiateParameters { prefabName = "Backpack", viewIDs = new[] { 7 } }, false, true));
        Assert.Contains(Game.Log, line => line.Contains("Skipped incoming 'Backpack': view 7 belongs to scene object 'Campfire'."));
        // The event carries code 204 with view id 7 under key 0, the id Campfire holds. While
        // CrossplayNetworkFix is on, Campfire outlives it, since Unity's bool check on the object
        // stays true until it is destroyed.
        var destroy = new EventData { Code = 204, CustomData = new ExitGames.Client.Photon.Hashtable { [(byte)0] = 7 } };
        PhotonNetwork.OnEvent(destroy);
        Assert.True(campfire);

        // With CrossplayNetworkFix off, the same event destroys Campfire.
        fix.Enabled = false;
        PhotonNetwork.OnEvent(destroy);
        Assert.False(campfire);
    }

    [Fact]
    public void CrossplayFixLoadsTheMapBundleBeforeAGuestLoadsTheLevel()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var fix = new CrossplayNetworkFix();
        PhotonHost.CreateRoom("ROOM", "Me");
        // Making Host the master leaves the local player as a guest, which is the case
        // CrossplayNetworkFix holds back.
        PhotonHost.SwitchMaster(PhotonHost.Join("Host"));
        // Bundle index 3 is installed but still loading when the level load is asked for.
        var bundle = new MapBundleService.MapBundleData { Index = 3, Loading = true };
        var service = new MapBundleService();
        service.Installed.Add(bundle);
        GameHandler.RegisterServiceForStandIn(service);

        PhotonNetwork.LoadLevel("Level_3");
        // While the bundle loads, LoadLevel is not passed on and Photon's message queue stays
        // paused.
        Assert.DoesNotContain("PhotonNetwork.LoadLevel: Level_3", Game.Log);
        Assert.False(PhotonNetwork.IsMessageQueueRunning);

        bundle.Loading = false;
        bundle.SetBundle(new AssetBundle { ScenePaths = new[] { "Assets/Scenes/Level_3.unity" } });
        Application.StreamedLevels.Add("Level_3");
        // With the bundle loaded, its scene path listed and the level streamed, one OnTick of
        // CrossplayNetworkFix lets the held LoadLevel through.
        fix.OnTick();
        Assert.Contains("PhotonNetwork.LoadLevel: Level_3", Game.Log);
    }

    [Fact]
    public void UseWssTransportAppliesToTheNextConnectionAndIsUndoneWhenTurnedOff()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        // Walking to the row toggles it on, so the next ConnectUsingSettings goes over
        // WebSocketSecure.
        Game.Go("Misc", "Network", "Use WSS Transport");
        PhotonNetwork.ConnectUsingSettings();
        Assert.Equal("Photon: connecting using settings over WebSocketSecure", Game.Log.Last());

        // Going to the same row again turns it off, and the next connection is back on Udp.
        Game.Go("Use WSS Transport");
        PhotonNetwork.ConnectUsingSettings();
        Assert.Equal("Photon: connecting using settings over Udp", Game.Log.Last());
    }

    [Fact]
    public void BypassLoginVersionCheckAnswersVersionOkayInsteadOfAskingTheServer()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // The prefix must be on this run's CloudAPI before the flag can be tested.
        PatchThisRunsCloudApi();
        var answers = new List<bool>();

        MenuFeatures.BypassLoginVersionCheck = true;
        // With the flag on, the callback is answered at once with VersionOkay true. CloudAPI's own
        // body is not reached, so it logs nothing.
        CloudAPI.CheckVersion(response => answers.Add(response.VersionOkay));
        Assert.Equal(new[] { true }, answers);
        Assert.DoesNotContain(Game.Log, line => line.StartsWith("CloudAPI.CheckVersion"));

        MenuFeatures.BypassLoginVersionCheck = false;
        // With the flag off, the original runs and logs, but the callback is not called during
        // this call, so answers still holds one entry.
        CloudAPI.CheckVersion(response => answers.Add(response.VersionOkay));
        Assert.Single(answers);
        Assert.Contains(Game.Log, line => line.StartsWith("CloudAPI.CheckVersion"));
    }

    /// <summary>
    /// The patch finds CloudAPI by name, which gives the first copy loaded in the process: in isolated runs that may
    /// be another run's stand-in. This points the plug-in's own prefix at this run's copy too, as in the game, where
    /// there is one.
    /// </summary>
    private static void PatchThisRunsCloudApi()
    {
        // The prefix is private and static, so it is found through the type's name and those
        // binding flags.
        var prefix = typeof(Plugin).Assembly.GetType("TelvaRen.Patches.Misc.VersionCompatibilityPatch")!
            .GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static)!;
        var checkVersion = AccessTools.Method(typeof(CloudAPI), nameof(CloudAPI.CheckVersion));
        // Patch info is null for an unpatched method, and the != true test also covers that case.
        // The prefix is added only when it is not already among the prefixes, so repeat calls add
        // no duplicate.
        if (Harmony.GetPatchInfo(checkVersion)?.Prefixes.Any(patch => patch.PatchMethod == prefix) != true)
            new Harmony("TelvaRen.Tests").Patch(checkVersion, prefix: new HarmonyMethod(prefix));
    }

    [Fact]
    public void JoinDiscordOpensTheInvite()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        new JoinDiscord().Execute();
        // Execute is expected to log an OpenURL line carrying the invite.
        Assert.Contains("OpenURL: https://discord.gg/exampleinvite", Game.Log);
    }

    [Fact]
    public void KeybindToggleToastsFollowTheirNotificationToggle()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        Game.Go("Settings", "HUD & UI");
        Game.Select("Watermark");
        Game.Press(KeyCode.F8, KeyCode.K);
        // Insert closes the menu so that K reaches the binding.
        Game.Press(KeyCode.Insert);

        Game.Press(KeyCode.K);
        // The toast is one screen line whose title and body are split by a newline, and the body
        // names the key.
        Assert.Contains("Keybind Toggle\nWatermark - Enabled by K", Game.Screen);

        TelvaRen.UI.NotificationSettings.KeybindToggles = false;
        Game.Press(KeyCode.K);
        // With keybind toasts off, the second K still turns Watermark off but shows no Disabled
        // toast.
        Assert.DoesNotContain("Keybind Toggle\nWatermark - Disabled by K", Game.Screen);
        Assert.False(Game.Feature<TelvaRen.Features.Visuals.Watermark>().Enabled);
    }

    [Fact]
    public void ConnectionLogLinesCarryThePlayersTagsWhileTheTagToggleIsOn()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM", "Me");
        new GameObject("ConnectionLog").AddComponent<PlayerConnectionLog>();

        var ann = PhotonHost.Join("Ann");
        PhotonHost.SwitchMaster(ann);
        // Ann joins, becomes host and leaves, which gives three connection log lines.
        PhotonHost.Leave(ann);
        Assert.Contains("Game: connection log: Ann joined", Game.Log);
        Assert.Contains("Game: connection log: Ann is now the host", Game.Log); // the host-change line leaves YOU and HOST out
        // The leave line ends in a coloured [HOST] tag because Ann was host when she left.
        Assert.Contains(Game.Log, line => line.StartsWith("Game: connection log: Ann left <color=#") && line.EndsWith(">[HOST]</color>"));

        MenuFeatures.GameTextTagNotifications = false;
        var bob = PhotonHost.Join("Bob");
        PhotonHost.SwitchMaster(bob);
        PhotonHost.Leave(bob);
        // With tags off, Bob's leave line is matched exactly, so it carries no tag even though Bob
        // was host.
        Assert.Contains("Game: connection log: Bob left", Game.Log);
    }

    [Fact]
    public void DeathsPassOutsAndRevivesAreToastedWhileTheLifeToggleIsOn()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM", "Me");
        var ann = PhotonHost.Join("Ann");
        var character = StandInGame.AddCharacter(ann, Vector3.zero);

        // The protections' RPC guard sees a remote pass-out (called directly: in isolated runs PUN's dispatch may be
        // patched in another run's copy, as CloudAPI above).
        var passOut = new ExitGames.Client.Photon.Hashtable { [(byte)0] = character.GetComponent<PhotonView>().ViewID, [(byte)3] = "RPCA_PassOut" };
        // Key 0 holds the view id of Ann's character and key 3 the RPC name. The guard's return
        // value is not used here.
        typeof(Plugin).Assembly.GetType("TelvaRen.Features.Self.IncomingRpcGuard")!.GetMethod("ShouldBlock")!.Invoke(null, new object[] { passOut, ann });
        character.data.dead = true; // as the game's RPCA_Die leaves it
        // Die and revive are private game methods called through AccessTools; the two frames after
        // them let the toasts appear.
        AccessTools.Method(typeof(Character), "RPCA_Die").Invoke(character, null);
        AccessTools.Method(typeof(Character), "ReviveCharacter").Invoke(character, null);
        Game.Frames(2);
        // The toasts name Ann as Ann #2, and the revive toast names the local player as You.
        Assert.Contains("Player Passed Out\nAnn #2 > passed out", Game.Screen);
        Assert.Contains("Player Died\nAnn #2 > died", Game.Screen);
        Assert.Contains("Player Revived\nYou > revived > Ann #2", Game.Screen);

        MenuFeatures.PlayerLifeNotifications = false;
        // Bob's character is added already dead, the state the earlier line set for Ann before
        // RPCA_Die.
        var bob = StandInGame.AddCharacter(PhotonHost.Join("Bob"), Vector3.zero, dead: true);
        AccessTools.Method(typeof(Character), "RPCA_Die").Invoke(bob, null);
        Game.Frames(2);
        // With life toasts off, no screen line for Bob #3 appears.
        Assert.DoesNotContain("Bob #3", Game.Screen);
    }

    [Fact]
    public void OpeningThePauseMenuCompactsItsPlayerRowsWithNameAvatarAndVolume()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM", "Me");
        PhotonHost.Join("Ann");
        PhotonHost.Join("Bob");
        // The audio level rows are built under an object named PauseMenu, and two frames let the
        // compacting run.
        var levels = StandInGame.AddAudioLevels(new GameObject("PauseMenu").transform);
        Game.Frames(2);
        // There is one row per player, three in all: Me, Ann and Bob, in PlayerList order.
        for (int i = 0; i < 3; i++)
        {
            var row = levels.sliders[i];
            var rect = (RectTransform)row.transform;
            Assert.Equal(PhotonNetwork.PlayerList[i].NickName, row.playerName.text);
            Assert.Equal(56f, rect.sizeDelta.y);
            // Rows are 56 high and placed 60 apart from an offset of 6. Row 0 sits at -6, row 1 at
            // -66 and row 2 at -126, leaving 4 between rows.
            Assert.Equal(-(6f + i * 60f), rect.anchoredPosition.y);
            Assert.True(row.m_PlayerUI.playerAvatar.preserveAspect);
            // Each row shows its volume as a percentage, 100% here.
            Assert.Equal("100%", row.percent.text);
        }
    }

    [Fact]
    public void MiscRowsAreReachableThroughTheMiscPage()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        new GameObject("Pretitle").AddComponent<Pretitle>();
        // Going to the row toggles it and sets MenuFeatures.SkipIntroOnStartup, which Pretitle
        // then acts on.
        Game.Go("Misc", "Startup", "Skip Intro on Startup");
        Game.Frames(2);
        Assert.True(MenuFeatures.SkipIntroOnStartup);
        Assert.Contains("Pretitle: load scene Title", Game.Log);
    }
}
