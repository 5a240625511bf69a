// Stand-in for the game's own assembly (Assembly-CSharp): the spectate camera of MainCameraMovement and the carrying of
// one character by another, as Network > Players > Spectate and the piggyback carry patches touch them. Fields hold what
// the host or a test sets; the camera logs whom it spectates. Where a patch's transpiler needs the game's own shape, the
// method has it: LateUpdate reads the local character's fullyPassedOut once, CharacterCarrying.Update reads it twice.
using Photon.Pun;
using UnityEngine;

public partial class MainCameraMovement
{
    private bool isSpectating;
    private float spectateZoom;
    public float spectateZoomMax = 5f;
    public static Character specCharacter { get; private set; }

    // As the game's does: a fully passed-out local player (or one whose condition a patch widens) spectates.
    private void LateUpdate()
    {
        StandInGameCalls.Record("MainCameraMovement.LateUpdate");
        var local = Character.localCharacter;
        if (local && local.data && local.data.fullyPassedOut || IsSpectating) Spectate(local && local.data && local.data.dead);
        else { FollowOwnCharacterForStandIn(); CharacterCam(); }
    }

    private bool HandleSpecSelection() => specCharacter;

    private Character loggedTargetForStandIn; // stand-in storage: whom the log last named, so a frame's repeat is not logged

    private void Spectate(bool useGhost)
    {
        isSpectating = true;
        if (!HandleSpecSelection()) return;
        transform.position = specCharacter.GetSpectatePosition();
        if (loggedTargetForStandIn == specCharacter) return;
        loggedTargetForStandIn = specCharacter;
        Debug.Log("Game: camera spectates " + (specCharacter.refs?.view?.Owner?.NickName ?? specCharacter.name) + (useGhost ? " (ghost)" : string.Empty));
    }

    private void FollowOwnCharacterForStandIn()
    {
        if (!loggedTargetForStandIn) return;
        loggedTargetForStandIn = null;
        Debug.Log("Game: camera follows the local character");
    }
}

public static partial class StandInGame
{
    /// <summary>The level's main camera with the game's camera scripts on it (MainCamera, MainCameraMovement).</summary>
    public static MainCameraMovement AddCameraRig()
    {
        var camera = Camera.main ? Camera.main.gameObject : new GameObject("Main Camera", typeof(Camera));
        MainCamera.instance = camera.GetComponent<MainCamera>() ?? camera.AddComponent<MainCamera>();
        return MainCameraMovement.Instance = camera.GetComponent<MainCameraMovement>() ?? camera.AddComponent<MainCameraMovement>();
    }
}

public partial class Character
{
    public bool IsGhost => Ghost;
    public Vector3 GetSpectatePosition() => Center;
    private Vector3 GetCameraPos(float forward) => refs?.head ? refs.head.transform.position : transform.position;
}

public partial class CharacterData
{
    public bool isCarried, isClimbingAnything, canBeSpectated = true;
    public Character carrier, carriedPlayer;
}

public partial class CharacterRefs
{
    public CharacterCarrying carriying;
    public CharacterMovement movement;
}

public partial class CharacterCarrying : MonoBehaviour
{
    private Character character;
    private void Awake() => character = GetComponent<Character>();

    // As the game's does: a carried player who is no longer passed out is dropped; a passed-out carrier drops its load.
    private void Update()
    {
        if (!character || !character.data) return;
        var passenger = character.data.carriedPlayer;
        if (passenger && passenger.data && !passenger.data.fullyPassedOut) Drop(passenger);
        else if (passenger && character.data.fullyPassedOut) Drop(passenger);
    }

    private void Drop(Character passenger) => Debug.Log("Game: " + character.name + " drops " + passenger.name);

    public void RPCA_StartCarry(PhotonView targetView) => Debug.Log("Game: carry started of view " + (targetView ? targetView.ViewID : 0));
    public void RPCA_Drop(PhotonView targetView) => Debug.Log("Game: carry dropped of view " + (targetView ? targetView.ViewID : 0));
    private void CarrierGone() { }
}

public partial class CharacterMovement : MonoBehaviour { }

public partial class CharacterInput
{
    public Vector2 movementInput, lookInput;
    public float scrollInput;
    public bool jumpWasPressed, jumpIsPressed, sprintWasPressed, sprintIsPressed, sprintToggleWasPressed, sprintToggleIsPressed;
    public bool crouchWasPressed, crouchIsPressed, crouchToggleWasPressed;
    public bool interactWasPressed, interactIsPressed, interactWasReleased, dropWasReleased;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased;
    public bool useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased;
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed, selectBackpackWasPressed, unselectSlotWasPressed;
    public bool scrollBackwardWasPressed, scrollForwardWasPressed, scrollBackwardIsPressed, scrollForwardIsPressed;
    public bool spectateLeftWasPressed, spectateRightWasPressed, emoteIsPressed;

    public void Sample(bool playerMovementActive) => StandInGameCalls.Record("CharacterInput.Sample");
    public bool SelectSlotWasPressed(int slotID) => false;
}

public partial class CharacterItems
{
    public void EquipSlot(Zorro.Core.Optionable<byte> slotID) => currentSelectedSlot = slotID;
}

public partial class CharacterData
{
    public Vector2 lookValues;
    public float spectateZoom;
}
