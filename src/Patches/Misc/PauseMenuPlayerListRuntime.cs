/*
 * Static helpers behind the pause menu patches, all gated on one feature flag. Turning the flag on
 * reruns UpdateSliders on every AudioLevels; turning it off undoes the layout, row scaling and
 * profile click handlers. While it is on, rows are reordered to keep players on their old rows,
 * laid out through a state component added to the AudioLevels object, and rebound cheaply when
 * Init receives the same player. Kick buttons are shown only to the host and only for remote
 * players.
 */
using System.Reflection;
using HarmonyLib;
using Peak.Network.NetCode;
using Photon.Pun;
using Portningsbolaget;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelvaRen.Patches.Misc;

// Keeps the pause menu roster layout, its row bindings and the host kick buttons in sync
// while rows are reused as players join, leave and reconnect.
internal static class PauseMenuPlayerListRuntime
{

    /// <summary>
    /// Both reflection handles are looked up once; they are null if the member is absent, and every
    /// use is null-conditional.
    /// </summary>
    private static readonly MethodInfo ResetPlayerUiMethod = AccessTools.DeclaredMethod(typeof(PlayerUI), "ResetInitialised");
    private static readonly FieldInfo PlayerUiPlayerField = AccessTools.Field(typeof(PlayerUI), "m_player");

    public static bool IsEnabled
    {
        // The setter is private, so only SetEnabled changes the flag.
        get => Features.MenuFeatures.PauseMenuPlayerList;
        private set => Features.MenuFeatures.PauseMenuPlayerList = value;
    }

