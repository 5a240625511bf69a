// Stand-in for the game's own assembly (Assembly-CSharp): the characters, ragdolls, mobs, wind, mirrors, grass and UI
// that the Performance page's features and Harmony patches touch. Fields hold what the host or a test sets; each
// patched game method does nothing but note its run in StandInGameCalls (and the engine reads it does; the wind also
// notes what it reached; RPCA_Die also marks the character dead, as the game does), so a test or the host's readout can
// see what a patch let through. Mobs, perches, ragdolls and the wind-chill zone call them each frame as the game does.
// Private members keep the exact names the patches name by string.
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Stand-in record (not a game API): one entry per run of a patched game method.</summary>
public static partial class StandInGameCalls
{
    public static List<string> Ran { get; } = new();
    public static int Count(string entry) => Ran.Count(e => e == entry);
    internal static void Record(string entry) => Ran.Add(entry);
    static StandInGameCalls() => StandInEngine.Resetting += Ran.Clear;
}

public partial class Character
{
    public static List<Character> AllCharacters = new(); // filled by the host / tests
    public CharacterData data;
    public bool isScoutmaster;
    public Player player;
    public CharacterInput input;
    public bool IsLocal => this == localCharacter;
    public Vector3 Center => transform.position;

    static Character() => StandInEngine.Resetting += () => AllCharacters = new();

    public void Start() { }
    private void OnDestroy() { }
    /// <summary>As the game's: the character is dead from then on.</summary>
    [Photon.Pun.PunRPC] private void RPCA_Die()
    {
        StandInGameCalls.Record("Character.RPCA_Die");
        data.dead = true;
    }
    private void RPCA_SetDead() { }
    private void SetDeadAfterReconnect() { }
    private void ReviveCharacter() => StandInGameCalls.Record("Character.ReviveCharacter");
    [Photon.Pun.PunRPC] public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int statueSegment) => StandInGameCalls.Record("Character.RPCA_ReviveAtPosition");
}

public partial class CharacterRefs
{
    public CharacterRagdoll ragdoll;
    public CharacterStats stats;
    public Transform IKHandTargetLeft;
}

public partial class CharacterData : MonoBehaviour
{
    public bool dead;
    public MonoBehaviour carrierCondor;
    public Vector3 worldMovementInput_Lerp;
    public float currentRagdollControll;
    public Item currentItem;
    public Rope heldRope;
}

public partial class CharacterStats : MonoBehaviour { }
public partial class CharacterInput : MonoBehaviour { }
public partial class ItemSlot { }

public partial class Player : MonoBehaviour
{
    public ItemSlot[] itemSlots;
}

public partial class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new();
    public int updatesForStandIn; // stand-in storage: the updates run since the host's scene print last read them
    private Character character;

    private void Awake() => character = GetComponentInParent<Character>();

    // The game animates its parts by the fixed step; the stand-in notes the step it was given (read twice, as the
    // plug-in's transpiler expects).
    private void FixedUpdate()
    {
        updatesForStandIn++;
        float step = Time.fixedDeltaTime;
        StandInGameCalls.Record("CharacterRagdoll.FixedUpdate " + ((step + Time.fixedDeltaTime) / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider ? collider.GetComponentInParent<Character>() : null;
        return character;
    }
}

public partial class Bodypart
{
    public Rigidbody Rig;
    private Character character;

    private void Awake() => character = GetComponentInParent<Character>();
    public void AddMovementForce(float movementForce) => StandInGameCalls.Record("Bodypart.AddMovementForce");
    private void Drag(float drag, bool ignoreRagdoll) => StandInGameCalls.Record("Bodypart.Drag");
}

public partial class CharacterAnimations : MonoBehaviour
{
    private Character character;
    private void Awake() => character = GetComponentInParent<Character>();
    public void ConfigureIK() => StandInGameCalls.Record("CharacterAnimations.ConfigureIK");
}

public partial class CharacterItems : MonoBehaviour
{
    private Character character;
    private void Awake() => character = GetComponentInParent<Character>();
    public void UpdatePocketBehaviors() => StandInGameCalls.Record("CharacterItems.UpdatePocketBehaviors");
}

public partial class CharacterRopeHandling : MonoBehaviour
{
    private Character character;
    private void Awake() => character = GetComponentInParent<Character>();
    public void Climbing() => StandInGameCalls.Record("CharacterRopeHandling.Climbing");
}

public partial class Rope : MonoBehaviourPun
{
    public RopeClimbingAPI climbingAPI;
    public List<Transform> segmentsForStandIn = new(); // stand-in storage: what GetRopeSegments returns
    public List<Transform> GetRopeSegments() => segmentsForStandIn;
}

public partial class RopeClimbingAPI : MonoBehaviour { }

public partial class Action_ShowBinocularOverlay : MonoBehaviour
{
    public void TestLookAtSun() => StandInGameCalls.Record("Action_ShowBinocularOverlay.TestLookAtSun");
}


public partial class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
}

