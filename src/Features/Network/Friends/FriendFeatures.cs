/*
 * Menu features for a Steam friend and for the friends list. The lobby buttons capture a lobby ID
 * when they are constructed, so each instance belongs to one friend's lobby. The other buttons
 * read FriendsDirectory.SelectedFriend when pressed. Notes are loaded from and saved to
 * FriendNoteStore by Steam ID, and the search field writes FriendsDirectory.SearchText.
 */
using System.Globalization;
using TelvaRen.Core;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Network.Friends;

public class CopyFriendLobbyId : ButtonFeature
{
    /// <summary>
    /// Fixed at construction; 0 is treated as no joinable lobby.
    /// </summary>
    private readonly ulong _lobbyId;

    public CopyFriendLobbyId(ulong lobbyId)
    {
        _lobbyId = lobbyId;
        Name = "Copy Lobby ID";
        Description = "Copies the selected Steam friend's joinable lobby ID.";
        ButtonLabel = "Copy";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyFriendLobbyId";

    public override void Execute()
    {
        if (_lobbyId == 0)
        {
            NotificationSystem.Push("Lobby ID", "No joinable lobby ID was available.", NotificationKind.Warning);
            return;
        }

        GUIUtility.systemCopyBuffer = _lobbyId.ToString(CultureInfo.InvariantCulture);
        // The notification shows the text just put on the clipboard.
        NotificationSystem.Push("Lobby ID Copied", GUIUtility.systemCopyBuffer, NotificationKind.Success);
    }
}

public class CopyFriendSteamId : ButtonFeature
{
    public CopyFriendSteamId()
    {
        Name = "Copy Steam ID";
        Description = "Copies the selected Steam friend's Steam ID.";
        ButtonLabel = "Copy";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyFriendSteamId";

    public override void Execute()
    {
        // Reads the selected friend at the moment the button is pressed.
        var selected = FriendsDirectory.SelectedFriend;
        GUIUtility.systemCopyBuffer = selected.SteamId.ToString(CultureInfo.InvariantCulture);
        NotificationSystem.Push("Steam ID Copied", GUIUtility.systemCopyBuffer, NotificationKind.Success);
    }
}

public class InviteFriendToLobby : ButtonFeature
{
    public InviteFriendToLobby()
    {
        Name = "Invite Friend";
        Description = "Sends the selected Steam friend an invite to your current lobby.";
        ButtonLabel = "Invite";
    }

    public override string KeybindId => "TelvaRen.Features.Player.InviteFriendToLobby";

    public override void Execute()
    {
        // A false result gives a single warning that covers both a missing lobby and a rejected
        // invite.
        if (SteamPlayerActions.InviteToCurrentLobby(FriendsDirectory.SelectedFriend.SteamId))
        {
            NotificationSystem.Push("Steam Invite", "Invite sent.", NotificationKind.Success);
            return;
        }

        NotificationSystem.Push(
            "Steam Invite Failed",
            "No active Steam lobby or Steam rejected the invite.",
            NotificationKind.Warning);
    }
}

public class JoinFriendGame : ButtonFeature
{
    private readonly ulong _lobbyId;

    public JoinFriendGame(ulong lobbyId)
    {
        _lobbyId = lobbyId;
        Name = "Join Friend Game";
        Description = "Joins this friend's current PEAK Steam lobby.";
        ButtonLabel = "Join";
    }

    public override string KeybindId => "TelvaRen.Features.Player.JoinFriendGame";

    public override void Execute()
    {
        // Success shows no notification; only a false result from JoinLobby warns.
        if (!SteamPlayerActions.JoinLobby(_lobbyId))
        {
            NotificationSystem.Push(
                "Steam Join Failed",
                "Friend lobby join was not available.",
                NotificationKind.Warning);
        }
    }
}

internal sealed class SetFriendNote : TextFeature
{
    /// <summary>
    /// Stays false while the constructor runs, so loading the saved note through SetText never
    /// writes it back to FriendNoteStore.
    /// </summary>
    private readonly bool _initialized;
    private readonly ulong _steamId;

    public SetFriendNote(ulong steamId)
    {
        _steamId = steamId;
        Name = "Note";
        Description = "Personal note for this Steam friend. Saved locally.";
        MaxLength = 200;
        EmptyDisplayText = "Add a note...";
        string saved = FriendNoteStore.Get(steamId);
        // When no note is saved, the text stays empty and the "Add a note..." placeholder shows.
        if (!string.IsNullOrEmpty(saved))
            SetText(saved);
        _initialized = true;
    }

    public override string KeybindId => "TelvaRen.Features.Player.SetFriendNote";

    protected override void OnTextChanged(string newValue)
    {
        if (!_initialized)
            return;
        // Every change is saved, including an empty one.
        FriendNoteStore.Set(_steamId, newValue);
    }
}

public class OpenFriendSteamProfile : ButtonFeature
{
    public OpenFriendSteamProfile()
    {
        Name = "Open Steam Profile";
        Description = "Opens the selected Steam friend's profile.";
        ButtonLabel = "Open";
    }

    public override string KeybindId => "TelvaRen.Features.Player.OpenFriendSteamProfile";

    public override void Execute()
    {
        // The result of OpenProfile is not checked, and no notification is shown either way.
        SteamPlayerActions.OpenProfile(FriendsDirectory.SelectedFriend.SteamId);
    }
}

internal sealed class FriendsSearch : TextFeature
{
    public FriendsSearch()
    {
        Name = "Search";
        Description = "Filter Steam friends by name, Steam ID, or joinable lobby ID.";
        EmptyDisplayText = "All friends";
        MaxLength = 64;
    }

    public override string KeybindId => "TelvaRen.Features.Player.FriendsSearch";
    public override bool RefreshRowsWhileEditing => true;

    protected override void OnTextChanged(string newValue)
    {
        // Null is stored as an empty string, which shows "All friends".
        FriendsDirectory.SearchText = newValue ?? string.Empty;
    }
}
