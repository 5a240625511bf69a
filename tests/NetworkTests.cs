using System.Collections;
using System.Globalization;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using TelvaRen.Core;
using TelvaRen.Features.Network.Friends;
using TelvaRen.Features.Player;
using TelvaRen.UI;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// Network > Players, All Players, Recent Players, Blacklist and Friends, as the host of
/// a room in a Steam lobby; players who join have Steam accounts, as the game publishes them.
/// </summary>
public class NetworkTests
{
    /// <summary>
    /// Steam lobby id that StartInRoom puts the game in; the invite and join log lines are matched
    /// against it.
    /// </summary>
    private const ulong Lobby = 109775240000000001ul;

    /// <summary>
    /// The local Steam user is made before the room is created under "Me", and joiners come after
    /// the lobby is set, so each nick gets the next Steam id in call order. With no others, the
    /// next user made follows "Me" directly, which the blacklist-on-join test counts on.
    /// </summary>
    private static void StartInRoom(params string[] others)
    {
        Game.Start();
        SteamUser.LocalId = SteamHost.NewUser("Me");
        PhotonHost.CreateRoom("ABCD", "Me");
        StandInGame.Lobby(Lobby);
        foreach (var nick in others) Join(nick);
        Game.Frames(2);
    }

    /// <summary>
    /// As GameHost's join line: the joiner's Steam id is its Photon user id and its "UserID" property.
    /// </summary>
    private static Photon.Realtime.Player Join(string nick)
    {
        // Formatted with the invariant culture so the string matches the ids the tests compare in
        // log lines and on the clipboard.
        var steamId = SteamHost.NewUser(nick).m_SteamID.ToString(CultureInfo.InvariantCulture);
        var player = PhotonHost.Join(nick, steamId, new ExitGames.Client.Photon.Hashtable { ["UserID"] = steamId });
        // Four frames pass so the recording and blacklist handling that the tests assert on have
        // had time to run.
        Game.Frames(4);
        return player;
    }

    /// <summary>
    /// Reads the Photon user id, which Join set to the player's Steam id in decimal.
    /// </summary>
    private static string SteamIdOf(string nick) => PhotonHost.Find(nick).UserId;

    /// <summary>
    /// The names of the rows the menu shows once it has polled the directories again (once a
    /// second).
    /// </summary>
    private static List<string> Rows()
    {
        // At 0.02 s a frame, which the ragdoll tests count on, 65 frames are 1.3 s, past one
        // once-a-second poll.
        Game.Frames(65);
        // _rows is private; if it is renamed, GetField yields null and this line throws instead of
        // returning an empty list.
        var rows = (IList)typeof(MenuUI).GetField("_rows", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Game.Menu)!;
        // Feature rows give their Name, other rows their ToString and a null row an empty string,
        // so there is one entry per row.
        return rows.Cast<object>().Select(row => row is Feature feature ? feature.Name : row?.ToString() ?? "").ToList();
    }

    /// <summary>
    /// Keeps only the given names but in the menu's order, so order assertions ignore headers and
    /// info rows; each call steps 65 frames through Rows.
    /// </summary>
    private static List<string> Names(params string[] candidates) => Rows().Where(candidates.Contains).ToList();

    /// <summary>
    /// Counts substring matches, so a short text such as "session kick" counts any kick line.
    /// </summary>
    private static int Logged(string text) => Game.Log.Count(line => line.Contains(text));

    private static bool Shown(string text) => Game.Screen.Any(line => line.Contains(text));

    /// <summary>
    /// Types into a search row of the current page (the search rows are the plug-in's own internals).
    /// </summary>
    private static void Search(string text)
    {
        // First throws when the current page has no Search row, and the cast throws when that row
        // is not a TextFeature; the Category check keeps out the search rows of other pages.
        var search = (TextFeature)FeatureManager.Current!.All.First(feature => feature.Name == "Search" && feature.Category == CurrentCategory);
        search.SetText(text);
    }