public partial class AchievementManager : Zorro.Core.Singleton<AchievementManager> { }

public partial class GUIManager
{
    public UIPlayerNames playerNames;
    private void UpdateEmoteWheel() => StandInGameCalls.Record("GUIManager.UpdateEmoteWheel");
}

public partial class CharacterMouth : MonoBehaviour
{
    public Character character;
}

public partial class IsLookedAt : MonoBehaviour
{
    public CharacterMouth mouth;
    public Transform playerNamePos;
    private void Update() => StandInGameCalls.Record("IsLookedAt.Update");
}

public partial class UIPlayerNames : MonoBehaviour
{
    public GameObject[] nameRoots;
    public CanvasGroup[] groups;
    public Image[] speakingIcons;
    public Image[] platformIcons;
    public Sprite quietSprite, loudSprite, platformSprite;

    // Stand-in body: the label writes of one player's name (active flags, sprites, alphas), eight in all, which is
    // the count the plug-in's transpiler checks.
    public void UpdateName(int index, Vector3 position, bool visible, int speakingAmount)
    {
        StandInGameCalls.Record("UIPlayerNames.UpdateName");
        nameRoots[index].SetActive(visible);
        groups[index].alpha = visible ? 1f : 0f;
        nameRoots[index].transform.position = position;
        speakingIcons[index].gameObject.SetActive(speakingAmount > 0);
        speakingIcons[index].sprite = speakingAmount > 1 ? loudSprite : quietSprite;
        platformIcons[index].gameObject.SetActive(visible);
        platformIcons[index].sprite = platformSprite;
        speakingIcons[index].sprite = speakingAmount > 0 ? speakingIcons[index].sprite : null;
        groups[index].alpha = visible && speakingAmount >= 0 ? 1f : 0f;
    }
}

// Each physics step while its wind is active the zone blows on the items and characters within its reach.
public partial class WindChillZone : MonoBehaviour
{
    public float radiusForStandIn; // stand-in storage: how far the zone reaches (the level sets it)
    public HashSet<string> blownForStandIn = new(); // stand-in storage: what got wind in the last physics step

    private void FixedUpdate()
    {
        blownForStandIn.Clear();
        if (!windActive) return;
        foreach (var item in FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(Reaches))
            AddWindForceToItem(item);
        foreach (var character in Character.AllCharacters.Where(c => c && Reaches(c)).ToList())
            AddWindForceToCharacter(character);
    }

    private bool Reaches(Component target) => (target.transform.position - transform.position).sqrMagnitude < radiusForStandIn * radiusForStandIn;

    private void AddWindForceToItem(Item item)
    {
        StandInGameCalls.Record("WindChillZone.AddWindForceToItem");
        blownForStandIn.Add(item.name);
    }

    private void AddWindForceToCharacter(Character character)
    {
        StandInGameCalls.Record("WindChillZone.AddWindForceToCharacter " + (character ? character.name : "null"));
        blownForStandIn.Add(character ? character.name : "null");
    }
}

public partial class Mob : MonoBehaviour
{
    public float sleepDistance = 100f;
    private void Update() => TestSleepMode();
    public void TestSleepMode() => StandInGameCalls.Record("Mob.TestSleepMode " + sleepDistance);
}

public partial class ExplosionEffect : MonoBehaviour
{
    public int explosionPointCount;
    public int subExplosionPointCount;
    public void Start() => StandInGameCalls.Record("ExplosionEffect.Start " + explosionPointCount + " " + subExplosionPointCount);
}

// Stand-in body: the game's rigidbody writes each physics step, two centre-of-mass writes and one damping write,
// which is what the plug-in's transpiler checks.
public partial class CenterOfMass : MonoBehaviour
{
    public Rigidbody rig;
    public Vector3 localCenter;
    public bool hasOverride;
    public float damping;

