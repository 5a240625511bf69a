// Stand-in for the game's own assembly (Assembly-CSharp): what the Host page and the shared character actions touch
// (the local player's inventory slots and their sync payload).
using UnityEngine;

public partial class Player
{
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;
}

public partial class BackpackSlot : ItemSlot { }

public partial class InventorySyncData : Zorro.Core.Serizalization.IBinarySerializable
{
    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempFullSlot) { }
}

namespace Zorro.Core.Serizalization
{
    public partial interface IBinarySerializable
    {
        /// <summary>Stand-in body: an empty payload (the stand-in slots carry no data to write).</summary>
        public static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable => Array.Empty<byte>();
    }
}

public partial class Character
{
    public bool isBot, isZombie;
    public bool IsRegisteredToPlayer => player;
    public bool IsPlayerControlled => !isBot;

    /// <summary>The game's warp RPC: the body moves to the position (one log line), then the game's WarpPlayer runs.</summary>
    [Photon.Pun.PunRPC]
    private void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        WarpPlayer(position, poof);
    }

    public void WarpPlayer(Vector3 position, bool poof) => Debug.Log("Game: " + name + " warped to " + position);
}

public partial class Player
{
    public Character character;
}

/// <summary>The game's player registry; the stand-in answers from the characters in the level (by their view's owner).</summary>
public static partial class PlayerHandler
{
    public static bool TryGetCharacter(int actorNumber, out Character character)
    {
        character = Character.AllCharacters.FirstOrDefault(c => c && c.refs?.view && c.refs.view.OwnerActorNr == actorNumber);
        return character;
    }

    public static bool TryGetPlayer(int actorNumber, out Player player)
    {
        player = TryGetCharacter(actorNumber, out var character) ? character.player : null;
        return player;
    }
}

public partial class LoginResponse
{
    public int HoursUntilLevel, MinutesUntilLevel, SecondsUntilLevel, LevelIndex;
    public string Message;
}

public partial class NextLevelService
{
    public static int debugLevelIndexOffset;
    public LoginResponse Data; // stand-in storage: the last response the server (host) or the plug-in gave
    public int NextLevelIndexOrFallback => Data?.LevelIndex ?? 0;

    public void NewData(LoginResponse response)
    {
        Data = response;
        Debug.Log("Game: next level index " + response.LevelIndex + " (" + response.Message + ")");
    }
}

public partial class GameUtils : MonoBehaviour
{
    public static GameUtils instance;

    [Photon.Pun.PunRPC]
    public void RPC_SyncAscent(int ascent)
    {
        Ascents.currentAscent = ascent;
        Debug.Log("Game: ascent is now " + ascent);
    }
}

public partial class AscentData
{
    public List<AscentInstanceData> ascents = new();
    public partial class AscentInstanceData { public string localizedTitle; }
}

public partial class AscentUI : MonoBehaviour
{
    public TMPro.TextMeshProUGUI text;
}

public static partial class RunSettings
{
    public static bool IsCustomRun;
}

/// <summary>The game's baked map catalog: one scene path and one biome list per map.</summary>
public partial class MapBaker
{
    public string[] ScenePaths = Array.Empty<string>();
    public List<BiomeResult> selectedBiomes = new();
    public string GetLevel(int index) => System.IO.Path.GetFileNameWithoutExtension(ScenePaths[index]);

    public partial class BiomeResult { public List<Biome.BiomeType> biomeTypes = new(); }
}

public partial class BoardingPass : MonoBehaviour
{
    /// <summary>Stand-in body: the host's Start button hands the start to the kiosk at the current ascent.</summary>
    private void StartGame() => FindFirstObjectByType<AirportCheckInKiosk>()?.StartGame(Ascents.currentAscent);
}

public partial class AirportCheckInKiosk : MonoBehaviour
{
    /// <summary>The host loads the island at once; anyone else asks the host, whose LoadIslandMaster then runs.</summary>
    public void StartGame(int ascent)
    {
        if (Photon.Pun.PhotonNetwork.IsMasterClient) LoadIslandMaster(ascent, null);
        else Debug.Log("Game: kiosk start sent to the host");
    }

