// Stand-in for the game's own assembly (Assembly-CSharp): what the state-sync patches of the stability part patch and
// read (the reconnect handler's records, the magic bean's Update, weather, zombies, inventory cleanup). A game method
// that would visibly act logs one line.
using System.Collections.Generic;
using UnityEngine;

public partial class ReconnectHandler : MonoBehaviour
{
    private readonly Dictionary<string, object> _reconnectRecords = new();
    private readonly Dictionary<string, SerializableRunBasedValues> _achievementProgress = new();

    public void RegisterPlayer(Player player) => Debug.Log("Game: ReconnectHandler.RegisterPlayer " + (player ? player.name : "none"));
}

/// <summary>The game's wind-chill zone: the master switches its wind when the timer runs out and sends the switch to the
/// others.</summary>
public partial class WindChillZone
{
    public bool windActive;
    public float windIntensity, windPlayerFactor, timeUntilStorm, StormProgress;
    private float untilSwitch, currentForceMult, hasBeenActiveFor;

    private void Update() { }

    /// <summary>Stand-in host hook (not game API): the wind blows, its switch timer at that value.</summary>
    public void BlowForStandIn(float secondsUntilSwitch)
    {
        windActive = true;
        untilSwitch = secondsUntilSwitch;
    }
}

public partial class MushroomZombie
{
    private void Update() { }
}

public partial class CharacterClimbing
{
    public float climbingStamMinimumMultiplier = 1f;
}

public partial class CharacterRefs
{
    public CharacterClimbing climbing;
}

/// <summary>Stand-in host hooks (not game API): a mushroom zombie, its view owned by a room player.</summary>
public static partial class StandInGame
{
    public static MushroomZombie AddZombie(Photon.Realtime.Player owner)
    {
        var go = new GameObject("MushroomZombie [" + owner.NickName + "]", typeof(Photon.Pun.PhotonView));
        var view = go.GetComponent<Photon.Pun.PhotonView>();
        view.OwnerActorNr = owner.ActorNumber;
        view.Controller = owner;
        view.IsMine = owner.IsLocal;
        view.ViewID = owner.ActorNumber * 1000 + 3;
        return go.AddComponent<MushroomZombie>();
    }
}

public partial class SerializableRunBasedValues
{
    public static SerializableRunBasedValues ConstructNew() => new();
}

namespace Peak.Network
{
    public static partial class NetworkingUtilities
    {
        public static string GetUserId(Player player) => player && player.photonView ? player.photonView.Owner?.UserId : null;
    }
}

/// <summary>The game's magic bean: once, the master grows its vine as a room object (a non-host skips).</summary>
public partial class MagicBean : MonoBehaviour
{
    private bool grown;

    private void Update()
    {
        if (!Photon.Pun.PhotonNetwork.IsMasterClient || grown) return;
        grown = true;
        Photon.Pun.PhotonNetwork.InstantiateRoomObject("MagicBeanVine", transform.position, Quaternion.identity, 0, null);
    }
}


public partial class Item
{
    public void Interact(Character interactor) => Debug.Log("Game: Interact " + name + " by " + (interactor ? interactor.name : "none"));
}

public partial class Player
{
    [Photon.Pun.PunRPC] public void SyncInventoryRPC(byte[] data, bool forceSync) => Debug.Log("Game: SyncInventoryRPC " + (data?.Length ?? 0) + " bytes");
}

public partial class CharacterItems
{
    private void OnPickupAccepted(byte slotID) => Debug.Log("Game: OnPickupAccepted slot " + slotID);
}

public partial class Item
{
    public ushort itemID;
    public Item isSecretlyOtherItemPrefab;
}

public partial class CharacterData
{
}

public partial class CharacterItems
{
}

// The name labels Network > Profile > Name Color re-colours, and the character registry the stutter fix swaps in.
public partial class CharacterData
{
    private Photon.Pun.PhotonView m_photonView;
    private static System.Collections.Generic.Dictionary<Photon.Realtime.Player, CharacterData> m_instances = new();

    /// <summary>Stand-in body: the game registers the data under its view's owner (first one wins).</summary>
    public void Awake()
    {
        m_photonView = GetComponentInParent<Photon.Pun.PhotonView>();
        if (m_photonView && m_photonView.Owner != null)
            m_instances.TryAdd(m_photonView.Owner, this);
    }

    public void OnDestroy()
    {
        if (m_photonView && m_photonView.Owner != null)
            m_instances.Remove(m_photonView.Owner);
    }
}


public partial class BackpackOnBackVisuals
{
    public Character character;
    public string GetName() => character ? character.characterName + "'s Backpack" : "Backpack";
}

public partial class BoardingPass
{
    public TMPro.TextMeshProUGUI playerName;
    public void OnOpen() { }
}

public partial class EndScreenScoutWindow : MonoBehaviour
{
    public TMPro.TextMeshProUGUI scoutName;
    public void Init(Character character) { if (scoutName) scoutName.text = character ? character.characterName : ""; }
}

public partial class CharacterInteractible : MonoBehaviour
{
    public Character character;
    public string GetName() => character ? character.characterName : "";
}

public partial class PassportManager : MonoBehaviour
{
    public TMPro.TextMeshProUGUI nameText;
    public void Initialize() { }
}

public partial class Skelleton
{
    public string GetName() => spawnedFromCharacter ? spawnedFromCharacter.characterName.ToUpperInvariant() : "";
}

public partial class GUIManager
{
    public TMPro.TextMeshProUGUI spectatingNameText;
    public void UpdateSpectate() { }
}


public partial class PlayerName : MonoBehaviour
{
    public TMPro.TextMeshProUGUI text;
}

public partial class UIPlayerNames
{
    public PlayerName[] playerNameText;
    private int indexCounter;

    /// <summary>Stand-in body: the next label shows the character's name; the callback gets its index.</summary>
    public void Init(CharacterInteractible characterInteractable, System.Action<int> callback)
    {
        int index = indexCounter++;
        if (playerNameText != null && index < playerNameText.Length && playerNameText[index] && playerNameText[index].text && characterInteractable && characterInteractable.character)
            playerNameText[index].text.text = characterInteractable.character.characterName;
        callback?.Invoke(index);
    }
}
