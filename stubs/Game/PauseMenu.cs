// Stand-in for the game's own assembly (Assembly-CSharp): the pause menu's player list (AudioLevels with its
// AudioLevelSlider rows, each with a PlayerUI avatar, a SelectableSlider container and a KickButton), the end screen,
// the peak cutscene and the cursor handler that the pause-menu list patches name. Private members keep the exact
// names the patches name by string. The host builds the list with its stock rows (AddAudioLevels); rows show the room's players only.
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

    // The game binds the rows to the room's players whenever the pause menu opens.
    private void OnEnable() => UpdateSliders();
}

/// <summary>Stand-in host hook (not game API): the pause menu's player list as the game's menu holds it.</summary>
public static partial class StandInGame
{
    /// <summary>AudioLevels under that parent, with a list of the four stock rows (name, volume, slider and avatar),
    /// each 80 high, one under the other. It binds the rows once it is enabled with its parent.</summary>
    public static AudioLevels AddAudioLevels(Transform parent)
    {
        var levels = new GameObject("AudioLevels").AddComponent<AudioLevels>();
        levels.gameObject.SetActive(false);
        levels.transform.SetParent(parent, false);
        var list = UiPart<RectTransform>("List", levels.transform);
        list.sizeDelta = new Vector2(400f, 700f);
        for (int i = 0; i < 4; i++)
        {
            var row = UiPart<AudioLevelSlider>("Row" + i, list);
            ((RectTransform)row.transform).sizeDelta = new Vector2(400f, 80f);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -80f * i);
            row.playerName = UiPart<TextMeshProUGUI>("Name", row.transform);
            row.percent = UiPart<TextMeshProUGUI>("Percent", row.transform);
            row.slider = UiPart<Slider>("Slider", row.transform);
            row.m_PlayerUI = UiPart<PlayerUI>("PlayerUI", row.transform);
            row.m_PlayerUI.playerAvatar = UiPart<Image>("Avatar", row.m_PlayerUI.transform);
            levels.sliders.Add(row);
        }
        levels.gameObject.SetActive(true);
        return levels;
    }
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
