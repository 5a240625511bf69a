using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TelvaRen.Features;
using TelvaRen.Features.Misc.Discord_Community;
using TelvaRen.Features.Misc.PauseMenuFeatures;
using TelvaRen.Features.Misc.Startup;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Misc page (M1 to M8). The rows of Network and Notifications live in Features/Misc/ChatSettingsGroup.cs, which
/// is not in the build yet (see README), so those jobs are driven through the flag their row writes.
/// </summary>
public class MiscTests
{
    [Fact]
    public void EveryMiscPatchFindsItsGameMethodAtStart()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Assert.DoesNotContain(Game.Log, line => line.StartsWith("Harmony patch") && line.Contains("failed"));
        var patched = Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType!.Name + "." + method.Name).ToList();
        foreach (var target in new[] { "Pretitle.Start", "Pretitle.Update", "PauseMenuHandler.OnEnable", "PauseMenuHandler.OnDisable",
                     "CloudAPI.CheckVersion", "PhotonNetwork.ConnectUsingSettings" })
            Assert.Contains(target, patched);
    }

    [Fact]
    public void SkipIntroLoadsTheTitleWithoutWaitingForTheSplash()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        new GameObject("Pretitle").AddComponent<Pretitle>();
        Game.Frames(3);
        Assert.DoesNotContain("Pretitle: load scene Title", Game.Log);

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

        var row = new RemovePauseBackground { Enabled = true };
        Assert.False(background.activeSelf);
        pauseMenu.SetActive(true);
        pauseMenu.SetActive(false);
        Assert.True(background.activeSelf);
        pauseMenu.SetActive(true);
        Assert.False(background.activeSelf);

        row.Enabled = false;
        Assert.True(background.activeSelf);
    }

    [Fact]
    public void UseWssTransportAppliesToTheNextConnectionAndIsUndoneWhenTurnedOff()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        MenuFeatures.DisableClientSideTimeout = true;
        PhotonNetwork.ConnectUsingSettings();
        Assert.Equal("Photon: connecting using settings over WebSocketSecure", Game.Log.Last());

        MenuFeatures.DisableClientSideTimeout = false;
        typeof(Plugin).Assembly.GetType("TelvaRen.Patches.Misc.DisableClientSideTimeoutPatch")!.GetMethod("RestoreSettings")!.Invoke(null, null);
        PhotonNetwork.ConnectUsingSettings();
        Assert.Equal("Photon: connecting using settings over Udp", Game.Log.Last());
    }

    [Fact]
    public void BypassLoginVersionCheckAnswersVersionOkayInsteadOfAskingTheServer()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PatchThisRunsCloudApi();
        var answers = new List<bool>();

        MenuFeatures.BypassLoginVersionCheck = true;
        CloudAPI.CheckVersion(response => answers.Add(response.VersionOkay));
        Assert.Equal(new[] { true }, answers);
        Assert.DoesNotContain(Game.Log, line => line.StartsWith("CloudAPI.CheckVersion"));

        MenuFeatures.BypassLoginVersionCheck = false;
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
        var prefix = typeof(Plugin).Assembly.GetType("TelvaRen.Patches.Misc.VersionCompatibilityPatch")!
            .GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static)!;
        var checkVersion = AccessTools.Method(typeof(CloudAPI), nameof(CloudAPI.CheckVersion));
        if (Harmony.GetPatchInfo(checkVersion)?.Prefixes.Any(patch => patch.PatchMethod == prefix) != true)
            new Harmony("TelvaRen.Tests").Patch(checkVersion, prefix: new HarmonyMethod(prefix));
    }

    [Fact]
    public void JoinDiscordOpensTheInvite()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        new JoinDiscord().Execute();
        Assert.Contains("OpenURL: https://discord.gg/exampleinvite", Game.Log);
    }
}