    private static string CurrentCategory => (string)typeof(MenuUI).GetField("_category", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Game.Menu)!;

    /// <summary>
    /// Every record added this way has room "OLD1" and region "eu"; in the file its id shows as
    /// "steam-" followed by the Steam id.
    /// </summary>
    private static void Blacklisted(string name, ulong steamId) =>
        PlayerBlacklistStore.Add(new RecentPlayerRecord { DisplayName = name, SteamId = steamId, RoomName = "OLD1", Region = "eu" });

    private static string File(string folder, string name)
    {
        var path = Game.DataFile(folder, name);
        // A missing file reads as "", so DoesNotContain passes and Contains fails before the first
        // save.
        return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
    }

    private static string Blacklist => File("Blacklist", "blacklisted_players.json");

    /// <summary>
    /// The recent-players file as last written: the store writes it on a worker thread.
    /// </summary>
    private static string Recent
    {
        get
        {
            var path = Game.DataFile("RecentPlayers", "recent_players.json");
            // Polls up to 100 times at 20 ms, about 2 s, until the file exists and holds the Id of
            // every record in the store; on timeout it reads the file anyway and leaves the
            // failure to the caller's assertion.
            for (var i = 0; i < 100 && (!System.IO.File.Exists(path) || RecentPlayersStore.GetAll().Any(r => !File("RecentPlayers", "recent_players.json").Contains(r.Id))); i++)
                Thread.Sleep(20);
            Thread.Sleep(50);
            return File("RecentPlayers", "recent_players.json");
        }
    }

    /// <summary>
    /// A player met in an earlier session: what RecentPlayersStore kept of them.
    /// </summary>
    private static void Met(string name, ulong steamId, string room = "OLD1", string region = "eu", bool again = false) =>
        RecentPlayersStore.RecordLivePlayer(name, "2", steamId, steamId.ToString(CultureInfo.InvariantCulture), room, region, isLocal: false, forceSave: again);

    [Fact]
    public void PlayersAreListedByNameOrActorWithTheSelectedPlayersPanel()
    {
        // When Isolated.Outside reports true the test does nothing more; every test in both files
        // opens this way.
        if (Isolated.Outside(this)) return;
        StartInRoom("Zed", "Ann");

        Game.Go("Network", "Players");
        // The default order is by name.
        Assert.Equal(new[] { "Ann", "Me", "Zed" }, Names("Ann", "Me", "Zed"));
        Game.Feature<SortPlayerList>().SetValue(1f);
        // Sort value 1 orders by actor: Me made the room, then Zed joined before Ann.
        Assert.Equal(new[] { "Me", "Zed", "Ann" }, Names("Ann", "Me", "Zed"));

        Game.Select("Zed");
        Game.Frames(2);
        // The selected-player panel shows Zed's Steam id and the text "PLAYER".
        Assert.True(Shown(SteamIdOf("Zed")));
        Assert.True(Shown("PLAYER"));
    }

    [Fact]
    public void ASelectedPlayerIsBlacklistedKickedAndOpenedOnSteam()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom("Zed", "Ann");
        var zed = SteamIdOf("Zed");

        Game.Go("Network", "Players", "Zed", "Open Steam Profile");
        // Each action must leave exactly one matching log line, so a repeated call fails the
        // assertion too.
        Assert.Equal(1, Logged("Steam: overlay steamid for " + zed));
        Game.Go("Add On Steam");
        Assert.Equal(1, Logged("Steam: overlay friendadd for " + zed));

