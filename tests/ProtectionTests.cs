using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TelvaRen.Runtime.Network;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The jobs with no menu row: protections, multiplayer stability fixes and crash
/// breadcrumbs, and the rules the protections rest on: who sent a message and how sure that
/// is, each entry's options, and the rate limits. Bob is a remote player who is not the host.
/// </summary>
public class ProtectionTests
{
    private static Character Me = null!;
    private static Photon.Realtime.Player Bob = null!;

    private static void StartInRoom()
    {
        Game.Start();
        PhotonHost.CreateRoom("R1", "Me");
        Me = StandInGame.AddCharacter(PhotonNetwork.LocalPlayer, Vector3.zero);
        Bob = PhotonHost.Join("Bob");
        Game.Frames(2);
    }

    private static Type Own(string name) => typeof(Plugin).Assembly.GetType(name)!;

    private static object? Call(string type, string method, params object?[] arguments) =>
        AccessTools.Method(Own(type), method).Invoke(null, arguments);

    /// <summary>Calls a game method the way the game would (patched methods run through Harmony's detour).</summary>
    private static void Run(object target, string method, params object?[] arguments) =>
        AccessTools.Method(target.GetType(), method).Invoke(target, arguments);

    private static void SetOption(string entry, string option, bool enabled) =>
        Call("TelvaRen.Features.Self.ProtectionSettings", "SetOption", entry,
            Enum.Parse(Own("TelvaRen.Features.Self.ProtectionOption"), option), enabled);

    /// <summary>Log.txt after its writer has flushed.</summary>
    private static string ProtectionLogText()
    {
        Call("TelvaRen.Features.Self.ProtectionLog", "Close");
        var path = Game.DataFile("Log.txt");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    private static int Logged(string text) => Game.Log.Count(line => line.Contains(text));

    private static void SendToMe(string method, params object[] arguments)
    {
        PhotonHost.DeliverRpc(Bob, Me.refs.view.ViewID, method, arguments);
        Game.Frames(2);
    }

    [Fact]
    public void AKillAndAFakeHostRpcFromAnotherPlayerAreBlockedNotifiedAndLogged()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();

        SendToMe("RPCA_Die");
        SendToMe("RPCEndGame");

        Assert.True(File.Exists(Game.DataFile("Configs", "Protections.json")));
        Assert.Equal(0, StandInGameCalls.Count("Character.RPCA_Die"));
        Assert.Equal(0, Logged("Game: RPCEndGame"));
        Assert.Contains(Game.Screen, line => line.Contains("Protection Blocked"));
        var log = ProtectionLogText();
        Assert.Contains("BLOCKED | Kill My Scout", log);
        Assert.Contains("BLOCKED | Fake Host Authority", log);
        Assert.Contains("senderActor=2", log);
        Assert.DoesNotContain(Game.Log, line => line.StartsWith("Harmony patch") && line.Contains("failed"));
    }

    [Fact]
    public void AKnownCheaterPropertyOnAJoiningPlayerIsActedOnAsItsEntrySays()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        var blacklist = Game.DataFile("Blacklist", "blacklisted_players.json");

        // The entry blacklists by default.
        var carl = PhotonHost.Join("Carl");
        carl.SetCustomProperties(new Hashtable { ["CherryUser"] = true });
        Game.Frames(2);
        Assert.Contains("Carl", File.ReadAllText(blacklist));
        Assert.Contains("Known Cheater Client", ProtectionLogText());

