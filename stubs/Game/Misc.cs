// Stand-in for the game's own assembly (Assembly-CSharp): the Pretitle splash, the pause menu and the login
// server's version check that the Misc page's features and Harmony patches touch. Private members keep the exact
// names the patches name by string; what the game would visibly do is one Debug.Log line.
using UnityEngine;

/// <summary>
/// The splash scene: it loads the title scene once its wait is over and it is allowed to switch. The host's splash
/// animation would allow the switch; here nothing does but the plug-in.
/// </summary>
public class Pretitle : MonoBehaviour
{
    private float loadWait = 5f;
    private bool allowedToSwitch;
    private bool _switched;

    private void Start() { }

    private void Update()
    {
        loadWait -= Time.unscaledDeltaTime;
        if (_switched || loadWait > 0f || !allowedToSwitch) return;
        _switched = true;
        Debug.Log("Pretitle: load scene Title");
    }
}

/// <summary>The pause menu; its child "Background" is the image behind it.</summary>
public class PauseMenuHandler : MonoBehaviour
{
    private void OnEnable() { }
    private void OnDisable() { }
}

/// <summary>The login server's answer to the version check.</summary>
public partial class LoginResponse
{
    public bool VersionOkay;
}

/// <summary>The game's calls to its login server. The server's answer never comes on the stand-in.</summary>
public static class CloudAPI
{
    public static void CheckVersion(Action<LoginResponse> response) => Debug.Log("CloudAPI.CheckVersion: request sent to the login server");
}

/// <summary>
/// A character's voice: it checks whether the local user may talk with each player (Steam's block list). The check
/// reads the player's user ID; the asynchronous form waits a frame and then checks.
/// </summary>
public partial class CharacterVoiceHandler : MonoBehaviour
{
    private void Start() { }
    private void OnDisable() { }
    private void OnDestroy() { }

    private void CheckCommunicationWithUser(Photon.Realtime.Player p)
    {
        object userId = p.UserId;
        Debug.Log("CharacterVoiceHandler: checked communication with user " + (string)userId);
    }

    private System.Collections.IEnumerator AsyncCheckCommunicationWithUser(Photon.Realtime.Player p)
    {
        yield return null;
        CheckCommunicationWithUser(p);
    }
}

public partial class CharacterData
{
    public bool isMuted, isBlocked;
}

public partial class MushroomZombie : MonoBehaviour { }
public class Scoutmaster : MonoBehaviour { }

public partial class Item
{
    public Character holderCharacter, wearerCharacter;
}

/// <summary>The game's scene state; the host sets it as its scenes load.</summary>
public partial class GameHandler
{
    public static bool Initialized { get; set; }
    public static bool IsInMultiplayerScene { get; set; }
    public static bool IsInGameplayScene { get; set; }
    public static bool IsOnIslandAndInitialized { get; set; }
    private static readonly bool SceneStateResetHooked = HookSceneStateReset();

    private static bool HookSceneStateReset()
    {
        StandInEngine.Resetting += () => Initialized = IsInMultiplayerScene = IsInGameplayScene = IsOnIslandAndInitialized = false;
        return true;
    }
}

/// <summary>Loads the installed expedition map bundles; a bundle the host holds answers at once.</summary>
public class MapBundleService
{
    public List<MapBundleData> Installed { get; } = new(); // host hook: the installed bundles by map index

    public MapBundleData LoadBundlesNearestIndex(int index, bool unloadOthers)
    {
        Debug.Log("MapBundleService: loading the bundle nearest map " + index);
        return Installed.OrderBy(data => Math.Abs(data.Index - index)).FirstOrDefault();
    }

    public class MapBundleData
    {
        public int Index; // host hook
        public bool Loading { get; set; }
        private AssetBundle m_assetBundle;
        public void SetBundle(AssetBundle bundle) => m_assetBundle = bundle; // host hook
    }
}
