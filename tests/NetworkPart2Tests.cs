/*
 * Covers the Network page's Profile, Connection, Steam Join Link, Voice Chat and Text Chat rows.
 * It also tests the rules beneath them directly: lobby-link and room-code parsing, the room-code
 * directory, the versioned name-colour payload in the local player's custom properties, nickname
 * sanitizing, the one-at-a-time Steam join coordinator, session recovery, and chat length and
 * history limits. Job tests walk the menu or call features, then read Photon and Steam log lines,
 * screen lines or player properties. Private plug-in types and members are reached by name through
 * reflection. The helpers at the end share that access to the chat runtime's message list and the
 * Steam action methods, and also set up a room with its lobby.
 */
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
/// Network page, part 2: Profile, Connection, Steam Join Link, Voice Chat, Text Chat, and the rules they
/// rest on (link and room-code parsing, the name-colour payload, the join coordinator, chat limits).
/// </summary>
public class NetworkPart2Tests
{
    /// <summary>
    /// This is the custom property key under which the name colour payload is published on the
    /// local player.
    /// </summary>
    private const string NameColorKey = "com.mivenia.telvaren.nameColor.v1";
    /// <summary>
    /// This lobby id is shared by the link, join, coordinator and recovery tests.
    /// </summary>
    private const ulong LobbyId = 109775240000000042UL;
    private const ulong HostSteamId = 76561190000000002UL;

    // ---- Jobs, through Network > ... ----

    [Fact]
    public void ProfileSetsAndResetsTheUsername()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");

        Game.Go("Network", "Profile", "Username");
        Game.Type("Alice");
        Game.Press(KeyCode.Return);
        Game.Go("Set Username");
        // Typing only fills the Username field; the nickname changes only once Set Username runs.
        Assert.Equal("Alice", PhotonNetwork.LocalPlayer.NickName);