    public void FixedUpdate()
    {
        if (!rig) return;
        if (hasOverride) rig.centerOfMass = localCenter;
        else rig.centerOfMass = Vector3.zero;
        rig.angularDamping = damping;
    }
}

public static partial class LoadingScreenHandler
{
    public static bool loading;
}

public partial class Mirror : MonoBehaviour
{
    public Camera mirrorCamera;
    private void Start() { }
}

public partial class AirportPhotoboothKiosk : MonoBehaviour
{
    public Camera displayCamera;
    public Camera actualCamera;
    private void Awake() { }
}

public partial class CameraQuad : MonoBehaviour { }

public partial class GrassRenderer : MonoBehaviour { }

namespace Peak
{
    public partial class ItemOptimizationManager : MonoBehaviour
    {
        public static void DeregisterItem(Item item) => StandInGameCalls.Record("ItemOptimizationManager.DeregisterItem " + (item ? item.name : "null"));
    }
}

namespace Peak.Island
{
    public partial class RavenPerch : MonoBehaviour
    {
        private GameObject previewRaven;
        private bool isAmbiencePerch = true;
        // An ambience perch spawns its ravens against the local player.
        private void Update()
        {
            if (isAmbiencePerch && Character.localCharacter) SpawnAmbienceRaven();
        }
        public void SpawnAmbienceRaven() => StandInGameCalls.Record("RavenPerch.SpawnAmbienceRaven");
        public void OnLevelGenFinished() => StandInGameCalls.Record("RavenPerch.OnLevelGenFinished " + isAmbiencePerch);
    }
}

/// <summary>Stand-in host hooks (not game API) for the Performance page: what a level, the airport and a remote
/// character hold that its rows act on.</summary>
public static partial class StandInGame
{
    /// <summary>The level's camera post-effect quads, grass, a mob, an ambience raven perch (its level generation
    /// finished), a dynamite explosion, a wind-chill zone over the level with its wind active, and two items with renderers.</summary>
    private static void AddPerformanceObjects()
    {
        foreach (var quad in new[] { "Blur", "Bloom", "Vignette", "Clouds", "Fog" })
            new GameObject(quad).AddComponent<CameraQuad>().transform.SetParent(Camera.main.transform, false);
        new GameObject("Grass").AddComponent<GrassRenderer>();
        new GameObject("Mob").AddComponent<Mob>().transform.position = new Vector3(0f, 0f, 150f);
        new GameObject("RavenPerch").AddComponent<Peak.Island.RavenPerch>().OnLevelGenFinished();
        var explosion = new GameObject("Dynamite Explosion").AddComponent<ExplosionEffect>();
        explosion.explosionPointCount = 12;
        explosion.subExplosionPointCount = 4;
        var zone = new GameObject("WindChillZone").AddComponent<WindChillZone>();
        zone.radiusForStandIn = 1000f;
        zone.windActive = true;
        foreach (var name in new[] { "Stone", "Stick" })
            new GameObject(name + " Mesh", typeof(Renderer)).transform.SetParent(new GameObject(name).AddComponent<Item>().transform, false);
    }

    /// <summary>The airport's mirror and photobooth, each with its cameras set before it wakes, as a loaded scene's are.</summary>
    private static void AddAirportMirror()
    {
        var mirror = Loading<Mirror>("Mirror");
        mirror.mirrorCamera = ChildCamera(mirror, "Mirror Camera");
        mirror.gameObject.SetActive(true);
        var kiosk = Loading<AirportPhotoboothKiosk>("Photobooth");
        kiosk.displayCamera = ChildCamera(kiosk, "Photobooth Display Camera");
        kiosk.actualCamera = ChildCamera(kiosk, "Photobooth Camera");
        kiosk.gameObject.SetActive(true);
    }

    private static T Loading<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    private static Camera ChildCamera(Component parent, string name)
    {
        var camera = new GameObject(name).AddComponent<Camera>();
        camera.transform.SetParent(parent.transform, false);
        return camera;
    }

    /// <summary>A remote character's body: a solid collider on its hip and a skinned mesh.</summary>
    public static void AddRemoteBody(Character character)
    {
        character.refs.hip.gameObject.AddComponent<Collider>();
        new GameObject("Body", typeof(SkinnedMeshRenderer)).transform.SetParent(character.transform, false);
    }
}
