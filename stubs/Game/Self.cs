// Stand-in for the game's own assembly (Assembly-CSharp): the camera, emote, grabbing, backpack and body-hiding types
// that the Self features and their Harmony patches touch. Fields hold what the host or a test sets; each patched game
// method does nothing but note its run in StandInGameCalls, except where a patch's transpiler needs the game's own
// shape (a GetBodypart call in CharacterCam, the two-second emote timeout in CharacterAnimations.Update).
using UnityEngine;
using Zorro.Core;

public enum BodypartType { Hip, Spine, Head }

public partial class Character
{
    public Bodypart GetBodypart(BodypartType type) => type switch
    {
        BodypartType.Head => refs?.head,
        BodypartType.Hip => refs?.hip,
        _ => null,
    };

    public void CreateHelperObjects() => StandInGameCalls.Record("Character.CreateHelperObjects");
}

public partial class CharacterRefs
{
    public Animator animator;
    public CharacterItems items;
    public CharacterBackpackHandler backpackHandler;
}

public partial class CharacterData
{
    public Vector3 lookDirection;
    public bool isClimbing, isKicking;
    public float sincePressReach;
    public int petrifyAmount;
    public void SetPetrify(int amount) => petrifyAmount = amount;
}

public partial class CharacterInput
{
    public bool dropWasPressed, dropIsPressed;
}

public partial class CharacterAfflictions
{
    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus) => currentStatuses[(int)type] = amount;
}

public partial class CharacterAnimations
{
    private float sinceEmoteStart;
    private bool emotingForStandIn; // stand-in storage: an emote is playing

    public void PlayEmote(string emoteName)
    {
        sinceEmoteStart = 0f;
        emotingForStandIn = true;
        StandInGameCalls.Record("CharacterAnimations.PlayEmote " + emoteName);
    }

    // As the game's does: an emote stops once it has run for two seconds.
    public void Update()
    {
        sinceEmoteStart += Time.unscaledDeltaTime * Time.timeScale; // the frame's scaled step
        if (emotingForStandIn && sinceEmoteStart > 2f)
        {
            emotingForStandIn = false;
            StandInGameCalls.Record("CharacterAnimations.Update emote stopped");
        }
    }
}

public partial class CharacterGrabbing : MonoBehaviour
{
    private Character character;
    private void Awake() => character = GetComponentInParent<Character>();
    public bool isKickMode => character && character.data && character.data.isKicking;
}

public partial class CharacterItems
{
    public Optionable<byte> currentSelectedSlot;
}

public static partial class RunSettings
{
    public enum SETTINGTYPE { KickMode, GrappleMode }
    public static Dictionary<SETTINGTYPE, int> valuesForStandIn = new(); // stand-in storage: what GetValue returns
    public static int GetValue(SETTINGTYPE setting, bool forceDefault) => !forceDefault && valuesForStandIn.TryGetValue(setting, out var value) ? value : 0;
    static RunSettings() => StandInEngine.Resetting += () => valuesForStandIn = new();
}

public partial class MainCameraMovement
{
    public static bool IsSpectating;
    static MainCameraMovement() => StandInEngine.Resetting += () => IsSpectating = false;

    // LateUpdate: in stubs/Game/Spectate.cs (the spectate condition its transpiler needs).

    // As the game's does: the character camera follows one body part of the observed character.
    public void CharacterCam()
    {
        var character = Character.observedCharacter ? Character.observedCharacter : Character.localCharacter;
        if (!character) return;
        var part = character.GetBodypart(BodypartType.Head);
        if (part) transform.position = part.transform.position;
    }

    public float GetHeadOffset() => 0f;
    public float GetFov() => Camera.main ? Camera.main.fieldOfView : 60f;
}

public static partial class HelperFunctions
{
    public enum LayerType { TerrainMap }

    /// <summary>No colliders exist here, so the line never hits.</summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius, QueryTriggerInteraction triggerInteraction) => default;
}

public enum ItemState { Ground, Held, InBackpack }
public enum BackpackType { None, Default }

public partial class Item
{
    public ItemState itemState;
}

public partial class BackpackSlot : ItemSlot
{
    public BackpackType backpackType;
}


public partial class BackpackVisuals : MonoBehaviour
{
    public Dictionary<byte, Item> spawnedVisualItems = new();
}

public partial class BackpackOnBackVisuals : BackpackVisuals
{
    public GameObject view;
    public void SetViewActive(bool active) { if (view) view.SetActive(active); }
}

public partial class CharacterBackpackHandler : MonoBehaviour
{
    public BackpackOnBackVisuals activeBackpackVisuals;
    public void LateUpdate() => StandInGameCalls.Record("CharacterBackpackHandler.LateUpdate");
}

public partial class CustomizationRefs : MonoBehaviour
{
    public Renderer skeletonRenderer;
    public Mesh skeletonFirstPerson, skeletonThirdPerson;
    public Material skeletonFirstPersonMat, skeletonThirdPersonMat;
}

public partial class HideTheBody : MonoBehaviour
{
    private Character character;
    public CustomizationRefs refs;
    public Renderer body, sash, medal;
    public SkinnedMeshRenderer[] costumes;

    private void Awake() => character = GetComponentInParent<Character>();
    public void Update() => StandInGameCalls.Record("HideTheBody.Update");
    public void SetShowing(Renderer renderer, float x) => StandInGameCalls.Record("HideTheBody.SetShowing " + renderer.name + " " + x);
}

