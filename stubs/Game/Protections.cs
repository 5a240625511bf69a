// Stand-in for the game's own assembly (Assembly-CSharp): what the protections patch and read (the character's
// network sync, rescue hooks, ticks, skeletons, effigies, the connection log, sync deserialization) and the RPCs a
// remote player can send to the local character. An RPC that runs logs one line, as the game would visibly act.
using Photon.Pun;
using UnityEngine;

public partial class Character
{
    /// <summary>As the game's: the character is passed out from then on.</summary>
    [PunRPC] public void RPCA_PassOut()
    {
        Debug.Log("Game: RPCA_PassOut on " + name);
        data.passedOut = true;
    }
    [PunRPC] public void RPCEndGame() => Debug.Log("Game: RPCEndGame on " + name);
}

public partial class CharacterAfflictions
{
    public Character character;

    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        Debug.Log("Game: AddStatus " + statusType + " " + amount + (fromRPC ? " (RPC)" : ""));
        return true;
    }
}

public partial class RescueHook : MonoBehaviour
{
    public Item item;
    public Character playerHoldingItem;
    public void Fire() { }
    public void OnPrimaryFinishedCast() { }
}

public partial class CharacterItems
{
    public void DoDropping() { }
}

public partial class Bugfix : MonoBehaviour
{
    public void TryFindCharacterAndAttachBug(int targetID) => Debug.Log("Game: bug attached to view " + targetID);
}

public partial class Skelleton : MonoBehaviour
{
    public Transform hip;
}

public partial class ScoutEffigy : MonoBehaviour { }

public partial struct CharacterSyncData
{
    public Unity.Mathematics.float3 hipLocation, groundPos, climbPos, averageVelocity, groundNormal;
    public Unity.Mathematics.float2 lookValues;
    public float sinceGrounded, ropePercent, stammina, extraStammina, spectateZoom, isChargingThrow;
    public bool isClimbing;
}

public partial class CharacterSyncer : MonoBehaviour
{
    private Character m_character;
    public Zorro.Core.Optionable<CharacterSyncData> RemoteValue;
    public void OnDataReceived(CharacterSyncData data) { }
}

public partial class PhotonBinaryStreamSerializer<T> : MonoBehaviour
{
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) { }
}

public partial class PlayerConnectionLog : MonoBehaviourPunCallbacks
{
    public override void OnPlayerLeftRoom(Photon.Realtime.Player newPlayer) => AddMessage(newPlayer.NickName + " left");
}

public partial class UI_Notifications : MonoBehaviour
{
    public void AddNotification(string message) => Debug.Log("Game: notification: " + message);
}

namespace Zorro.Core.Serizalization
{
    public partial class BinaryDeserializer : IDisposable
    {
        private readonly byte[] _data;
        public BinaryDeserializer(byte[] data, Unity.Collections.Allocator allocator) => _data = data;
        public int position { get; set; }

        public int ReadInt()
        {
            var value = BitConverter.ToInt32(_data, position);
            position += 4;
            return value;
        }

        public void Dispose() { }
    }
}

namespace Peak.Afflictions
{
    public partial class Affliction
    {
        public enum AfflictionType { }
    }
}

public partial class Character
{
    public bool inAirport;
    public static bool CheckWinCondition(Character character) => false;
}

public partial class CharacterRefs
{
    public CharacterBalloons balloons;
}

public partial class CharacterBalloons : MonoBehaviour
{
    public Color[] balloonColors = Array.Empty<Color>();
}

public partial class CharacterData
{
    public float fallSeconds, sinceGrounded;
}

public partial class Player
{
    public static Player localPlayer;
    public PhotonView photonView => GetComponent<PhotonView>();
    public ItemSlot GetItemSlot(byte slotID) => itemSlots != null && slotID < itemSlots.Length ? itemSlots[slotID] : null;
    public void EmptySlot(Zorro.Core.Optionable<byte> slot, bool checkForFullSlot) => Debug.Log("Game: EmptySlot " + (slot.IsSome ? slot.Value.ToString() : "none"));
    static Player() => StandInEngine.Resetting += () => localPlayer = null;
}

public partial class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;
    public bool IsEmpty() => !prefab;
}