        SetOption("known_cheater_auto_blacklist", "AddToBlacklist", false);
        var dora = PhotonHost.Join("Dora");
        dora.SetCustomProperties(new Hashtable { ["pmx_ver"] = "1.2" });
        Game.Frames(2);
        Assert.DoesNotContain("Dora", File.ReadAllText(blacklist));
    }

    /// <summary>
    /// A protection event shows one toast, the protection's own, and none while Misc > Notifications >
    /// Notify Modder Detections &amp; Protections is off.
    /// </summary>
    [Fact]
    public void ABlockedRpcShowsOneToastAndNoneWithTheNotificationToggleOff()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();

        SendToMe("RPCA_Die");
        Assert.StartsWith("Protection Blocked\nKill Scout from Bob #2", Assert.Single(Game.Screen, line => line.Contains(" from Bob #2")));

        Game.Go("Misc", "Notifications", "Notify Modder Detections & Protections");
        SendToMe("RPCEndGame");
        Assert.Contains("BLOCKED | Fake Host Authority", ProtectionLogText());
        Assert.Single(Game.Screen, line => line.Contains(" from Bob #2"));
    }

    [Fact]
    public void AKickAndAFailedJoinReturnToTheTitleScreen()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();

        Run(new KickedState(), "Enter");
        Assert.Equal(1, Logged("[Session Recovery] Returning to the title screen: kicked from room"));

        // One recovery runs at a time; the next one starts once it is over.
        Game.Frames(6 * 60);
        var connector = new GameObject("NetworkConnector").AddComponent<NetworkConnector>();
        Run(connector, "OnJoinRoomFailed", (short)32758, "Game does not exist");
        Assert.Equal(1, Logged("Returning to the title screen: Photon join failed 32758: Game does not exist"));

        Game.Frames(6 * 60);
        Assert.False(PhotonNetwork.JoinRoom(" "));
        Assert.Equal(1, Logged("Returning to the title screen: empty Photon room name"));
    }

    [Fact]
    public void AStatueReviveOfTheLocalScoutResyncsItsNetworkStateAndOtherRevivesDoNot()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        var bobsScout = StandInGame.AddCharacter(Bob, new Vector3(5f, 0f, 0f));

        Run(Me, "RPCA_ReviveAtPosition", Vector3.one, true, -1);
        Run(bobsScout, "RPCA_ReviveAtPosition", Vector3.one, true, 2);
        Game.Frames(3);
        Assert.Equal(0, Logged("Local state re-synced"));

        Run(Me, "RPCA_ReviveAtPosition", Vector3.one, true, 2);
        Game.Frames(3);
        Assert.Equal(1, Logged("[Network] Local state re-synced after statue revive."));
    }

    [Fact]
    public void OnlyTheLobbyDataReplyThatWasAskedForReachesTheGame()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var handler = new SteamLobbyHandler();
        void Reply(ulong lobby, ulong member) =>
            Run(handler, "OnLobbyDataUpdate", new Steamworks.LobbyDataUpdate_t { m_ulSteamIDLobby = lobby, m_ulSteamIDMember = member });

        Reply(42, 42);
        AccessTools.Field(typeof(SteamLobbyHandler), "m_currentlyFetchingGameVersion")
            .SetValue(handler, Zorro.Core.Optionable<Steamworks.CSteamID>.Some(new Steamworks.CSteamID(42)));
        Reply(42, 7);
        Reply(43, 43);
        Reply(42, 42);
        Assert.Equal(new[] { "Game: lobby data of 42 taken" }, Game.Log.Where(line => line.StartsWith("Game: lobby data of")));

        Run(handler, "TryJoinLobbyDuringSession", "77");
        Reply(42, 42);
        Reply(77, 77);
        Assert.Equal(1, Logged("Game: lobby data of 77 taken"));
        Assert.Equal(1, Logged("Game: lobby data of 42 taken"));
    }

    [Fact]
    public void TheMasterDestroysAZombieWhoseOwnerLeftTheRoom()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        var zombie = StandInGame.AddZombie(Bob);
        Game.Frames(2);

        PhotonHost.Leave(Bob);
        Game.Frames(3 * 60);

        Assert.False(zombie);
        Assert.Equal(1, Logged("[Zombie Sync] Master destroyed an orphaned zombie"));
    }

    [Fact]
    public void AnErrorLoggedThroughUnityLandsInTheCrashBreadcrumbs()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        Debug.Log("An ordinary line");
        Debug.LogError("Boom at the summit");
        Debug.LogException(new InvalidOperationException("rope snapped"));

        var breadcrumbs = File.ReadAllText(Game.DataFile("Diagnostics", "crash_breadcrumbs.log"));
        Assert.Contains("| Unity Error | Boom at the summit", breadcrumbs);
        Assert.Contains("| Unity Exception | ", breadcrumbs);
        Assert.Contains("rope snapped", breadcrumbs);
        Assert.DoesNotContain("An ordinary line", breadcrumbs);
    }

    /// <summary>
    /// PUN's own sender is authoritative; with none, the view's owner is named for the log only, so
    /// the guard lets the call run and nothing is charged to the owner.
    /// </summary>
    [Fact]
    public void Rules_SenderAttributionAndConfidence()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        Hashtable Rpc() => new() { [(byte)0] = Me.refs.view.ViewID, [(byte)2] = 10, [(byte)3] = "RPCA_PassOut" };

        var direct = (RpcAttribution)Call("TelvaRen.Runtime.Network.RpcSenderContext", "PushDirectScope", Rpc(), Bob)!;
        Assert.Equal((RpcAttributionSource.PunExecuteRpcSender, RpcSenderConfidence.Direct, 2, true),
            (direct.Source, direct.Confidence, direct.SenderActor, direct.HasAuthoritativeSender));
        Call("TelvaRen.Runtime.Network.RpcSenderContext", "CompleteDirectScope", direct);

        var fallback = (RpcAttribution)Call("TelvaRen.Runtime.Network.RpcSenderContext", "PushDirectScope", Rpc(), null)!;
        Assert.Equal((RpcAttributionSource.ViewOwner, RpcSenderConfidence.ViewOwner, false),
            (fallback.Source, fallback.Confidence, fallback.HasAuthoritativeSender));
        Call("TelvaRen.Runtime.Network.RpcSenderContext", "CompleteDirectScope", fallback);

        // Delivered with no sender, a kill is not blocked; from Bob it is.
        PhotonNetwork.ExecuteRpc(new Hashtable { [(byte)0] = Me.refs.view.ViewID, [(byte)3] = "RPCA_Die" }, null);
        Assert.Equal(1, StandInGameCalls.Count("Character.RPCA_Die"));
        SendToMe("RPCA_Die");
        Assert.Equal(1, StandInGameCalls.Count("Character.RPCA_Die"));
    }

    /// <summary>Each entry's switches act alone: with Block off the call runs but is still logged as
    /// detected; with Log and Notify off nothing is written or shown; learn mode never blocks.</summary>
    [Fact]
    public void Rules_PerEntryOptions()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();

        SetOption("kill_event", "BlockEvent", false);
        SendToMe("RPCA_Die");
        Assert.Equal(1, StandInGameCalls.Count("Character.RPCA_Die"));
        Assert.Contains("DETECTED | Kill My Scout", ProtectionLogText());

        SetOption("host_control_abuse", "WriteLog", false);
        SetOption("host_control_abuse", "ShowNotification", false);
        SendToMe("RPCEndGame");
        Assert.Equal(0, Logged("Game: RPCEndGame"));
        Assert.DoesNotContain("Fake Host Authority", ProtectionLogText());
        Assert.DoesNotContain(Game.Screen, line => line.Contains("Force End Game"));

        Own("TelvaRen.Features.Self.SelfRuntimeSettings").GetProperty("ProtectionLearnMode")!.SetValue(null, true);
        SendToMe("RPCA_PassOut");
        Assert.Equal(1, Logged("Game: RPCA_PassOut"));
        Assert.Contains("LEARN | Forced Actions", ProtectionLogText());
    }

    /// <summary>
    /// Generic events from one player are counted per code in a 2 s window once the join grace is
    /// over: past the limit they are dropped (and logged once); a player who stays under it is not.
    /// </summary>
    [Fact]
    public void Rules_EventSpamIsCutAtTheRateLimit()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        var ann = PhotonHost.Join("Ann");
        // The first event starts the guard's join grace; nothing is counted for 8 s.
        PhotonHost.DeliverNetworkEvent(ann, 198);
        Game.Frames(9 * 60);

        for (var i = 0; i < 70; i++) PhotonHost.DeliverNetworkEvent(Bob, 199);
        for (var i = 0; i < 20; i++) PhotonHost.DeliverNetworkEvent(ann, 199);

        Assert.InRange(Logged("Photon: event 199 from actor 2 handled"), 40, 69);
        Assert.Equal(20, Logged("Photon: event 199 from actor 3 handled"));
        Assert.Contains("Photon Event Spam", ProtectionLogText());
    }
}