        Game.Go("Reset Username");
        // Reset returns the nickname to the name the room was created with.
        Assert.Equal("Me", PhotonNetwork.LocalPlayer.NickName);
    }

    [Fact]
    public void NameColorIsPublishedUniformOrPerLetterAndResetClearsIt()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");

        Game.Go("Network", "Profile", "Name Color");
        Game.Feature<SetUsernameColor>().SetColor(new Color(1f, 0f, 0f, 1f));
        Game.Go("Apply Name Color");
        // The payload reads version, mode and colours: v1, u for uniform, then one hex colour.
        Assert.Equal("v1;u;FF0000", Local[NameColorKey]);
        Assert.Contains("Uniform custom color", Game.Screen);
        // A world name label of the local player's character is re-coloured.
        var body = new GameObject("Me");
        var interactible = body.AddComponent<CharacterInteractible>();
        interactible.character = body.AddComponent<Character>();
        body.AddComponent<PhotonView>().OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        var label = new GameObject("Label").AddComponent<PlayerName>();
        label.text = label.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        var names = new GameObject("Names").AddComponent<UIPlayerNames>();
        names.playerNameText = new[] { label };
        names.Init(interactible, _ => { });
        // The local player's world label gets the colour written into its text.
        Assert.Contains("FF0000", label.text.text);

        Game.Go("Per-Letter Colors");
        // Per-letter rows are named by index and character, so letter 1 of Me is M.
        Game.Select("Letter 1 · M");
        ((TelvaRen.Core.ColorFeature)Game.SelectedRow!).SetColor(new Color(0f, 0f, 1f, 1f));
        Game.Go("Apply Per-Letter Colors");
        // Letter 1 is now blue while letter 2 keeps the red of the uniform colour. The mode
        // becomes p, with one colour per letter.
        Assert.Equal("v1;p;0000FF,FF0000", Local[NameColorKey]);

        Game.Press(KeyCode.Escape);
        Game.Go("Reset Name Color");
        // Reset removes the key rather than writing an empty value, and the screen shows Game
        // Default.
        Assert.False(Local.ContainsKey(NameColorKey));
        Assert.Contains("Game Default", Game.Screen);
    }

    [Fact]
    public void ConnectionCopiesTheJoinLinkRejoinsAndLeavesTheCurrentLobby()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // A room and its Steam lobby are set up, and the local Steam id is kept for the expected
        // link.
        var me = EnterRoomWithLobby();

        Game.Go("Network", "Connection", "Copy Join Link");
        // The link holds the app number, the lobby id and the local player's Steam id, and it is
        // copied to the clipboard.
        Assert.Contains($"Clipboard: steam://joinlobby/3527290/{LobbyId}/{me}", Game.Log);
        Assert.Contains("CURRENT LOBBY", Game.Screen);

        Game.Go("Rejoin Lobby");
        // Three frames let the rejoin leave the current game and then ask Steam to join the same
        // lobby.
        Game.Frames(3);
        Assert.Contains("Game: LeaveCurrentGame", Game.Log);
        Assert.Contains("Steam: JoinLobby " + LobbyId, Game.Log);

        // Steam and Photon let the player back in; Leave then leaves the lobby again.
        SteamLobbyHost.RaiseLobbyEnter(LobbyId, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess);
        PhotonHost.CreateRoom("ROOM1", "Me");
        Game.Go("Leave Lobby");
        // Two LeaveLobby lines are expected: Leave Lobby adds one, and the rejoin steps before it
        // account for the other.
        Assert.Equal(2, Game.Log.Count(line => line == "Steam: LeaveLobby " + LobbyId));
        Assert.False(PhotonNetwork.InRoom);
    }

    [Fact]
    public void SteamJoinLinkShowsTheLobbyAndJoinsItOrTheRoomCode()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var host = SteamHost.NewUser("Hostess").m_SteamID;
        // The lobby has Hostess as owner with 3 of 4 members.
        SteamLobbyHost.Add(LobbyId, host, 3, 4).Data["PeakVersion"] = "1.5";

        Game.Go("Network", "Steam Join Link", "Lobby Link");
        Game.Type($"steam://joinlobby/3527290/{LobbyId}/{host}");
        Game.Press(KeyCode.Return);
        // Entering the link shows the lobby owner's name and member count before any join.
        Assert.Contains("Hostess", Game.Screen);
        Assert.Contains("3 / 4", Game.Screen);
        Game.Go("Join Lobby");
        Assert.Contains("Steam: JoinLobby " + LobbyId, Game.Log);

        // A room code with no known lobby joins the Photon room itself once Photon is ready.
        SteamPlayerCancel();
        // A room code is joined only once Photon reports a connection to the master server.
        PhotonNetwork.NetworkClientState = ClientState.ConnectedToMasterServer;
        Game.Feature<JoinLobbyLinkValue>().SetText("abcd12");
        Game.Go("Join Lobby");
        Game.Frames(2);
        // abcd12 has no remembered lobby, so it is upper-cased and joined as a Photon room.
        Assert.Contains("Photon: JoinRoom ABCD12", Game.Log);

        Game.Feature<JoinLobbyLinkValue>().SetText("steam://joinlobby/480/1/2");
        Game.Go("Join Lobby");
        // A link with another app number is refused with an on-screen message.
        Assert.Contains(Game.Screen, line => line.Contains("Invalid lobby link"));
    }

    [Fact]
    public void ARoomCodeJoinedFromInARoomLeavesItAndJoinsTheRoom()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("R1", "Me");
        PhotonHost.Join("Ann");

        Game.Go("Network", "Steam Join Link", "Lobby Link");
        Game.Type("abcd");
        Game.Press(KeyCode.Return);
        Game.Go("Join Lobby");
        Game.Frames(2);

        // Joining a code from inside a room leaves the current game first, then joins ABCD.
        Assert.Contains("Game: LeaveCurrentGame", Game.Log);
        Assert.Contains("Photon: JoinRoom ABCD", Game.Log);
    }

    [Fact]
    public void VoiceRowsRemoveFiltersAndLetPassedOutPlayersBeHeard()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");
        var bob = new GameObject("Bob");
        var character = bob.AddComponent<Character>();
        character.data = bob.AddComponent<CharacterData>();
        var source = bob.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        var reverb = bob.AddComponent<AudioReverbFilter>();
        bob.AddComponent<Photon.Voice.Unity.Speaker>();
        var voice = bob.AddComponent<CharacterVoiceHandler>();
        // A base volume of 0.8 and a falloff of 0.25 are passed in. The expected volume of 0.2 is
        // their product.
        voice.SetForStandIn(character, source, 0.8f, 0.25f);
        Game.Frames(1);
        Assert.Equal(0.2f, source.volume, 3);

        Game.Go("Network", "Voice Chat", "Disable Voice Chat Filter");
        Game.Frames(2);
        // Disabling the filter removes 3D blending and the reverb. The volume is back at the full
        // 0.8 and the measured falloff is 1.
        Assert.Equal(0f, source.spatialBlend);
        Assert.False(reverb.enabled);
        Assert.Equal(0.8f, source.volume, 3);
        Assert.Equal(1f, voice.MeasuredFalloffForStandIn);

        // Return on the same row turns the filter back on, which restores spatial blend 1 and the
        // reverb.
        Game.Press(KeyCode.Return);
        Assert.Equal(1f, source.spatialBlend);
        Assert.True(reverb.enabled);

        character.data.passedOut = true;
        Game.Go("Hear Passed Out Players");
        Game.Frames(2);
        // Bob is marked passed out before the row is turned on, and the assert then expects his
        // volume at 0.8.
        Assert.Equal(0.8f, source.volume, 3);
    }

    [Fact]
    public void VoiceStatusListsPlayersAndReconnectRestartsTheVoiceClient()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");
        var bob = PhotonHost.Join("Bob");
        var client = new GameObject("PunVoiceClient").AddComponent<Photon.Voice.PUN.PunVoiceClient>();
        client.ClientState = ClientState.Joined;
        // Reconnect is expected to rejoin this voice room name.
        client.Client.CurrentRoom = new Room("ROOM1_voice_");
        var view = new GameObject("Bob voice");
        view.AddComponent<PhotonView>().OwnerActorNr = bob.ActorNumber;
        var voiceView = view.AddComponent<Photon.Voice.PUN.PhotonVoiceView>();
        voiceView.SpeakerInUse = view.AddComponent<Photon.Voice.Unity.Speaker>();
        // Bob's voice view is owned by his actor and marked as speaking, which the status list
        // shows.
        voiceView.IsSpeaking = true;

        Game.Go("Network", "Voice Chat");
        Assert.Contains("Voice Client: Connected", Game.Screen);
        // The local player is listed with You and Host.
        Assert.Contains("Me (You · Host)", Game.Screen);
        Assert.Contains("Bob", Game.Screen);
        Assert.Contains("Speaking", Game.Screen);

        Game.Go("Reconnect Voice Chat");
        // Thirty frames give the restart time to disconnect and connect again.
        Game.Frames(30);
        Assert.Contains("Photon Voice: Disconnect", Game.Log);
        Assert.Contains("Photon Voice: ConnectAndJoinRoom ROOM1_voice_", Game.Log);
    }

    [Fact]
    public void TextChatSendsTypedMessagesAsEvent81AndShowsReceivedOnes()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");
        var bob = PhotonHost.Join("Bob");

        Game.Go("Network", "Text Chat", "Text Chat");
        Game.Press(KeyCode.Insert);
        // Insert closes the menu and Slash opens the chat input.
        Game.Press(KeyCode.Slash);
        Game.Type("hello all");
        Game.Press(KeyCode.Return);
        // Event 81 goes to all players with nickname, text, user id and false. The sent line is
        // shown in the chat text colour.
        Assert.Contains($"Photon: RaiseEvent 81 to All (Me, hello all, {PhotonNetwork.LocalPlayer.UserId}, False)", Game.Log);
        Assert.Contains("<color=#E4DED0>hello all</color>", Game.Screen);

        // Remote markup is stripped unless Chat Rich Text is on.
        PhotonHost.DeliverEvent(bob, 81, new object[] { "Bob", "<b>hi</b>", bob.UserId, false });
        Game.Frames(2);
        // Bob's bold tags are stripped while Chat Rich Text is off.
        Assert.Contains("<color=#E4DED0>hi</color>", Game.Screen);
        Game.Feature<TelvaRen.Features.Misc.ChatAllowRichText>().Enabled = true;
        Game.Frames(2);
        // Turning Chat Rich Text on changes how the already received message is shown two frames
        // later.
        Assert.Contains("<color=#E4DED0><b>hi</b></color>", Game.Screen);
    }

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
        // The out parameter is read back from the args array after Invoke.
        var args = new object?[] { input, 0UL };
        var parsed = (bool)SteamActions.GetMethod("TryParseLobbyId")!.Invoke(null, args)!;
        // Parsing succeeds exactly when a non-zero id is expected. It accepts a steam joinlobby
        // link, a bare number with spaces around it and two web link forms on Steam's hosts.
        // Another app number, a non-numeric id, another host, a user part before the path, 0 and
        // -5 all give false and 0.
        Assert.Equal(expected != 0UL, parsed);
        Assert.Equal(expected, (ulong)args[1]!);
    }

    [Theory]
    [InlineData(" ab12cd ", "AB12CD")]
    [InlineData("abc", null)]
    [InlineData("AB-CD", null)]
    [InlineData("ÄBCD", null)]
    public void RoomCodesAreFourToSixteenAsciiLettersOrDigitsUpperCased(string input, string? expected)
    {
        // Codes are trimmed and upper-cased. abc is too short, and the hyphen and Ä are not ASCII
        // letters or digits. A failure leaves an empty code.
        Assert.Equal(expected != null, RoomCodeJoinRuntime.TryNormalize(input, out var code));
        Assert.Equal(expected ?? string.Empty, code);
    }

    [Fact]
    public void RoomCodeDirectoryMapsBothWaysAndARepeatReplacesTheOldPair()
    {
        if (Isolated.Outside(this)) return;
        // Codes are stored normalized, so room1a is found as ROOM1A.
        RoomCodeLobbyDirectory.Remember(11UL, "room1a");
        Assert.True(RoomCodeLobbyDirectory.TryGetLobby("ROOM1A", out var lobby));
        Assert.Equal(11UL, lobby);

        RoomCodeLobbyDirectory.Remember(12UL, "ROOM1A");
        // Remembering ROOM1A for lobby 12 drops the old pair, so lobby 11 no longer has a code.
        Assert.False(RoomCodeLobbyDirectory.TryGetCode(11UL, out _));
        Assert.True(RoomCodeLobbyDirectory.TryGetCode(12UL, out var code));
        Assert.Equal("ROOM1A", code);
        RoomCodeLobbyDirectory.Remember(0UL, "ROOM2B");
        // Lobby id 0 is never stored.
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
        // A green value of 0.5 becomes 80 in hex, and the 0.2 alpha is left out of the payload.
        Assert.Equal("v1;u;FF8000", Local[NameColorKey]);

        // "e" + combining acute and a family emoji are one text element each: three colours for "ée👨‍👩‍👧".
        SetName("e\u0301e\U0001F468\u200D\U0001F469\u200D\U0001F467");
        new ApplyPerLetterNameColors().Execute();
        // Three text elements give three copies of the colour, although the string holds more
        // UTF-16 units.
        Assert.Equal("v1;p;FF8000,FF8000,FF8000", Local[NameColorKey]);

        // A rename republishes the per-letter colours for the new name's length.
        SetName("Alice");
        // Alice has five letters, so the rename alone publishes five colours.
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
        // Angle brackets, the bidi override and the outer spaces are removed, which leaves the tag
        // letters b and /b around Bob.
        Assert.Equal("bBob/b", PhotonNetwork.LocalPlayer.NickName);
        SetName(new string('x', 31) + "\U0001F600");
        // The 31 x plus the emoji's two UTF-16 units would make 33, over the 32 limit. The emoji
        // is dropped whole rather than split, leaving 31 units.
        Assert.Equal(new string('x', 31), PhotonNetwork.LocalPlayer.NickName);

        // A name that sanitizes to nothing is refused and the nickname stays.
        SetName("<<>>");
        // <<>> sanitizes to nothing, so the previous 31-character name stays.
        Assert.Equal(new string('x', 31), PhotonNetwork.LocalPlayer.NickName);
        Assert.Contains(Game.Screen, line => line.Contains("Nickname is empty after sanitization."));
    }

    // ---- Rules: the Steam join coordinator and session recovery ----

    [Fact]
    public void JoinCoordinatorTakesOneJoinAtATimeAndSwallowsACancelledLobby()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();

        // Lobby 0 is refused outright.
        Assert.False(SteamLobbyJoinCoordinator.RequestJoin(0UL, SteamJoinSource.TelvaRenMenu));
        Assert.True(SteamLobbyJoinCoordinator.RequestJoin(LobbyId, SteamJoinSource.SteamInvite));
        Assert.Contains("Steam: JoinLobby " + LobbyId, Game.Log);
        Assert.True(SteamLobbyJoinCoordinator.IsPending);
        // After an accepted request the join stays pending, so a request for a second lobby is
        // refused.
        Assert.False(SteamLobbyJoinCoordinator.RequestJoin(LobbyId + 1, SteamJoinSource.TelvaRenMenu));

        // Leaving the game cancels it; Steam's late "entered" answer for it is swallowed and the lobby left. (Called
        // through reflection: a direct call from this method may be compiled before the plug-in patches the target.)
        typeof(global::Player).GetMethod(nameof(global::Player.LeaveCurrentGame))!.Invoke(null, null);
        Assert.False(SteamLobbyJoinCoordinator.IsPending);
        SteamLobbyHost.RaiseLobbyEnter(LobbyId, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess);
        Assert.Contains("Steam: LeaveLobby " + LobbyId, Game.Log);
        // The late entered answer only leads to leaving the lobby; the game's own lobby-enter
        // handler never logs.
        Assert.DoesNotContain("Game: SteamLobbyHandler.OnLobbyEnter " + LobbyId, Game.Log);
    }

    [Fact]
    public void SessionRecoveryRunsOnceAndBlocksJoinsWhileItRuns()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");

        NetworkSessionRecovery.RecoverToTitle("kicked from room", true);
        // The second call arrives while recovery runs and adds nothing, so LeaveCurrentGame is
        // logged once.
        NetworkSessionRecovery.RecoverToTitle("again", true);
        Assert.Single(Game.Log, line => line == "Game: LeaveCurrentGame");
        Assert.False(PhotonNetwork.InRoom);
        // Joins are refused while recovery runs.
        Assert.False(SteamLobbyJoinCoordinator.RequestJoin(LobbyId, SteamJoinSource.TelvaRenMenu));

        // 360 frames are enough for recovery to finish.
        Game.Frames(6 * 60);
        Assert.False(NetworkSessionRecovery.IsRecovering);
    }

    // ---- Rules: chat limits ----

    [Fact]
    public void ChatCutsMessagesAt300DropsBlankOnesAndKeepsTheSetHistory()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        PhotonHost.CreateRoom("ROOM1", "Me");
        var bob = PhotonHost.Join("Bob");
        new TelvaRen.Features.Misc.TextChat().Enabled = true;
        new TelvaRen.Features.Misc.ChatMaxHistory().SetValue(10);

        // The leading space is dropped and the 400 a are cut to 300. This message has only two
        // elements and still counts.
        PhotonHost.DeliverEvent(bob, 81, new object[] { "Bob", " " + new string('a', 400) });
        PhotonHost.DeliverEvent(bob, 81, new object[] { "Bob", "   ", bob.UserId, false });
        // Blank text is dropped, and an event-77 message with no text is dropped as well, which
        // leaves one message.
        PhotonHost.DeliverEvent(bob, 77, new object[] { "Bob" });
        Assert.Equal(new[] { new string('a', 300) }, ChatTexts());

        for (var i = 0; i < 12; i++)
            PhotonHost.DeliverEvent(bob, 77, new object[] { "Bob", "m" + i });
        Assert.Equal(10, ChatTexts().Count);
        // With a history of 10, the oldest two of m0 to m11 are dropped, so m2 comes first.
        Assert.Equal("m2", ChatTexts()[0]);

        // Typed text goes out cut to 300 characters too; blank input sends nothing.
        var runtime = TextChat();
        // The private send method is called directly, first with 320 characters and then with
        // blank text.
        runtime.GetType().GetMethod("SendChatMessage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(runtime, new object[] { new string('b', 320) });
        runtime.GetType().GetMethod("SendChatMessage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(runtime, new object[] { "  " });
        // Only the first call raises event 81, and its text is the first 300 characters.
        Assert.Single(Game.Log, line => line.StartsWith("Photon: RaiseEvent 81"));
        Assert.Contains(Game.Log, line => line.StartsWith("Photon: RaiseEvent 81 to All (Me, " + new string('b', 300) + ","));
    }

    // ---- Helpers ----

    private static Component TextChat() =>
        Plugin.Instance!.GetComponents<MonoBehaviour>().First(component => component.GetType().Name == "TextChatRuntime");

    private static List<string> ChatTexts()
    {
        var runtime = TextChat();
        // _messages is private, so the list and each message's Text field are read through
        // reflection.
        var messages = (IList)runtime.GetType().GetField("_messages", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(runtime)!;
        return messages.Cast<object>().Select(m => (string)m.GetType().GetField("Text")!.GetValue(m)!).ToList();
    }

    /// <summary>
    /// The private type is fetched by name from the plug-in assembly. If it is missing, that shows
    /// up as a null reference at first use.
    /// </summary>
    private static Type SteamActions => typeof(Plugin).Assembly.GetType("TelvaRen.Runtime.Player.SteamPlayerActions")!;

    /// <summary>
    /// The name colour payload is read from and checked against the local player's custom
    /// properties.
    /// </summary>
    private static ExitGames.Client.Photon.Hashtable Local => PhotonNetwork.LocalPlayer.CustomProperties;

    /// <summary>
    /// As GameHost's room line: the local Steam user creates a room and its Steam lobby. Returns the user's Steam id.
    /// </summary>
    private static ulong EnterRoomWithLobby()
    {
        // The local Steam user owns a lobby of 1 of 4 members, which is made current before the
        // Photon room is created.
        SteamUser.LocalId = SteamHost.NewUser("Me");
        SteamLobbyHost.Add(LobbyId, SteamUser.LocalId.m_SteamID, 1, 4);
        SteamLobbyHost.CurrentLobby = LobbyId;
        PhotonHost.CreateRoom("ROOM1", "Me");
        return SteamUser.LocalId.m_SteamID;
    }

    /// <summary>
    /// Clears the pending Steam join so the coordinator accepts the next request.
    /// </summary>
    private static void SteamPlayerCancel() => SteamActions.GetMethod("CancelPendingJoin")!.Invoke(null, null);

    private static void SetName(string name)
    {
        // Fills the Username field and runs Set Username. It then waits two frames so the nickname
        // and any republished name colour are in place.
        new UsernameValue().SetText(name);
        new SetUsername().Execute();
        Game.Frames(2);
    }
}
