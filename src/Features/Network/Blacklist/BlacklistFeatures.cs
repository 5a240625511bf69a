/*
 * Menu features for the saved player blacklist. The buttons act either on the whole
 * PlayerBlacklistStore or on PlayerBlacklistDirectory.SelectedBlacklistedPlayer, which they read
 * when pressed, and they report the outcome through NotificationSystem. The search field and the
 * sort slider write PlayerBlacklistDirectory.SearchText and SortMode. The sort slider maps a 0–5
 * index onto RecentPlayersSortMode through two switch tables that must stay in the same order as
 * SortNames.
 */
using System.Globalization;
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Network.Blacklist;

public class ClearPlayerBlacklist : ButtonFeature
{
    public ClearPlayerBlacklist()
    {
        Name = "Clear Blacklist";
        Description = "Removes every saved player from blacklisted_players.json.";
        ButtonLabel = "Clear";
    }

    public override string KeybindId => "TelvaRen.Features.Player.ClearPlayerBlacklist";

    public override void Execute()
    {
        // The selection is cleared after the store is emptied, because the selected record no
        // longer exists in the store.
        PlayerBlacklistStore.Clear();
        PlayerBlacklistDirectory.SelectedBlacklistedPlayer = null;
        NotificationSystem.Push("Blacklist Cleared", string.Empty, NotificationKind.Success);
    }
}

public class CopyBlacklistedPlayerSteamId : ButtonFeature
{
    public CopyBlacklistedPlayerSteamId()
    {
        Name = "Copy Steam ID";
        Description = "Copies this blacklisted player's Steam ID to the clipboard.";
        ButtonLabel = "Copy";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyBlacklistedPlayerSteamId";

    public override void Execute()
    {
        RecentPlayerRecord selected = PlayerBlacklistDirectory.SelectedBlacklistedPlayer;
        // A Steam ID of 0 counts as no saved ID and gives the same warning as having no selection.
        if (selected == null || selected.SteamId == 0)
        {
            NotificationSystem.Push("Blacklist", "No Steam ID saved for this player.", NotificationKind.Warning);
            return;
        }

        // Invariant culture makes the clipboard receive plain digits, whatever the locale.
        GUIUtility.systemCopyBuffer = selected.SteamId.ToString(CultureInfo.InvariantCulture);
        NotificationSystem.Push("Steam ID Copied", selected.DisplayName, NotificationKind.Success);
    }
}

public class OpenBlacklistedPlayerSteamProfile : ButtonFeature
{
    public OpenBlacklistedPlayerSteamProfile()
    {
        Name = "Open Steam Profile";
        Description = "Opens this blacklisted player's Steam profile.";
        ButtonLabel = "Open";
    }

    public override string KeybindId => "TelvaRen.Features.Player.OpenBlacklistedPlayerSteamProfile";

    public override void Execute()
    {
        RecentPlayerRecord selected = PlayerBlacklistDirectory.SelectedBlacklistedPlayer;
        if (selected == null || selected.SteamId == 0)
        {
            NotificationSystem.Push("Blacklist", "No Steam ID saved for this player.", NotificationKind.Warning);
            return;
        }
        // OpenProfile returning false is the only failure that gets reported; success is silent.
        if (!SteamPlayerActions.OpenProfile(selected.SteamId))
            NotificationSystem.Push("Steam Profile", "Steam overlay/profile URL was not available.", NotificationKind.Warning);
    }
}

public class RemoveBlacklistedPlayer : ButtonFeature
{
    public RemoveBlacklistedPlayer()
    {
        Name = "Remove From Blacklist";
        Description = "Removes this player from the persistent blacklist.";
        ButtonLabel = "Remove";
    }

    public override string KeybindId => "TelvaRen.Features.Player.RemoveBlacklistedPlayer";

    public override void Execute()
    {
        RecentPlayerRecord selected = PlayerBlacklistDirectory.SelectedBlacklistedPlayer;
        // A missing selection returns silently. The notification appears only when Remove reports
        // that an entry with that Id was actually removed.
        if (selected == null)
            return;
        if (PlayerBlacklistStore.Remove(selected.Id))
            NotificationSystem.Push("Removed From Blacklist", selected.DisplayName, NotificationKind.Success);
    }
}

internal sealed class PlayerBlacklistSearch : TextFeature
{
    public PlayerBlacklistSearch()
    {
        Name = "Search";
        Description =
            "Filter blacklisted players by name, Steam ID, Photon user ID, actor, room, flags, or note.";
        EmptyDisplayText = "All blacklisted";
        MaxLength = 64;
    }

    public override string KeybindId => "TelvaRen.Features.Player.PlayerBlacklistSearch";
    public override bool RefreshRowsWhileEditing => true;

    protected override void OnTextChanged(string newValue)
    {
        // A null value is stored as an empty string, which matches every entry and shows the "All
        // blacklisted" text.
        PlayerBlacklistDirectory.SearchText = newValue ?? string.Empty;
    }
}

public class PlayerBlacklistSortBy : TelvaRen.Core.NumberFeature
{
    /// <summary>
    /// The index in this array is the slider value, so the order must match ToValue and FromValue:
    /// 0 is Name through 5 is Online.
    /// </summary>
    private static readonly string[] SortNames =
    {
        "Name", "Last Seen", "First Seen", "Seen Count", "Region", "Online"
    };

    public PlayerBlacklistSortBy()
    {
        Name = "Sort By";
        Description = "Changes the order of saved blacklisted players.";
        Min = 0;
        // Max is derived from the array, here 5, so the slider cannot go past the last name.
        Max = SortNames.Length - 1;
        Value = ToValue(PlayerBlacklistDirectory.SortMode);
        Step = 1;
        Decimals = 0;
    }

    public override string KeybindId => "TelvaRen.Features.Player.PlayerBlacklistSortBy";
    public override bool AllowTextInput => false;

    public override string GetDisplayValue()
    {
        // The float value is rounded and clamped before indexing. For example, 2.4 gives index 2,
        // "First Seen", and an out-of-range value such as 7 gives index 5.
        int index = Mathf.Clamp(Mathf.RoundToInt(Value), 0, SortNames.Length - 1);
        return SortNames[index];
    }

    protected override void OnValueChanged(float newValue)
    {
        int index = Mathf.Clamp(Mathf.RoundToInt(newValue), 0, SortNames.Length - 1);
        PlayerBlacklistDirectory.SortMode = FromValue(index);
    }

    /// <summary>
    /// Name, and any mode not listed, maps to 0.
    /// </summary>
    private static float ToValue(RecentPlayersSortMode mode)
    {
        return mode switch
        {
            RecentPlayersSortMode.LastSeen => 1f,
            RecentPlayersSortMode.FirstSeen => 2f,
            RecentPlayersSortMode.SeenCount => 3f,
            RecentPlayersSortMode.Region => 4f,
            RecentPlayersSortMode.Online => 5f,
            _ => 0f
        };
    }

    /// <summary>
    /// Index 0, and anything not listed, falls back to Name.
    /// </summary>
    private static RecentPlayersSortMode FromValue(int index)
    {
        return index switch
        {
            1 => RecentPlayersSortMode.LastSeen,
            2 => RecentPlayersSortMode.FirstSeen,
            3 => RecentPlayersSortMode.SeenCount,
            4 => RecentPlayersSortMode.Region,
            5 => RecentPlayersSortMode.Online,
            _ => RecentPlayersSortMode.Name
        };
    }
}