        // Blacklisting a player in the room saves the "steam-" id and, because the local player
        // hosts, kicks that player once.
        Game.Go("Add To Blacklist");
        Assert.Contains("steam-" + zed, Blacklist);
        Assert.Equal(1, Logged("Game: session kick of user " + zed));
        Game.Go("Remove From Blacklist");
        Assert.DoesNotContain("steam-" + zed, Blacklist);
    }

    [Fact]
    public void PlayersWhoJoinAreRecordedAndListed()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom("Zed", "Ann");
        // Zed leaves before the file is read, yet Recent still lists him, so players are kept
        // after they leave.
        PhotonHost.Leave(PhotonHost.Find("Zed"));
        Game.Frames(4);

        Assert.Contains("steam-" + SteamIdOf("Ann"), Recent);
        Assert.Contains("Zed", Recent);
        // The quotes match only the JSON string "Me", so the local player is not recorded.
        Assert.DoesNotContain("\"Me\"", Recent);
        Game.Go("Network", "Recent Players");
        // Sorted here because only membership on the page is checked.
        Assert.Equal(new[] { "Ann", "Zed" }, Names("Ann", "Zed").OrderBy(name => name));
    }

    [Fact]
    public void RecentPlayerActionsCopyInviteJoinNoteBlacklistAndRemove()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        // Kim was met in room "OLD1", region "eu", with Steam id 76561198000000777.
        Met("Kim", 76561198000000777ul);

        Game.Go("Network", "Recent Players", "Kim", "Copy", "Copy Steam ID");
        Assert.Equal("76561198000000777", GUIUtility.systemCopyBuffer);
        Game.Go("Copy Room ID");
        Assert.Equal("OLD1", GUIUtility.systemCopyBuffer);
        // Escape leaves the Copy submenu and returns to Kim's actions, where the next rows are
        // chosen.
        Game.Press(KeyCode.Escape);
        Game.Go("Invite To Lobby");
        Assert.Equal(1, Logged("Steam: InviteUserToLobby " + Lobby + " 76561198000000777"));
        Game.Go("Open Steam Profile");
        Assert.Equal(1, Logged("Steam: overlay steamid for 76561198000000777"));

        Game.Go("Join Saved Lobby");
        // Met passed no lobby, yet the join goes to Lobby, the lobby the game is in.
        Assert.Equal(1, Logged("Steam: JoinLobby " + Lobby));
        Game.Go("Note");
        Game.Type("medic");
        // Return commits the typed note; Recent then waits for the save, and the match expects the
        // file's spacing after the colon.
        Game.Press(KeyCode.Return);
        Assert.Contains("\"Note\": \"medic\"", Recent);

        Game.Go("Add To Blacklist");
        Assert.Contains("steam-76561198000000777", Blacklist);
        Game.Go("Remove Recent Player");
        // Once the record is removed, the name appears nowhere in the file.
        Assert.DoesNotContain("Kim", Recent);
    }

    [Fact]
    public void BlacklistIsListedSearchedCopiedAndRemoved()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        Blacklisted("Vic", 76561198000000701ul);
        Blacklisted("Uma", 76561198000000702ul);

        Game.Go("Network", "Blacklist");
        // Uma was added second but is listed first.
        Assert.Equal(new[] { "Uma", "Vic" }, Names("Uma", "Vic"));
        // "701" matches only the end of Vic's Steam id, 76561198000000701.
        Search("701");
        Assert.Equal(new[] { "Vic" }, Names("Uma", "Vic"));

        Game.Go("Vic", "Copy Steam ID");
        Assert.Equal("76561198000000701", GUIUtility.systemCopyBuffer);
        Game.Go("Remove From Blacklist");
        Assert.DoesNotContain("Vic", Blacklist);
        // Removing one entry rewrites the file with the other entry intact.
        Assert.Contains("Uma", Blacklist);
    }

    [Fact]
    public void ANoteStoredWithABlacklistedPlayerIsKeptWhenTheBlacklistIsSavedAgain()
    {
        if (Isolated.Outside(this)) return;
        // The file is written before Game.Start, so it is loaded with a Note field that
        // Blacklisted never sets.
        Directory.CreateDirectory(Game.DataFile("Blacklist"));
        System.IO.File.WriteAllText(Game.DataFile("Blacklist", "blacklisted_players.json"),
            "{\"version\": 1, \"players\": [{\"Id\": \"steam-76561198000000701\", \"DisplayName\": \"Vic\", \"SteamId\": 76561198000000701, \"Note\": \"griefer\"}]}");
        StartInRoom();

        Blacklisted("Uma", 76561198000000702ul);
        Assert.Contains("Uma", Blacklist);
        // Adding Uma rewrites the file, and Vic's note survives the round trip.
        Assert.Contains("\"Note\": \"griefer\"", Blacklist);
    }

    [Fact]
    public void PlayerFilesThatCannotBeReadAreNotSavedOver()
    {
        if (Isolated.Outside(this)) return;
        // Both files hold the same truncated JSON, which cannot be parsed.
        foreach (var (folder, name) in new[] { ("RecentPlayers", "recent_players.json"), ("Blacklist", "blacklisted_players.json") })
        {
            Directory.CreateDirectory(Game.DataFile(folder));
            System.IO.File.WriteAllText(Game.DataFile(folder, name), "{\"players\": [");
        }
        // Joining Zed and blacklisting Uma below are the two events that would otherwise save
        // these files.
        StartInRoom("Zed");

        Blacklisted("Uma", 76561198000000702ul);
        // Recent cannot be used here, since it waits for ids that never reach the file; a fixed
        // 200 ms gives the worker thread time to write.
        Thread.Sleep(200);
        Assert.Equal("{\"players\": [", File("RecentPlayers", "recent_players.json"));
        Assert.Equal("{\"players\": [", Blacklist);
    }

    [Fact]
    public void BlacklistedPlayersGetAFakeRoomFromTheLobbyAndAreKickedOnJoin()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        var eve = 76561198000000002ul; // the next Steam user after Me: Eve below
        Blacklisted("Eve", eve);

        // Eve asks the lobby for the room id: the game's answer is replaced by a fake room.
        SteamLobbyHost.RaiseLobbyChat(eve);
        // No room-id reply is logged; instead one lobby chat message is, matched by its prefix and
        // byte count.
        Assert.Equal(0, Logged("Steam: room id sent"));
        Assert.Equal(1, Logged("Steam: lobby " + Lobby + " chat message (33 bytes: \u0002"));

        Join("Eve");
        // Eve got the id predicted above, so the blacklist record matches her.
        Assert.Equal(eve.ToString(CultureInfo.InvariantCulture), SteamIdOf("Eve"));
        // The kick happens within Join's four frames, with no menu action.
        Assert.Equal(1, Logged("Game: session kick of user " + eve));
    }

    [Fact]
    public void FriendsAreListedSearchedInvitedAndCopied()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        // Bob is playing in lobby 555; Cid is added with neither.
        var bob = SteamHost.AddFriend("Bob", playing: true, lobby: 555).Id.m_SteamID;
        SteamHost.AddFriend("Cid");

        Game.Go("Network", "Friends");
        Assert.Equal(new[] { "Bob", "Cid" }, Names("Bob", "Cid"));
        // Lower-case "bo" matches "Bob", so this search ignores case.
        Search("bo");
        Assert.Equal(new[] { "Bob" }, Names("Bob", "Cid"));

        Game.Go("Bob", "Copy Steam ID");
        Assert.Equal(bob.ToString(CultureInfo.InvariantCulture), GUIUtility.systemCopyBuffer);
        Game.Go("Copy Lobby ID");
        Assert.Equal("555", GUIUtility.systemCopyBuffer);
        Game.Go("Invite Friend");
        // The invite goes to the current Lobby, not to Bob's lobby 555.
        Assert.Equal(1, Logged("Steam: InviteUserToLobby " + Lobby + " " + bob));
    }

    /// <summary>
    /// Names, Steam ids and regions for MetThree, in the order they are met.
    /// </summary>
    private static readonly (string Name, ulong SteamId, string Region)[] Three =
        { ("Al", 76561198000000801ul, "us"), ("Bo", 76561198000000802ul, "eu"), ("Cy", 76561198000000803ul, "asia") };

    /// <summary>
    /// Al, Bo and Cy were met in that order, then Bo again; Cy is an online Steam friend.
    /// </summary>
    private static void MetThree()
    {
        foreach (var (name, steamId, region) in Three)
        {
            Met(name, steamId, region: region);
            // The 5 ms sleeps give each meeting a later time than the one before, which the
            // first-seen and last-seen sorts depend on.
            Thread.Sleep(5);
        }

        // Meeting Bo again with forceSave merges into Bo's record: TimesSeen becomes 2 and Bo
        // becomes the last seen.
        Met("Bo", 76561198000000802ul, region: "eu", again: true);
        SteamFriends.Friends.Add(new StandInFriend { Id = new CSteamID(76561198000000803ul), Name = "Cy" });
    }

    [Theory]
    [InlineData(0, "Bo Cy Al")] // last seen
    [InlineData(1, "Al Bo Cy")] // name
    [InlineData(2, "Cy Bo Al")] // first seen
    [InlineData(3, "Bo Cy Al")] // seen count, then last seen
    [InlineData(4, "Cy Bo Al")] // region: Asia, Europe, USA
    [InlineData(5, "Cy Al Bo")] // online first
    public void RecentPlayersSortInEachOrder(int sortBy, string expected)
    {
        // The theory's arguments are passed to Isolated.Outside along with the test.
        if (Isolated.Outside(this, new object[] { sortBy, expected })) return;
        StartInRoom();
        MetThree();

        Game.Go("Network", "Recent Players");
        Game.Feature<RecentPlayersSortBy>().SetValue(sortBy);
        // Worked case for sort 3: Bo, seen twice, comes first, then Cy before Al because Cy was
        // last seen later.
        Assert.Equal(expected, string.Join(' ', Names("Al", "Bo", "Cy")));
    }

    [Fact]
    public void RecentPlayersMergeByIdentityAndKeepTheNewest250AndTheBlacklist500()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        MetThree();
        // Bo's two meetings share one record, merged by identity.
        Assert.Equal(2, RecentPlayersStore.GetAll().Single(record => record.DisplayName == "Bo").TimesSeen);

        // 3 + 260 = 263 records exceed the limit of 250, so 13 are dropped; Al, met first, is
        // among them, and P259, met last, stays.
        for (var i = 0; i < 260; i++)
            Met("P" + i, 76561198000010000ul + (ulong)i);
        Assert.Equal(250, RecentPlayersStore.GetAll().Count);
        Assert.Contains(RecentPlayersStore.GetAll(), record => record.DisplayName == "P259");
        Assert.DoesNotContain(RecentPlayersStore.GetAll(), record => record.DisplayName == "Al");

        for (var i = 0; i < 510; i++)
            Blacklisted("B" + i, 76561198000020000ul + (ulong)i);
        // 510 blacklist entries are cut to 500.
        Assert.Equal(500, PlayerBlacklistStore.GetAll().Count);
    }

    [Fact]
    public void SearchesMatchIdsNotesAndRegionsAndAnEmptySearchListsAll()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom();
        MetThree();
        // The note is set by record id, "steam-" followed by Al's Steam id.
        RecentPlayersStore.SetNote("steam-76561198000000801", "good medic");

        Game.Go("Network", "Recent Players");
        // "0802" matches Bo's id, "MEDIC" matches Al's note regardless of case, "asia" matches
        // Cy's region, and a blank search lists all three.
        foreach (var (search, expected) in new[] { ("0802", "Bo"), ("MEDIC", "Al"), ("asia", "Cy"), ("  ", "Al Bo Cy") })
        {
            Search(search);
            Assert.Equal(expected, string.Join(' ', Names("Al", "Bo", "Cy").OrderBy(name => name)));
        }

        Search("nobody");
        Assert.Contains("Recent Players", Rows()); // the info row "Recent Players: None"
    }

    [Fact]
    public void ABlacklistMatchKicksOnlyWhenYouHost()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom("Ann", "Zed");
        // Zed's Steam id string is parsed back into the ulong that the blacklist stores.
        Blacklisted("Zed", ulong.Parse(SteamIdOf("Zed"), CultureInfo.InvariantCulture));
        PhotonHost.SwitchMaster(PhotonHost.Find("Ann"));

        // TryBlock reports Zed as a match but, with Ann as master, no kick is logged.
        Assert.True(PlayerBlacklistStore.TryBlock(PhotonHost.Find("Zed")));
        Assert.Equal(0, Logged("session kick"));
        // Ann is not blacklisted.
        Assert.False(PlayerBlacklistStore.TryBlock(PhotonHost.Find("Ann")));

        PhotonHost.SwitchMaster(PhotonNetwork.LocalPlayer);
        // 200 frames at 0.02 s are 4 s.
        Game.Frames(200); // past the 3-second window of the passive match
        // Back as master, the same match now kicks Zed.
        Assert.True(PlayerBlacklistStore.TryBlock(PhotonHost.Find("Zed")));
        Assert.Equal(1, Logged("Game: session kick of user " + SteamIdOf("Zed")));
    }

    [Fact]
    public void AnEmptyRoomAndAnUnknownPlayerGiveTheirOwnRows()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // Without StartInRoom there is no room, so each directory returns its info rows.
        var players = FeatureManager.Current!.Find<PlayerDirectory>()!;

        Assert.Equal("Join a room to see its players.", players.GetRows("Network/Players").Cast<Feature>().Single().Description);
        // Actor 9 does not exist, so the player page gives one info row whose value reads "Not
        // found".
        Assert.Equal("Not found", ((InfoFeature)players.GetRows("Network/Players/9").Single()).ValueText);
        Assert.Null(PlayerDirectory.SelectedPlayer);
        // With no friends added, the Friends page holds at least one info row.
        Assert.Contains(FeatureManager.Current!.Find<FriendsDirectory>()!.GetRows("Network/Friends").Cast<Feature>(), row => row is InfoFeature);
    }

    [Fact]
    public void SpectatingAPlayerTurnsTheCameraOrOpensThePictureInPictureUntilChosenAgain()
    {
        if (Isolated.Outside(this)) return;
        StartInRoom("Ann");
        StandInGame.AddCharacter(PhotonHost.Find("Me"), Vector3.zero);
        StandInGame.AddCharacter(PhotonHost.Find("Ann"), new Vector3(9f, 0f, 0f));
        StandInGame.AddCameraRig();

        // Spectate in its default mode turns the main camera onto Ann.
        Game.Go("Network", "Players", "Ann", "Spectate");
        Game.Frames(2);
        Assert.Equal(1, Logged("Game: camera spectates Ann"));
        Game.Press(KeyCode.Escape);
        Game.Go("Me", "Spectate"); // on yourself it stops
        Game.Frames(2);
        Assert.Equal(1, Logged("Game: camera follows the local character"));

        Game.Press(KeyCode.Escape);
        Game.Go("Ann");
        Game.Select("Spectate");
        Game.Press(KeyCode.RightArrow); // Picture in Picture
        Game.Press(KeyCode.Return);
        Game.Frames(2);
        Assert.NotNull(GameObject.Find("TelvaRen Spectate PiP"));
        // The count is still 1, so opening the picture in picture logged no further
        // camera-spectates line.
        Assert.Equal(1, Logged("Game: camera spectates Ann"));
        Game.Press(KeyCode.Return); // chosen again: the window closes
        Game.Frames(2);
        Assert.Null(GameObject.Find("TelvaRen Spectate PiP"));
    }
}
