/*
 * Draws an IMGUI panel of room details (scouts and capacity, scene, biome, ascent, ping, region)
 * under the watermark. OnTick rebuilds the shared _content text at most every half second, or at
 * once when the scene or room membership changes. OnRender and GetPanelBounds only read that text,
 * so the panel is sized to the latest tick. Other code can call ReserveSpaceBelow to stack below
 * the panel.
 */
using System.Globalization;
using TelvaRen.Core;
using TelvaRen.Features.Visuals;
using TelvaRen.UI;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TelvaRen.Features.Settings.HUD___UI;

public sealed class RoomInfoHud : Feature
{
    private const float RefreshInterval = 0.5f;

    private GUIStyle _style;
    private readonly GUIContent _content = new GUIContent();
    private float _nextRefreshAt;
    /// <summary>
    /// int.MinValue also stands for an invalid scene in OnTick.
    /// </summary>
    private int _sceneHandle = int.MinValue;
    private bool _wasInRoom;

    public RoomInfoHud()
    {
        Name = "Room Info";
        Description = "Shows scouts, level, biome, ascent, ping and region beneath the watermark.";
        SetEnabledSilently(enabled: true);
    }

    /// <summary>
    /// Zeroing the deadline makes the next tick rebuild the text at once.
    /// </summary>
    protected override void OnEnable() => _nextRefreshAt = 0f;

    public override void OnTick()
    {
        Scene activeScene = SceneManager.GetActiveScene();
        bool inRoom = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null;
        int sceneHandle = activeScene.IsValid() ? activeScene.GetHashCode() : int.MinValue;
        // The tick skips only when all three hold: the interval has not passed, the scene is the
        // same, and the in-room state is unchanged.
        if (Time.unscaledTime < _nextRefreshAt && _sceneHandle == sceneHandle && _wasInRoom == inRoom)
            return;

        _nextRefreshAt = Time.unscaledTime + RefreshInterval;
        _sceneHandle = sceneHandle;
        _wasInRoom = inRoom;

        string level = string.IsNullOrWhiteSpace(activeScene.name) ? "Loading" : activeScene.name;
        if (!inRoom)
        {
            _content.text = "Room : Not connected\nLevel : " + level;
            return;
        }

        Room room = PhotonNetwork.CurrentRoom;
        // Photon uses MaxPlayers 0 for no limit. For example, 3 players with MaxPlayers 4 gives
        // "Scouts : 3 / 4".
        string capacity = room.MaxPlayers > 0
            ? room.MaxPlayers.ToString(CultureInfo.InvariantCulture)
            : "Unlimited";
        var mapHandler = Singleton<MapHandler>.Instance;
        // Unity's bool check fails for a missing or destroyed MapHandler; both biome and ascent
        // then show "-".
        string biome = mapHandler ? mapHandler.GetCurrentBiome().ToString() : "-";
        string ascent = mapHandler ? Ascents.currentAscent.ToString(CultureInfo.InvariantCulture) : "-";
        string region = string.IsNullOrWhiteSpace(PhotonNetwork.CloudRegion) ? "Unknown region" : PhotonNetwork.CloudRegion;

        _content.text =
            "Scouts : " + room.PlayerCount.ToString(CultureInfo.InvariantCulture) + " / " + capacity + "\n" +
            "Level : " + level + "\n" +
            "Biome : " + biome + "\n" +
            "Ascent : " + ascent + "\n" +
            "Ping : " + PhotonNetwork.GetPing().ToString(CultureInfo.InvariantCulture) + " ms\n" +
            "Region : " + region;
    }

    public override void OnRender()
    {
        // Draws only on Repaint, or when there is no current event, so layout and input passes
        // don't paint again.
        if (Event.current != null && Event.current.type != EventType.Repaint) return;
        Rect b = GetPanelBounds();
        Theme.Fill(b, new Color(0.035f, 0.036f, 0.04f, 0.86f));
        Theme.Fill(new Rect(b.x, b.y, 3f, b.height), Theme.Accent);
        Theme.Fill(new Rect(b.x + 3f, b.y + 1f, b.width - 4f, 1f), new Color(1f, 1f, 1f, 0.07f));
        Color border = new Color(1f, 1f, 1f, 0.13f);
        Theme.Fill(new Rect(b.x, b.y, b.width, 1f), border);
        Theme.Fill(new Rect(b.x, b.yMax - 1f, b.width, 1f), border);
        Theme.Fill(new Rect(b.x, b.y, 1f, b.height), border);
        Theme.Fill(new Rect(b.xMax - 1f, b.y, 1f, b.height), border);
        Rect r = new Rect(b.x + 11f, b.y + 6f, Mathf.Max(0f, b.width - 23f), b.height - 12f);
        GUI.Label(r, _content, _style);
    }

    internal float ReserveSpaceBelow(float preferredTop, float gap)
    {
        // For example, a panel ending at y 140 with gap 8 raises a preferredTop of 100 to 148; a
        // preferredTop of 160 stays.
        if (!Enabled) return preferredTop;
        return Mathf.Max(preferredTop, GetPanelBounds().yMax + gap);
    }

    internal Rect GetPanelBounds()
    {
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                richText = false,
                wordWrap = false,
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                padding = new RectOffset(0, 0, 0, 0)
            };
        }
        _style.normal.textColor = new Color(0.92f, 0.93f, 0.94f, 1f);
        Watermark watermark = FeatureManager.Current?.Find<Watermark>();
        // The panel goes 6 px below an enabled watermark, otherwise 12 px from the top.
        float top = watermark != null && watermark.Enabled ? watermark.GetBottomEdge() + 6f : 12f;
        Vector2 preferred = _style.CalcSize(_content);
        // Width is text width plus 35 px of insets, capped at screen width minus 24 and never
        // below 1. For example, 200 px of text on a 1920 px screen gives 235.
        float width = Mathf.Min(preferred.x + 35f, Mathf.Max(1f, Screen.width - 24f));
        return new Rect(12f, top, width, preferred.y + 12f);
    }
}
