using System.Collections;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using TelvaRen.Features.Actions;
using TelvaRen.Features.Menus;
using TelvaRen.Features.Network;
using TelvaRen.Runtime.Network;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Network page, part 2 (N9 to N15): Profile, Connection, Steam Join Link, Voice Chat, Text Chat, and the rules they
/// rest on (link and room-code parsing, the name-colour payload, the join coordinator, chat limits).
/// </summary>
public class NetworkPart2Tests
{
    private const string NameColorKey = "com.mivenia.telvaren.nameColor.v1";
    private const ulong LobbyId = 109775240000000042UL;
    private const ulong HostSteamId = 76561190000000002UL;

    // ---- Rules: Steam links, lobby ids and room codes ----

    [Theory]
    [InlineData("steam://joinlobby/3527290/109775240000000042/76561190000000002", 109775240000000042UL)]
    [InlineData("  109775240000000042  ", 109775240000000042UL)]
    [InlineData("https://steamcommunity.com/joinlobby/3527290/109775240000000042", 109775240000000042UL)]
    [InlineData("https://s.team/lobby/3527290/109775240000000042/1", 109775240000000042UL)]
    [InlineData("steam://joinlobby/480/109775240000000042/1", 0UL)]
    [InlineData("steam://joinlobby/3527290/abc/1", 0UL)]
    [InlineData("https://example.com/joinlobby/3527290/109775240000000042", 0UL)]
    [InlineData("steam://user@joinlobby/3527290/109775240000000042", 0UL)]
    [InlineData("0", 0UL)]
    [InlineData("-5", 0UL)]
    public void LobbyLinksAndIdsParseOnlyForThisGame(string input, ulong expected)
    {
        var args = new object?[] { input, 0UL };
        var parsed = (bool)SteamActions.GetMethod("TryParseLobbyId")!.Invoke(null, args)!;
        Assert.Equal(expected != 0UL, parsed);
        Assert.Equal(expected, (ulong)args[1]!);
    }

    [Theory]
    [InlineData(" ab12cd ", "AB12CD")]
    [InlineData("ABCD", "ABCD")]
    [InlineData("abc", null)]
    [InlineData("ABCDEFGHIJKLMNOPQ", null)]
    [InlineData("AB-CD", null)]
    [InlineData("ÄBCD", null)]
    public void RoomCodesAreFourToSixteenAsciiLettersOrDigitsUpperCased(string input, string? expected)
    {
        Assert.Equal(expected != null, RoomCodeJoinRuntime.TryNormalize(input, out var code));
        Assert.Equal(expected ?? string.Empty, code);
    }

    [Fact]
    public void RoomCodeDirectoryMapsBothWaysAndARepeatReplacesTheOldPair()
    {
        if (Isolated.Outside(this)) return;
        RoomCodeLobbyDirectory.Remember(11UL, "room1a");
        Assert.True(RoomCodeLobbyDirectory.TryGetLobby("ROOM1A", out var lobby));
        Assert.Equal(11UL, lobby);

        RoomCodeLobbyDirectory.Remember(12UL, "ROOM1A");
        Assert.False(RoomCodeLobbyDirectory.TryGetCode(11UL, out _));
        Assert.True(RoomCodeLobbyDirectory.TryGetCode(12UL, out var code));
        Assert.Equal("ROOM1A", code);
        RoomCodeLobbyDirectory.Remember(0UL, "ROOM2B");
        Assert.False(RoomCodeLobbyDirectory.TryGetLobby("ROOM2B", out _));
    }

    // ---- Rules: the name-colour payload and the nickname ----

    [Fact]
    public void NameColorPayloadsAreVersionedHexWithOneColorPerTextElement()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");

        new SetUsernameColor().SetColor(new Color(1f, 0.5f, 0f, 0.2f));
        new ApplyUniformNameColor().Execute();
        Assert.Equal("v1;u;FF8000", Local[NameColorKey]);

        // "e" + combining acute and a family emoji are one text element each: three colours for "ée👨‍👩‍👧".
        SetName("e\u0301e\U0001F468\u200D\U0001F469\u200D\U0001F467");
        new ApplyPerLetterNameColors().Execute();
        Assert.Equal("v1;p;FF8000,FF8000,FF8000", Local[NameColorKey]);