public partial class Item
{
    public static List<Item> ALL_ACTIVE_ITEMS = new();
    public Character trueHolderCharacter;
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() =>
        data != null && data.TryGetDataEntry<T>(key, out var value) ? value : new T();
    static Item() => StandInEngine.Resetting += () => ALL_ACTIVE_ITEMS = new();
}

public partial class BoolItemData : DataEntryValue { public bool Value; }

public static partial class PlayerHandler
{
}

public static partial class Ascents
{
    public static bool shouldRequireNadir;
}

public partial class MapHandler
{
    public bool inNadir;
}

public static partial class RunSettings
{
    public const string GRAPPLE_MODE_ITEM = "Grappling Hook";
    public static int[] alphabetizedIndices = Array.Empty<int>();
}

public partial class RescueHook
{
    public GameObject claw;
    public LineRenderer line;
}

public partial class Skelleton
{
    private Character spawnedFromCharacter;
}

public partial class Dynamite : MonoBehaviour
{
    public float lightFuseRadius;
    private Vector3 dynamitePosition;
}

public partial class Constructable : MonoBehaviour
{
    private RaycastHit currentConstructHit;
}

public partial class Flare : MonoBehaviour
{
    public Item item;
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() => item ? item.GetData<T>(key) : new T();
}
public partial class MountainProgressHandler : Zorro.Core.Singleton<MountainProgressHandler> { public bool IsAtPeak(Vector3 position) => false; }
public partial class RespawnChest : MonoBehaviour { public int SegmentNumber; }
public partial class AirportCheckInKiosk : MonoBehaviour { }
public partial class BeeSwarm : MonoBehaviour { }
public partial class BreakableBridge : MonoBehaviour { }
public partial class Campfire : MonoBehaviour { }
public partial class CharacterClimbing : MonoBehaviour { }
public partial class GameUtils : MonoBehaviour { }
public partial class MagicBeanVine : MonoBehaviour { }
public partial class PlayerGhost : MonoBehaviour { }
public partial class ScoutCannon : MonoBehaviour { }
public partial class ShakyRock : MonoBehaviour { }
public partial class ShakyIcicleIce : MonoBehaviour { }
public partial class TiedBalloon : MonoBehaviour { }
public partial class Action_RaycastDart : MonoBehaviour { }
public partial class Action_Spawn : MonoBehaviour { }

namespace Peak
{
    public partial class Action_CloneSelectedItem : MonoBehaviour { public float range; }
    public partial class PeakGatePortal : MonoBehaviour { public Vector3 Center() => transform.position; }
}

namespace Peak.Afflictions
{
    public partial class Affliction
    {
        public static Affliction CreateBlankAffliction(AfflictionType type) => new();
        public void Deserialize(Zorro.Core.Serizalization.BinaryDeserializer deserializer) { }
    }
}

/// <summary>The game's kicked state: entering it is what a kick does to the local client.</summary>
public partial class KickedState
{
    public void Enter() => Debug.Log("Game: kicked state entered");
}

public partial class NetworkConnector
{
    public void OnCreateRoomFailed(short returnCode, string message) => Debug.Log("Game: create room failed " + returnCode + ": " + message);
    public override void OnJoinRoomFailed(short returnCode, string message) => Debug.Log("Game: join room failed " + returnCode + ": " + message);
    public override void OnJoinRandomFailed(short returnCode, string message) => Debug.Log("Game: random join failed " + returnCode + ": " + message);
}

/// <summary>The game's lobby-data handling: a session join asks for one lobby's data, a version check (the lobby in
/// m_currentlyFetchingGameVersion) for another; each Steam lobby-data reply is taken as the answer (one log line).</summary>
public partial class SteamLobbyHandler
{
    private bool _joiningFromSession;
    private Zorro.Core.Optionable<Steamworks.CSteamID> m_currentlyFetchingGameVersion;

    public void TryJoinLobbyDuringSession(string idString)
    {
        _joiningFromSession = true;
        Debug.Log("Game: lobby data requested for session join " + idString);
    }

    private void OnLobbyDataUpdate(Steamworks.LobbyDataUpdate_t param) =>
        Debug.Log("Game: lobby data of " + param.m_ulSteamIDLobby + " taken");
}
