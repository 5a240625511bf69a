// Stand-in for the game's own assembly (Assembly-CSharp): the pause menu's player list (AudioLevels with its
// AudioLevelSlider rows, each with a PlayerUI avatar, a SelectableSlider container and a KickButton), the end screen,
// the peak cutscene and the cursor handler that the pause-menu list patches name. Private members keep the exact
// names the patches name by string. The rows are built by tests/host lines; nothing here invents players.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class AudioLevels : MonoBehaviour
{
    /// <summary>Host hook: each player's voice level by user ID (0.5 shows as 100%).</summary>
    public static readonly Dictionary<string, float> LevelsForStandIn = new();
    public List<AudioLevelSlider> sliders = new();

    public static float GetPlayerLevel(string userId) => userId != null && LevelsForStandIn.TryGetValue(userId, out var level) ? level : 0.5f;

    /// <summary>Binds the rows to the room's players in order and hides the rest.</summary>
    public void UpdateSliders()
    {
        var players = Photon.Pun.PhotonNetwork.PlayerList;
        for (int i = 0; i < sliders.Count; i++)
        {
            if (!sliders[i]) continue;
            sliders[i].gameObject.SetActive(i < players.Length);
            sliders[i].Init(i < players.Length ? players[i] : null);
        }
    }

    public void Update() { }
}

public partial class AudioLevelSlider : MonoBehaviour
{
    private Peak.UI.SelectableSlider _container;
    public Photon.Realtime.Player player;
    public PlayerUI m_PlayerUI;
    public TextMeshProUGUI playerName, percent;
    public Slider slider;
    public GameObject isLocalObject, isNotLocalObject, crown;
    public Image icon, bar;
    public Gradient barGradient = new();
    public Color playerColorGold, playerColorDefault;
    public Peak.UI.SelectableSlider ParentContainer => _container;

    public void Init(Photon.Realtime.Player newPlayer)
    {
        player = newPlayer;
        if (newPlayer == null) return;
        if (playerName) playerName.text = newPlayer.NickName;
        var level = AudioLevels.GetPlayerLevel(newPlayer.UserId);
        slider?.SetValueWithoutNotify(level);
        if (percent) percent.text = Mathf.RoundToInt(level * 200f) + "%";
        m_PlayerUI?.Initialize(newPlayer);
    }
}

public partial class PlayerUI : MonoBehaviour
{
    private bool loadedSprite, loadingSprite, initialised;
    private Photon.Realtime.Player m_player;
    public Image playerAvatar, background;
    public void Initialize(Photon.Realtime.Player player) { m_player = player; initialised = true; LoadPlayerSprite(); }
    public void LoadPlayerSprite() { if (loadedSprite || loadingSprite) return; loadingSprite = true; Debug.Log("PlayerUI: loading the avatar of " + m_player?.NickName); }
    private void ResetInitialised() => initialised = false;
}

public static partial class PlayerUIHandler
{
    public static void TryRemovePlayerUI(PlayerUI playerUi) { }
}

public partial class WaitingForPlayersUI : MonoBehaviour
{
    public Image[] scoutImages;
}

public partial class EndScreenScoutWindow : MonoBehaviour { }
public partial class EndCutsceneScoutHelper : MonoBehaviour { }

public partial class EndScreen : MonoBehaviour
{
    public EndScreenScoutWindow[] scoutWindows;
    public Transform[] scoutLines;
    public Image[] scouts, scoutsAtPeak;
    public WaitingForPlayersUI WaitingForPlayersUI;
    public void Initialize() { }
}

public partial class PeakHandler : MonoBehaviour
{
    public CustomizationRefs[] cutsceneScoutRefs;
    public EndCutsceneScoutHelper[] cutsceneScoutAnims;
    public void SetCosmetics(List<Character> characters) { }
}

public partial class CursorHandler : MonoBehaviour
{
    private void Update() { }
}


namespace Peak.UI
{
    public partial class KickButton : MonoBehaviour
    {
        private bool _init;
        private AudioLevelSlider _slider;
        private Button _button;
        public Button MyButton => _button;
        public void Init() { if (_init) return; _button = GetComponent<Button>(); _init = _button; }
        public void SetInteractable() { }
    }

    public partial class SelectableSlider : MonoBehaviour
    {
        public KickButton KickButton;
        public void Init() { }
    }
}

namespace Portningsbolaget.Platforms
{
    public partial class Platform
    {
        public PlatformUtility.PlatformFamily PlatformFamily { get; set; } = PlatformUtility.PlatformFamily.Windows;
        public void GetAvatarAsync(ulong id, System.Action<Texture2D> callback) => Debug.Log("Platform: avatar of " + id + " requested");
    }

    public partial class SteamRuntimeManager : Platform { }
}

public partial class AscentUI
{
    private void Start() { }
}

public partial class VersionString
{
    private void Start() { }
}
