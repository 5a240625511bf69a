/*
 * Drives the Host page the way a user does, with Game's key presses, in a room built by
 * StartAsHost that holds the local player, a living Ann and a dead Bob. Results are checked mostly
 * by counting log lines and reading the last frame's text. Every test first calls
 * Isolated.Outside, which reruns the same method in a fresh load context and returns true outside
 * it, so each body runs once, with empty static state and an empty data folder. Some tests reach
 * static members of the plug-in's Host runtime types by name through reflection, via Runtime and
 * Call, to check their arithmetic directly.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TelvaRen.Features.Host;
using TelvaRen.Features.Player.PlayerActions;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The Host page and Network > All Players > Teleport, as the room's host with two
/// other scouts (Ann alive, Bob dead) in the airport.
/// </summary>
public class HostTests
{
    /// <summary>
    /// StartAsHost sets these three characters, and later steps read or move them; Isolated.Outside
    /// loads a fresh copy of this class for each test, so their values never carry over from one
    /// test to the next.
    /// </summary>
    private static Character Me = null!, Ann = null!, Bob = null!;

    /// <summary>
    /// Order matters: Game.Start has to create the plug-in first, and the room is created before
    /// the characters so that the local player is the one who made it. The two frames at the end
    /// let the plug-in update with the airport in place before a test acts.
    /// </summary>
    private static void StartAsHost()
    {
        Game.Start();
        PhotonHost.CreateRoom("R1", "Me");
        Me = StandInGame.AddCharacter(PhotonNetwork.LocalPlayer, Vector3.zero);
        Ann = StandInGame.AddCharacter(PhotonHost.Join("Ann"), new Vector3(20f, 0f, 0f));
        Bob = StandInGame.AddCharacter(PhotonHost.Join("Bob"), new Vector3(0f, 5f, 30f), dead: true);
        StandInGame.Airport();
        Game.Frames(2);
    }

    /// <summary>
    /// Matches on a substring, so a prefix such as "Game: island load" counts every island load
    /// whatever its level and ascent. Game.Log holds every message logged since Game.Start.
    /// </summary>
    private static int Logged(string text) => Game.Log.Count(line => line.Contains(text));

    private static bool Shown(string text) => Game.Screen.Any(line => line.Contains(text));

    /// <summary>
    /// Looks the type up through typeof(Plugin).Assembly, which inside an isolated run is that
    /// run's own copy of the plug-in.
    /// </summary>
    private static Type Runtime(string name) => typeof(Plugin).Assembly.GetType("TelvaRen.Features.Host." + name)!;

    /// <summary>
    /// The null target means only static methods can be called this way; AccessTools also finds
    /// private ones.
    /// </summary>
    private static object? Call(Type type, string method, params object?[] arguments) =>
        AccessTools.Method(type, method).Invoke(null, arguments);

    /// <summary>
    /// The lobby id shows up again in Steam log lines, as in "SetLobbyMemberLimit 77 10".
    /// </summary>
    private static void InSteamLobby(ulong lobbyId) => StandInGame.Lobby(lobbyId);

    [Fact]
    public void AscentIsAppliedThroughTheGameSync()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        // The HUD object and its text child are built by hand so the test can see the synced
        // ascent reach the game's display as "Ascent 3".
        var hud = new GameObject("AscentUI", typeof(RectTransform)).AddComponent<AscentUI>();
        hud.text = new GameObject("Text", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();

        // The level is stored on the feature first; the Apply row sends whatever value the feature
        // holds.
        Game.Feature<HostAscentLevel>().SetValue(3f);
        Game.Go("Host", "Ascent", "Apply Ascent");

        // Exactly one RPC_SyncAscent to all players carries the value 3, and the local ascent and
        // the HUD text have to follow it.
        Assert.Equal(1, Logged("RPC RPC_SyncAscent to All (3)"));
        Assert.Equal(3, Ascents.currentAscent);
        Assert.Equal("Ascent 3", hud.text.text);
    }

    [Fact]
    public void MapPickerHandsTheChosenRandomOrDailyMapToTheBoardingPass()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        // The first argument matches the daily level: with 1, Use Daily Map loads Level_1.
        StandInGame.Maps(1, "Shore,Tropics", "Shore,Roots", "Shore,Alpine");

        Game.Go("Host", "Biome", "PEAK Map Picker", "Map 02");
        StandInGame.Board();
        Assert.Equal(1, Logged("Game: island load Level_2 at ascent 0"));

        Game.Go("Use Daily Map");
        StandInGame.Board();
        Assert.Equal(1, Logged("Game: island load Level_1 at ascent 0"));

        Game.Go("Random Map");
        StandInGame.Board();
        // A random pick cannot be pinned to one level, so only the total of three loads over the
        // three boardings is checked.
        Assert.Equal(3, Logged("Game: island load Level_"));
    }

    [Fact]
    public void TerrainFilterSelectsTheMatchingMap()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        StandInGame.Maps(0, "Shore,Tropics", "Shore,Roots", "Shore,Alpine");

        // Segment 2 is the second biome in each list; only "Shore,Roots" has Roots there, and it
        // is the second map, Level_1.
        Game.Go("Host", "Biome", "Terrain Customizer", "Segment 2", "Roots");
        // Escape leaves the biome list so that the next Go starts on the customizer page, where
        // Select First Match is.
        Game.Press(KeyCode.Escape);
        Game.Go("Select First Match");
        StandInGame.Board();

        Assert.Equal(1, Logged("Game: island load Level_1 at ascent 0"));
    }

    [Fact]
    public void ATerrainFilterOnALaterSegmentStaysWhenAnEarlierOneIsSet()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        StandInGame.Maps(0, "Shore,Roots,Alpine", "Shore,Roots,Mesa");

        // Both maps have Roots second, so only the Mesa filter, which has to survive Segment 2
        // being set afterwards, makes Level_1 the first match rather than Level_0.
        Game.Go("Host", "Biome", "Terrain Customizer", "Segment 3", "Mesa");
        Game.Press(KeyCode.Escape);
        Game.Go("Segment 2", "Roots");
        Game.Press(KeyCode.Escape);
        Game.Go("Select First Match");
        StandInGame.Board();

        Assert.Equal(1, Logged("Game: island load Level_1 at ascent 0"));
    }

    [Fact]
    public void MoreScoutsRaisesTheRoomAndLobbyLimits()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        InSteamLobby(77);

        // The limit of 10 has to reach the Photon room, Steam lobby 77 and the room options the
        // game would use to host next.
        Game.Feature<MaxScouts>().SetValue(10f);
        Game.Go("Host", "More Scouts", "More Scouts");

        Assert.Equal(10, PhotonNetwork.CurrentRoom.MaxPlayers);
        Assert.Equal(1, Logged("Steam: SetLobbyMemberLimit 77 10"));
        Assert.Equal(10, Peak.Network.NetworkingUtilities.HostRoomOptions().MaxPlayers);
    }

    [Fact]
    public void ExtraCampfireFoodSpawnsBundlesForTheExtraScouts()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        // The five extra joins bring the room to eight players, counting Me, Ann and Bob.
        foreach (var nick in new[] { "C", "D", "E", "F", "G" })
            PhotonHost.Join(nick);

        Game.Go("Host", "More Scouts", "More Scouts");
        Game.Go("Campfire Food", "Extra Campfire Food");
        StandInGame.Campfire("Campfire_Shore");

        // 8 scouts: 4 extra × 1.5 bundles + 1 spare = 7 marshmallows and 7 hotdogs.
        Assert.Equal(7, Logged("Photon: InstantiateItemRoom Marshmallow"));
        Assert.Equal(7, Logged("Photon: InstantiateItemRoom Glizzy"));
    }

    [Fact]
    public void DeadLateJoinerIsRevivedBesideTheHost()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        StandInGame.Ground(0f);
        Game.Go("Host", "More Scouts", "Late Join", "Revive Late Join Players");

        StandInGame.AddCharacter(PhotonHost.Join("Carl"), new Vector3(50f, 0f, 0f), dead: true);
        // 500 frames give the revive time to happen after Carl joins, and only one revive RPC may
        // go out in that time.
        Game.Frames(500);

        Assert.Equal(1, Logged("RPC RPCA_ReviveAtPosition to All ((1.60, 0.30, 0.00), False, -1)"));
    }

    [Fact]
    public void AntiFlingHoldsAJoinersRagdollForFiveSeconds()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        Game.Go("Host", "More Scouts", "Late Join", "Late Join Anti Fling");

        var carl = PhotonHost.Join("Carl");
        // The join reaches the runtime through GameEventNotifier (the Network page's part).
        Call(Runtime("LateJoinAntiFlingRuntime"), "NoteJoin", carl.ActorNumber);
        var body = StandInGame.AddCharacter(carl, Vector3.zero).refs.ragdoll.partList[0].Rig;
        // A 90 m/s push on the first ragdoll part is cut down to a speed of 40 within two frames.
        body.linearVelocity = new Vector3(90f, 0f, 0f);
        Game.Frames(2);
        Assert.Equal(40f, body.linearVelocity.magnitude, 3);

        // These 330 frames go past the five-second hold, after which the same push stays at 90.
        Game.Frames(330);
        body.linearVelocity = new Vector3(90f, 0f, 0f);
        Game.Frames(2);
        Assert.Equal(90f, body.linearVelocity.magnitude, 3);
    }

    [Fact]
    public void HostOnlyKioskBlocksAnotherPlayersStartAndLetsTheHostsThrough()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
        Game.Go("Host", "Kiosk", "Host Only Kiosk");

        // Called straight on the kiosk, with no host start marked, this start has to load nothing,
        // while StandInGame.Board then gets through once.
        kiosk.LoadIslandMaster(0, null);
        Assert.Equal(0, Logged("Game: island load"));
        StandInGame.Board();
        Assert.Equal(1, Logged("Game: island load"));
    }

    [Fact]
    public void LobbyControlRowsReachTheGame()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        InSteamLobby(77);

        Game.Go("Host", "Lobby Control", "Load Airport");
        Assert.Equal(1, Logged("Game: airport load started"));
        Game.Go("Skip End Screen");
        Assert.Equal(1, Logged("Game: every player done with the end screen"));
        Game.Go("Refresh All Character Weight");
        // The three characters, Me, Ann and Bob, each log one carry weight update.
        Assert.Equal(3, Logged("carry weight updated"));

        Game.Go("Steam Lobby Lock");
        var locks = Logged("Steam: SetLobbyJoinable 77 False");
        Assert.True(locks > 0);
        // The lock is logged once more within these 200 frames, so it is applied again while the
        // row stays on; Enter on the same row turns it off and unlocks once.
        Game.Frames(200);
        Assert.Equal(locks + 1, Logged("Steam: SetLobbyJoinable 77 False"));
        Game.Press(KeyCode.Return);
        Assert.Equal(1, Logged("Steam: SetLobbyJoinable 77 True"));
    }

    [Fact]
    public void TeleportsBringScoutsOrGhostsToYouAndExcludeSelfLeavesYouOut()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        Me.transform.position = new Vector3(5f, 1f, 5f);

        Game.Go("Host", "Lobby Control", "Teleport All To Me");
        Assert.Equal(1, Logged("RPC WarpPlayerRPC to All ((5.00, 1.00, 5.00), False)"));
        Assert.Equal(new Vector3(5f, 1f, 5f), Ann.transform.position);
        // A warp to all players at Me's position moves the living Ann but leaves the dead Bob
        // where he was until Force All Ghosts To Me.
        Assert.NotEqual(new Vector3(5f, 1f, 5f), Bob.transform.position);

        Game.Go("Force All Ghosts To Me");
        Assert.Equal(new Vector3(5f, 1f, 5f), Bob.transform.position);

        // The Exclude Self row of Network > All Players.
        Game.Feature<ExcludeSelfFromAllActions>().Enabled = false;
        // With the exclusion off, the warp also takes Me, logged once.
        Game.Go("Teleport All To Me");
        Assert.Equal(1, Logged("Game: Character [Me] warped"));
    }

    [Fact]
    public void HostOnlyRowsGiveTheirOwnRefusalToANonHost()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        StandInGame.Maps(0, "Shore,Tropics");
        // Making Ann the master client leaves Me as a non-host, so each row has to show its own
        // refusal.
        PhotonHost.SwitchMaster(PhotonHost.Find("Ann"));

        Game.Go("Host", "Ascent", "Apply Ascent");
        Assert.True(Shown("Only the host can change ascent while in a room."));
        // Home climbs back to the top level so that the next Go can start at Host again; the Lobby
        // Control rows share one page, so no Home is needed between them.
        Game.Home();
        Game.Go("Host", "Biome", "PEAK Map Picker", "Use Daily Map");
        Assert.True(Shown("Only the host can configure the expedition map."));
        Game.Home();
        Game.Go("Host", "Lobby Control", "Load Airport");
        Assert.True(Shown("Only the host can load the airport."));
        Game.Go("Steam Lobby Lock");
        Assert.True(Shown("Only the host can lock the Steam lobby."));
        // A refused lock leaves its feature switched off.
        Assert.False(Game.Feature<SteamLobbyLock>().Enabled);
        Game.Go("Teleport All To Me");
        Assert.True(Shown("Only the host can clear player objects safely."));

        // Refused rows send no RPC and log no game action at all.
        Assert.Equal(0, Logged("RPC ") + Logged("Game: "));
    }

    [Fact]
    public void MaxScoutsStaysWithinOneToThirtyAndNeverBelowThePlayersPresent()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        Game.Go("Host", "More Scouts", "More Scouts");
        var max = Game.Feature<MaxScouts>();

        // 99 is brought down to 30, and 0 is raised to 3, the players already in the room.
        max.SetValue(99f);
        Assert.Equal(30, PhotonNetwork.CurrentRoom.MaxPlayers);
        max.SetValue(0f);
        Assert.Equal(3, PhotonNetwork.CurrentRoom.MaxPlayers);
        Assert.True(PhotonNetwork.JoinRandomOrCreateRoom(expectedMaxPlayers: 4));
        Assert.Equal(1, Logged("Photon: JoinRandomOrCreateRoom 1 "));
    }

    [Fact]
    public void FoodBundlesFollowTheExtraScoutsTheRateAndTheSpares()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        Game.Go("Host", "More Scouts", "Campfire Food", "Extra Campfire Food");
        var runtime = Runtime("MoreScoutsRuntime");
        int Bundles(int scouts) => (int)Call(runtime, "GetExtraFoodBundleTarget", scouts)!;

        // The defaults are 1.5 bundles per extra scout above four plus 1 spare. The expected
        // counts fit that rate with halves rounded to the even neighbour, and zero when no scout
        // is extra: 7 scouts give 3 × 1.5 = 4.5, which becomes 4, plus 1 makes 5.
        Assert.Equal(new[] { 0, 3, 5, 10 }, new[] { Bundles(4), Bundles(5), Bundles(7), Bundles(10) });
        Game.Feature<FoodPerExtraScout>().SetValue(0.5f);
        Game.Feature<SpareFoodBundles>().SetValue(0f);
        // With rate 0.5 and no spares, 7 scouts give 3 × 0.5 = 1.5, which becomes 2, and 10 give 6
        // × 0.5 = 3.
        Assert.Equal(new[] { 0, 2, 3 }, new[] { Bundles(4), Bundles(7), Bundles(10) });
    }

    [Fact]
    public void ReviveTargetIsTheChosenLivingScoutOrElseTheHost()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        Ann.transform.position = new Vector3(20f, 10f, 0f);
        StandInGame.AddCharacter(PhotonHost.Join("Low"), new Vector3(-20f, -5f, 0f));
        // The ground heights 0, 10 and -5 match the host, Ann and Low, so each result is its
        // anchor's position plus (1.6, 0.3, 0).
        foreach (var height in new[] { 0f, 10f, -5f })
            StandInGame.Ground(height);
        var target = StandInGame.AddCharacter(PhotonHost.Join("Carl"), Vector3.zero, dead: true);
        var runtime = Runtime("MoreScoutsRuntime");
        // The field's enum type is only reachable by reflection, so the choices are set as numbers
        // through Enum.ToObject.
        var mode = runtime.GetField("LateJoinReviveAt")!;

        Vector3 ReviveAt(int choice)
        {
            mode.SetValue(null, Enum.ToObject(mode.FieldType, choice));
            // The second slot is the out parameter: Invoke writes the position into it, and the
            // position is read back from there.
            var arguments = new object?[] { target, null };
            Assert.True((bool)AccessTools.Method(runtime, "TryResolveLateJoinRevivePosition").Invoke(null, arguments)!);
            return (Vector3)arguments[1]!;
        }

        // Choice 0 anchors on the host, choice 1 on Low, the lowest living scout, and choice 2 on
        // Ann, the highest.
        Assert.Equal(new Vector3(1.6f, 0.3f, 0f), ReviveAt(0));
        Assert.Equal(new Vector3(-18.4f, -4.7f, 0f), ReviveAt(1));
        Assert.Equal(new Vector3(21.6f, 10.3f, 0f), ReviveAt(2));
        // Dead and unregistered scouts are no anchor: with Ann and Low gone, Highest falls back to the host.
        Ann.data.dead = true;
        Character.AllCharacters.Single(c => c.name == "Character [Low]").isBot = true;
        Assert.Equal(new Vector3(1.6f, 0.3f, 0f), ReviveAt(2));
    }

    [Fact]
    public void KioskGateTakesOneHostStartWithinFourSecondsAndNothingWhenOff()
    {
        if (Isolated.Outside(this)) return;
        StartAsHost();
        var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();

        // While the setting is off, an unmarked start still loads.
        kiosk.LoadIslandMaster(0, null);
        Assert.Equal(1, Logged("Game: island load"));

        Game.Go("Host", "Kiosk", "Host Only Kiosk");
        // One marked host start lets through only one of the two starts that follow, so the count
        // goes from 1 to 2 and not to 3.
        Call(Runtime("HostOnlyKioskSettings"), "MarkHostStartRequested");
        kiosk.LoadIslandMaster(0, null);
        kiosk.LoadIslandMaster(0, null);
        Assert.Equal(2, Logged("Game: island load"));

        Call(Runtime("HostOnlyKioskSettings"), "MarkHostStartRequested");
        // 250 frames outlast the four-second window, so the marked start has expired, and the next
        // start is ignored and logged.
        Game.Frames(250);
        kiosk.LoadIslandMaster(0, null);
        Assert.Equal(2, Logged("Game: island load"));
        Assert.Contains(Game.Log, line => line.Contains("[Host Only Kiosk] Ignored an expedition start"));
    }
}