    public void LoadIslandMaster(int ascent, byte[] data)
    {
        int index = (GameHandler.GetService<NextLevelService>()?.NextLevelIndexOrFallback ?? 0) + NextLevelService.debugLevelIndexOffset;
        var baker = Zorro.Core.SingletonAsset<MapBaker>.Instance;
        string scene = baker != null && index >= 0 && index < baker.ScenePaths.Length ? baker.GetLevel(index) : "level " + index;
        BeginIslandLoadRPC(scene, ascent);
    }

    public void BeginIslandLoadRPC(string sceneName, int ascent) => Debug.Log("Game: island load " + sceneName + " at ascent " + ascent);
}

public partial class GameOverHandler : MonoBehaviour
{
    public void LoadAirportMaster() => Debug.Log("Game: airport load started");
    public void ForceEveryPlayerDoneWithEndScreen() => Debug.Log("Game: every player done with the end screen");
    public void BeginAirportLoadRPC() => Debug.Log("Game: airport load");
}

public partial class MapHandler
{
    public static bool ExistsAndInitialized => Exists;
    public partial class MapSegment { public GameObject segmentCampfire; }

    public void SpawnCampfireItems(GameObject campfireRoot, bool skipMallows) => Debug.Log("Game: campfire items at " + campfireRoot.name);
}

public partial class Campfire : MonoBehaviour { }
public partial interface ISpawner { }
public partial class Luggage : MonoBehaviour, ISpawner { }

public partial class Spawner : MonoBehaviour, ISpawner
{
    public List<Transform> spawnSpots = new();
    public List<WeightedSpawnPointEntry> weightedSpawnSpots = new();
    public partial class WeightedSpawnPointEntry { public List<Transform> spawnSpots = new(); }
}

public partial class Item
{
    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation) { }
}

public partial class NetworkConnector
{
    public void OnCreatedRoom() { }
}

namespace Zorro.Core
{
    public partial class SingletonAsset<T> where T : class
    {
        public static T Instance { get; set; }
        static SingletonAsset() => StandInEngine.Resetting += () => Instance = null;
    }
}

namespace Peak.Network
{
    public static partial class NetworkingUtilities
    {
        public static int MAX_PLAYERS
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => 4;
        }

        public static Photon.Realtime.RoomOptions HostRoomOptions() => new() { MaxPlayers = MAX_PLAYERS };
    }
}

public partial class Character
{
    public PlayerGhost Ghost; // set while the player is a ghost
    public Vector3 Head => transform.position + Vector3.up * 1.6f;
    public Vector3 LastLivingPosition; // stand-in storage
}

public partial class PlayerGhost : MonoBehaviour { }

public partial class CharacterAfflictions
{
    public void UpdateWeight() => Debug.Log("Game: " + name + " carry weight updated");
}

/// <summary>Stand-in host hooks (not game API) for the Host page: the airport, the map catalog, characters of the
/// room's players, the Steam lobby, ground, a campfire reached and the host's Start.</summary>
public static partial class StandInGame
{
    /// <summary>The airport scene: a camera, the ascent sync object (with its view), the game-over handler, the kiosk,
    /// the boarding pass, the network connector, the next-level service, and the mirror and photobooth.</summary>
    public static void Airport()
    {
        StandInEngine.LoadScene("Airport", BuildAirport);
        Debug.Log("Level loaded: Airport");
    }

    private static void BuildAirport()
    {
        if (!Camera.main) new GameObject("Main Camera", typeof(Camera));
        var utils = new GameObject("GameUtils", typeof(Photon.Pun.PhotonView)).AddComponent<GameUtils>();
        GameUtils.instance = utils;
        new GameObject("GameOverHandler").AddComponent<GameOverHandler>();
        new GameObject("AirportCheckInKiosk", typeof(Photon.Pun.PhotonView)).AddComponent<AirportCheckInKiosk>();
        new GameObject("BoardingPass").AddComponent<BoardingPass>();
        new GameObject("NetworkConnector").AddComponent<NetworkConnector>();
        if (GameHandler.GetService<NextLevelService>() == null) GameHandler.RegisterServiceForStandIn(new NextLevelService());
        AddAirportMirror();
    }

