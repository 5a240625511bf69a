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