        // A rename republishes the per-letter colours for the new name's length.
        SetName("Alice");
        Assert.Equal("v1;p;FF8000,FF8000,FF8000,FF8000,FF8000", Local[NameColorKey]);

        new ResetUsernameColor().Execute();
        Assert.False(Local.ContainsKey(NameColorKey));
    }

    [Fact]
    public void NicknamesLoseTagsAndBidiControlsAndAreCutAt32Units()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");

        SetName("  <b>Bo\u202Eb</b>  ");
        Assert.Equal("bBob/b", PhotonNetwork.LocalPlayer.NickName);
        SetName(new string('x', 31) + "\U0001F600");
        Assert.Equal(new string('x', 31), PhotonNetwork.LocalPlayer.NickName);

        // A name that sanitizes to nothing is refused and the nickname stays.
        SetName("<<>>");
        Assert.Equal(new string('x', 31), PhotonNetwork.LocalPlayer.NickName);
        Assert.Contains(Game.Screen, line => line.Contains("Nickname is empty after sanitization."));
    }

    // ---- Rules: the Steam join coordinator and session recovery ----

    [Fact]
    public void JoinCoordinatorTakesOneJoinAtATimeAndSwallowsACancelledLobby()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        UseThisRunsSteam();
        GameHandler.RegisterServiceForStandIn(new SteamLobbyHandler());

        Assert.False(SteamLobbyJoinCoordinator.RequestJoin(0UL, SteamJoinSource.TelvaRenMenu));
        Assert.True(SteamLobbyJoinCoordinator.RequestJoin(LobbyId, SteamJoinSource.SteamInvite));
        Assert.Contains("Steam: JoinLobby " + LobbyId, Game.Log);
        Assert.True(SteamLobbyJoinCoordinator.IsPending);
        Assert.False(SteamLobbyJoinCoordinator.RequestJoin(LobbyId + 1, SteamJoinSource.TelvaRenMenu));

        // Leaving the game cancels it; Steam's late "entered" answer for it is swallowed and the lobby left.
        global::Player.LeaveCurrentGame();
        Assert.False(SteamLobbyJoinCoordinator.IsPending);
        SteamLobbyHost.RaiseLobbyEnter(LobbyId, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess);
        Assert.Contains("Steam: LeaveLobby " + LobbyId, Game.Log);
        Assert.DoesNotContain("Game: SteamLobbyHandler.OnLobbyEnter " + LobbyId, Game.Log);
    }

    [Fact]
    public void SessionRecoveryRunsOnceAndBlocksJoinsWhileItRuns()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");

        NetworkSessionRecovery.RecoverToTitle("kicked from room", true);
        NetworkSessionRecovery.RecoverToTitle("again", true);
        Assert.Single(Game.Log, line => line == "Game: LeaveCurrentGame");
        Assert.False(PhotonNetwork.InRoom);
        Assert.False(SteamLobbyJoinCoordinator.RequestJoin(LobbyId, SteamJoinSource.TelvaRenMenu));

        Game.Frames(6 * 60);
        Assert.False(NetworkSessionRecovery.IsRecovering);
    }

    // ---- Helpers ----

    private static Type SteamActions => typeof(Plugin).Assembly.GetType("TelvaRen.Runtime.Player.SteamPlayerActions")!;

    private static ExitGames.Client.Photon.Hashtable Local => PhotonNetwork.LocalPlayer.CustomProperties;

    private static void SetName(string name)
    {
        new UsernameValue().SetText(name);
        new SetUsername().Execute();
        Game.Frames(2);
    }

    /// <summary>
    /// SteamPlayerActions finds the Steam and lobby-handler types by name among the loaded assemblies, which in
    /// isolated runs may give another run's copy first. This points its cache at this run's copies, as in the game,
    /// where there is one.
    /// </summary>
    private static void UseThisRunsSteam()
    {
        var cache = (IDictionary)SteamActions.GetField("SteamworksTypeCache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        cache["Steamworks.CSteamID"] = typeof(CSteamID);
        cache["Steamworks.SteamMatchmaking"] = typeof(SteamMatchmaking);
        cache["Steamworks.SteamFriends"] = typeof(SteamFriends);
        cache["SteamLobbyHandler"] = typeof(SteamLobbyHandler);
    }
}
