// Stand-in for the game's own assembly (Assembly-CSharp): the spawner's spawn RPCs and the fog handler that the
// fog-sync patches (Patches/Visuals/FogSyncPatches.cs) hook and repair. Plain fields; the RPC methods do nothing.
using Photon.Pun;
using UnityEngine;

/// <summary>A map segment; its value is the segment index the spawn RPCs carry.</summary>
public enum Segment { }

public partial class CharacterSpawner : MonoBehaviour
{
    public void RPC_NewPlayerSpawn(Segment currentMapStage, PhotonMessageInfo info) => StartCoroutine(SpawnForStandIn("new player"));
    public void RPC_ReconnectingPlayerSpawn(Segment currentMapStage, PhotonMessageInfo info) => ReconnectingPlayerSpawn();
    public void RPC_MiniRunPlayerSpawn(Segment miniRunSegment, PhotonMessageInfo info) => StartCoroutine(SpawnForStandIn("mini run"));
    private void ReconnectingPlayerSpawn() => StartCoroutine(SpawnForStandIn("reconnecting player"));

    // The game's spawn routine: the stand-in only logs that it ran.
    private System.Collections.IEnumerator SpawnForStandIn(string kind)
    {
        Debug.Log("Game: " + kind + " spawn");
        yield break;
    }
}

public partial class OrbFogHandler : MonoBehaviour
{
    public static OrbFogHandler Instance; // set by the host
    public int currentID;
    public bool hasArrived;

    public void SetFogOrigin(int id)
    {
        currentID = id;
        Debug.Log("OrbFogHandler.SetFogOrigin: " + id);
    }

    public void RPCA_SyncFog(float s, bool moving) { }
}

public partial class Character
{
    public float maxStaminaForStandIn = 1f; // stand-in storage: what GetMaxStamina returns
    public float GetMaxStamina() => maxStaminaForStandIn;
}

public partial class PlayerGhost : MonoBehaviour { }

public partial class CharacterData
{
    public float currentStamina, extraStamina;
}

public partial class CharacterRefs
{
    public CharacterCustomization customization;
}

public partial class CharacterCustomization : MonoBehaviour
{
    public Color PlayerColor { get; set; }
}

public partial class CharacterAfflictions
{
    public Color colorInjury, colorCold, colorPoison, colorCrab, colorCurse, colorDrowsy, colorHot, colorThorns, colorSpores;
}
