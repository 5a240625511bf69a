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

public partial class CharacterMovement : MonoBehaviour { }

public partial class CharacterRefs
{
    public CharacterMovement movement;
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
    public bool isClimbingAnything;
}

public partial class CharacterItems
{
    public void EquipSlot(Zorro.Core.Optionable<byte> slotID) => Debug.Log("Game: EquipSlot " + (slotID.IsSome ? slotID.Value.ToString() : "none"));
}
