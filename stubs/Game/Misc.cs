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