    public static void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        AudioLevels[] allLevels;
        // Inactive objects are included so menus that are not open are updated too; if the search
        // throws, the flag is still set.
        try { allLevels = Object.FindObjectsByType<AudioLevels>(FindObjectsInactive.Include, FindObjectsSortMode.None); }
        catch { return; }
        foreach (var levels in allLevels)
            if (levels)
            {
                // Enabling reruns UpdateSliders, which goes back through the patched prefix and
                // rebuilds the rows.
                if (enabled) levels.UpdateSliders();
                else Restore(levels);
            }
    }

    internal static void RequestLayoutRefresh(AudioLevels levels)
    {
        if (!IsEnabled || !levels) return;
        // The state component is added to the AudioLevels object the first time it is needed.
        var state = levels.GetComponent<PauseMenuPlayerListState>() ?? levels.gameObject.AddComponent<PauseMenuPlayerListState>();
        state.RequestRefresh();
    }

    public static void StabilizeAssignments(AudioLevels levels)
    {
        // Fewer than two rows cannot be reordered, and outside a room there is no player list.
        if (!IsEnabled || !levels || levels.sliders == null || levels.sliders.Count < 2 || !PhotonNetwork.InRoom)
            return;
        Photon.Realtime.Player[] players;
        try { players = PhotonNetwork.PlayerList; }
        catch { return; }
        if (players == null || players.Length == 0)
            return;

        var oldRows = levels.sliders;
        var assigned = new System.Collections.Generic.List<AudioLevelSlider>(oldRows.Count);
        var usedRows = new System.Collections.Generic.HashSet<AudioLevelSlider>();
        // Actor numbers still in the room; a row showing any other actor counts as free in the
        // second pass.
        var playerIds = new System.Collections.Generic.HashSet<int>();
        foreach (var player in players)
            if (player != null && player.ActorNumber > 0)
                playerIds.Add(player.ActorNumber);

        // Per player in list order: first a row already showing that actor, then a row that is
        // empty or shows a departed actor, then any unused row. E.g. rows A, B, C showing actors
        // 1, 2, 3 and players 1, 3, 4 give A, C, B.
        foreach (var player in players)
        {
            if (player == null)
                continue;
            AudioLevelSlider match = null;
            foreach (var row in oldRows)
                if (row && !usedRows.Contains(row) && row.player != null && row.player.ActorNumber == player.ActorNumber)
                {
                    match = row;
                    break;
                }
            if (!match)
                foreach (var row in oldRows)
                    if (row && !usedRows.Contains(row) && (row.player == null || !playerIds.Contains(row.player.ActorNumber)))
                    {
                        match = row;
                        break;
                    }
            if (!match)
                foreach (var row in oldRows)
                    if (row && !usedRows.Contains(row))
                    {
                        match = row;
                        break;
                    }
            // More players than rows ends the matching; leftover rows are appended below.
            if (!match)
                break;
            usedRows.Add(match);
            assigned.Add(match);
        }
        foreach (var row in oldRows)
            if (row && usedRows.Add(row))
                assigned.Add(row);

        // Null rows or duplicate references make the counts differ, and the list is then left
        // untouched.
        if (assigned.Count != oldRows.Count)
            return;
        var changed = false;
        for (int i = 0; i < assigned.Count; i++)
            if (!ReferenceEquals(oldRows[i], assigned[i]))
            {
                changed = true;
                break;
            }
        if (!changed)
            return;
        // Clearing and refilling keeps the same list instance that AudioLevels holds.
        oldRows.Clear();
        oldRows.AddRange(assigned);
    }

    public static void Refresh(AudioLevels levels)
    {
        if (!levels || levels.sliders == null || levels.sliders.Count == 0)
            return;
        if (!IsEnabled)
        {
            Restore(levels);
            return;
        }

        var activeRows = new System.Collections.Generic.List<AudioLevelSlider>(levels.sliders.Count);
        RectTransform parent = null;
        foreach (var row in levels.sliders)
        {
            if (!row)
                continue;
            // activeSelf rather than activeInHierarchy, so rows count even while the menu is
            // hidden; the parent comes from the first active row.
            if (row.transform is RectTransform rect && rect && row.gameObject.activeSelf)
            {
                activeRows.Add(row);
                parent ??= rect.parent as RectTransform;
            }
            // Every live row gets its profile click handler, active or not.
            BindSteamProfileClick(row);
        }
        if (!parent)
        {
            levels.GetComponent<PauseMenuPlayerListState>()?.Restore();
            return;
        }
        // Sibling order is set to list order, so the reordered list is also the on-screen order.
        for (int i = 0; i < levels.sliders.Count; i++)
            if (levels.sliders[i])
                levels.sliders[i].transform.SetSiblingIndex(i);

        var state = levels.GetComponent<PauseMenuPlayerListState>() ?? levels.gameObject.AddComponent<PauseMenuPlayerListState>();
        state.Apply(parent, activeRows);
    }

    public static bool TryRefreshUnchangedRow(AudioLevelSlider row, Photon.Realtime.Player newPlayer)
    {
        // Only the exact same Player reference, confirmed by the stored binding, qualifies;
        // anything else runs the full stock Init.
        if (!IsEnabled || !row || newPlayer == null || row.player == null || !ReferenceEquals(row.player, newPlayer))
            return false;
        var binding = row.GetComponent<PauseMenuPlayerRowBinding>();
        if (!binding || !binding.Matches(newPlayer))
            return false;

        row.player = newPlayer;
        row.gameObject.SetActive(true);
        row.isLocalObject?.SetActive(newPlayer.IsLocal);
        row.isNotLocalObject?.SetActive(!newPlayer.IsLocal);
        row.crown?.SetActive(newPlayer.IsMasterClient);
        if (row.playerName)
            row.playerName.color = newPlayer.IsMasterClient ? row.playerColorGold : row.playerColorDefault;
        var level = AudioLevels.GetPlayerLevel(newPlayer.UserId);
        row.slider?.SetValueWithoutNotify(level);
        if (row.bar)
            row.bar.color = row.barGradient.Evaluate(level);
        if (row.percent)
            row.percent.text = Mathf.RoundToInt(level * 200f).ToString() + "%";
        row.m_PlayerUI?.Initialize(newPlayer);
        return true;
    }

    public static void RememberBinding(AudioLevelSlider row, Photon.Realtime.Player player)
    {
        if (!IsEnabled || !row)
            return;
        var binding = row.GetComponent<PauseMenuPlayerRowBinding>() ?? row.gameObject.AddComponent<PauseMenuPlayerRowBinding>();
        // When a row is cleared and its binding asks for it, the row's PlayerUI is reset before
        // the empty binding is stored.
        if (player == null && binding.NeedsInactiveRelease)
            ReleaseInactivePlayerUi(row.m_PlayerUI);
        binding.Remember(player);
    }

    internal static void RefreshKickControl(AudioLevelSlider row)
    {
        if (!row)
            return;
        // Inactive children are included because the button may have been hidden by the visibility
        // rule.
        var kickButton = row.GetComponentInChildren<Peak.UI.KickButton>(true);
        if (!kickButton)
            return;

        // Repeat calls are cheap because the Init patch skips initialised buttons.
        kickButton.Init();
        RefreshKickVisibility(row, kickButton.MyButton);
    }

    internal static void RefreshKickVisibility(AudioLevelSlider row, Button button)
    {
        if (!button)
            return;
        var remotePlayer = row ? row.player : null;
        // Visible only for a remote player while this client is host in a room.
        var visible = remotePlayer != null && !remotePlayer.IsLocal && PhotonNetwork.InRoom && Session.IsHost;
        // Short-circuiting keeps the null player from being read; interactable also needs the
        // actor to be known to PlayerHandler.
        button.interactable = visible && PlayerHandler.TryGetPlayer(remotePlayer.ActorNumber, out _);
        // Activation is only touched when it changes.
        if (button.gameObject.activeSelf != visible)
            button.gameObject.SetActive(visible);
    }

    private static void ReleaseInactivePlayerUi(PlayerUI playerUi)
    {
        if (!playerUi)
            return;
        try
        {
            ResetPlayerUiMethod?.Invoke(playerUi, null);
            // If the reset or the field write throws, the PlayerUI is removed through its handler
            // instead.
            PlayerUiPlayerField?.SetValue(playerUi, null);
        }
        catch
        {
            PlayerUIHandler.TryRemovePlayerUI(playerUi);
        }
    }

    private static void BindSteamProfileClick(AudioLevelSlider row)
    {
        var target = row.m_PlayerUI?.playerAvatar;
        if (!target)
            return;
        // The handler is added once to the avatar and rebound to the current row on every refresh.
        var click = target.GetComponent<PauseMenuSteamProfileClick>() ?? target.gameObject.AddComponent<PauseMenuSteamProfileClick>();
        click.Bind(row, target);
    }

    private static void Restore(AudioLevels levels)
    {
        if (!levels)
            return;
        // The flag is not changed here; only the layout, row scaling and click handlers are
        // undone.
        levels.GetComponent<PauseMenuPlayerListState>()?.Restore();
        if (levels.sliders == null)
            return;
        foreach (var row in levels.sliders)
            if (row)
            {
                row.GetComponent<PauseMenuPlayerRowScale>()?.Restore();
                row.m_PlayerUI?.playerAvatar?.GetComponent<PauseMenuSteamProfileClick>()?.Restore();
            }
    }
}
