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
    public Photon.Pun.PhotonView photonView => GetComponent<Photon.Pun.PhotonView>();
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

/// <summary>The game's services; the host (GameHost lines, tests) registers the ones a session has.</summary>
public partial class GameHandler : MonoBehaviour
{
    public static List<object> ServicesForStandIn { get; private set; } = new(); // stand-in storage
    static GameHandler() => StandInEngine.Resetting += () => ServicesForStandIn = new();
    public static T GetService<T>() => ServicesForStandIn.OfType<T>().FirstOrDefault();
}

public partial class LoginResponse
{
    public bool VersionOkay;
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

/// <summary>The game's Steam lobby handler; the host sets the lobby the local player is in.</summary>
public partial class SteamLobbyHandler
{
    public SteamLobbyHandler(ulong lobby) : this() => Steamworks.SteamLobbyHost.CurrentLobby = lobby; // stand-in: the host's lobby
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

public partial class NetworkConnector : Photon.Pun.MonoBehaviourPunCallbacks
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