    /// <summary>The baked map catalog (one biome list per map, e.g. "Shore,Tropics,Alpine") and the server's daily
    /// map index.</summary>
    public static void Maps(int dailyIndex, params string[] biomeLists)
    {
        var baker = new MapBaker
        {
            ScenePaths = biomeLists.Select((_, i) => "Assets/Scenes/Level_" + i + ".unity").ToArray(),
            selectedBiomes = biomeLists.Select(list => new MapBaker.BiomeResult
            {
                biomeTypes = list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<Biome.BiomeType>).ToList()
            }).ToList()
        };
        Zorro.Core.SingletonAsset<MapBaker>.Instance = baker;
        var service = GameHandler.GetService<NextLevelService>();
        service ??= GameHandler.RegisterServiceForStandIn(new NextLevelService());
        service.Data = new LoginResponse { VersionOkay = true, LevelIndex = dailyIndex, Message = "daily" };
    }

    /// <summary>The character of a room player in the level: its view owned by that player, a ragdoll of one part, its
    /// afflictions, full stamina; dead or alive. The local player's becomes Character.localCharacter.</summary>
    public static Character AddCharacter(Photon.Realtime.Player owner, Vector3 position, bool dead = false)
    {
        var go = new GameObject("Character [" + owner.NickName + "]", typeof(Photon.Pun.PhotonView));
        go.transform.position = position;
        var view = go.GetComponent<Photon.Pun.PhotonView>();
        view.OwnerActorNr = owner.ActorNumber;
        view.Controller = owner;
        view.IsMine = owner.IsLocal;
        view.ViewID = owner.ActorNumber * 1000 + 1;
        var character = go.AddComponent<Character>();
        character.data = go.AddComponent<CharacterData>();
        character.data.dead = dead;
        character.data.currentStamina = 1f;
        // As in the game, the player object is a networked object of its own (its own view, same owner).
        var playerObject = new GameObject("Player [" + owner.NickName + "]", typeof(Photon.Pun.PhotonView));
        var playerView = playerObject.GetComponent<Photon.Pun.PhotonView>();
        playerView.OwnerActorNr = owner.ActorNumber;
        playerView.IsMine = owner.IsLocal;
        playerView.ViewID = owner.ActorNumber * 1000 + 2;
        character.player = playerObject.AddComponent<Player>();
        character.player.character = character;
        character.refs = new CharacterRefs { view = view, afflictions = go.AddComponent<CharacterAfflictions>(), ragdoll = go.AddComponent<CharacterRagdoll>() };
        var hip = new GameObject("Hip", typeof(Rigidbody));
        hip.transform.SetParent(go.transform, false);
        var part = hip.AddComponent<Bodypart>();
        part.Rig = hip.GetComponent<Rigidbody>();
        character.refs.ragdoll.partList.Add(part);
        character.refs.hip = part;
        if (dead) character.Ghost = new GameObject("Ghost [" + owner.NickName + "]").AddComponent<PlayerGhost>();
        Character.AllCharacters.Add(character);
        if (owner.IsLocal) Character.localCharacter = character;
        return character;
    }

    /// <summary>The game starts: the services it has from its start (the Steam lobby handler).</summary>
    public static void Start() => GameHandler.RegisterServiceForStandIn(new SteamLobbyHandler());

    /// <summary>The local player is in this Steam lobby (the game's lobby handler service knows it).</summary>
    public static void Lobby(ulong lobbyId)
    {
        Steamworks.SteamLobbyHost.Add(lobbyId, 0, Photon.Pun.PhotonNetwork.PlayerList.Length, 4);
        Steamworks.SteamLobbyHost.CurrentLobby = lobbyId;
    }

    /// <summary>Solid ground at this height.</summary>
    public static void Ground(float height)
    {
        var ground = new GameObject("Ground", typeof(Collider));
        ground.transform.position = new Vector3(0f, height, 0f);
    }

    /// <summary>The party reaches a campfire: the map handler spawns its items there.</summary>
    public static GameObject Campfire(string name)
    {
        if (!MapHandler.Instance) MapHandler.Instance = new GameObject("MapHandler").AddComponent<MapHandler>();
        var root = new GameObject(name);
        new GameObject("Campfire").AddComponent<Campfire>().transform.SetParent(root.transform, false);
        MapHandler.Instance.SpawnCampfireItems(root, false);
        return root;
    }

    /// <summary>The host presses Start on the boarding pass.</summary>
    public static void Board() =>
        typeof(BoardingPass).GetMethod("StartGame", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(UnityEngine.Object.FindFirstObjectByType<BoardingPass>(), null);
}
