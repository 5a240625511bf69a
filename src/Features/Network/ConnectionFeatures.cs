/*
 * Menu buttons for the Network section: leave, rejoin, copy a join link, and join by a pasted
 * link, lobby ID or room code. The Lobby Link text row stores its trimmed text in
 * CharacterActionRuntime.JoinLobbyLink on every edit, and Join Lobby reads that value when it is
 * pressed. It tries a Steam lobby ID first, then a room code with a known Steam lobby, and finally
 * a direct room-code join. Each Execute reports its outcome through NotificationSystem.Push.
 */
using System.Globalization;
using TelvaRen.Core;
using TelvaRen.Features.Menus;
using TelvaRen.Runtime.Network;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Features.Network;

public class LeaveLobby : ButtonFeature
{
    public LeaveLobby()
    {
        Name = "Leave Lobby";
        Description = "Leave the current room and Steam lobby and return to the main menu.";
        ButtonLabel = "Leave";
    }

    public override void Execute()
    {
        // Counts as being in a lobby if either a Photon room or a Steam lobby ID is present. Only
        // when neither is found does it report and stop.
        if (!PhotonNetwork.InRoom && !SteamPlayerActions.TryGetCurrentLobbyId(out _))
        {
            NotificationSystem.Push("Leave Lobby", "You are not in a lobby.", NotificationKind.Info);
            return;
        }

        // The game's own leave closes the room and the Steam lobby together.
        global::Player.LeaveCurrentGame();
        NotificationSystem.Push("Leave Lobby", "Left the lobby.", NotificationKind.Info);
    }
}

public class RejoinLobby : ButtonFeature
{
    public RejoinLobby()
    {
        Name = "Rejoin Lobby";
        Description = "Leave and join the current Steam lobby again.";
        ButtonLabel = "Rejoin";
    }

    public override void Execute()
    {
        bool started = SteamPlayerActions.RejoinCurrentLobby(out string message);
        // RejoinCurrentLobby supplies the message text for both outcomes. Only the notification
        // kind depends on whether the rejoin started.
        NotificationSystem.Push("Rejoin Lobby", message, started ? NotificationKind.Success : NotificationKind.Warning);
    }
}

public class CopyLobbyJoinLink : ButtonFeature
{
    public CopyLobbyJoinLink()
    {
        Name = "Copy Join Link";
        Description = "Copy a steam://joinlobby link to the current lobby, for friends to paste or open.";
        ButtonLabel = "Copy";
    }

    public override void Execute()
    {
        if (!SteamPlayerActions.TryGetCurrentLobbyId(out ulong lobbyId))
        {
            NotificationSystem.Push("Copy Join Link", "Current Steam lobby could not be resolved.", NotificationKind.Warning);
            return;
        }

        // The link names the local Steam user as the inviter; without one it carries 0.
        SteamPlayerActions.TryGetLocalSteamId(out ulong steamId);
        // Overwrites the system clipboard through Unity. The steamId may be 0 when
        // TryGetLocalSteamId fails, because its return value is ignored.
        GUIUtility.systemCopyBuffer = SteamPlayerActions.BuildLobbyJoinLink(lobbyId, steamId);
        // InvariantCulture prints the 64-bit ID as plain digits with no culture-specific
        // formatting.
        NotificationSystem.Push("Join Link Copied", "Lobby " + lobbyId.ToString(CultureInfo.InvariantCulture), NotificationKind.Success);
    }
}

/// <summary>
/// The pasted Steam lobby link, lobby ID or room code. Kept for the session only; the info panel
/// below reads it as it is typed.
/// </summary>
public class JoinLobbyLinkValue : TextFeature, ITransientFeature
{
    public JoinLobbyLinkValue()
    {
        Name = "Lobby Link";
        Description = "Paste a steam://joinlobby link, a Steam lobby ID or a room code.";
        EmptyDisplayText = "Paste link";
        // Pasted text longer than 256 characters is cut by the text row, which is enough for a
        // link or an ID.
        MaxLength = 256;
        // Seeds the row from the session value, so a rebuilt row shows what was pasted before.
        SetText(CharacterActionRuntime.JoinLobbyLink);
    }

    /// <summary>
    /// Rows are rebuilt while typing, so the info panel that reads JoinLobbyLink updates on each
    /// keystroke.
    /// </summary>
    public override bool RefreshRowsWhileEditing => true;

    /// <summary>
    /// A null edit becomes an empty string, and whitespace is trimmed so a paste with a trailing
    /// space still parses.
    /// </summary>
    protected override void OnTextChanged(string newValue) => CharacterActionRuntime.JoinLobbyLink = newValue?.Trim() ?? string.Empty;
}

public class JoinFromSteamLink : ButtonFeature
{
    public JoinFromSteamLink()
    {
        Name = "Join Lobby";
        Description = "Join the lobby of the pasted link, lobby ID or room code.";
        ButtonLabel = "Join";
    }

    public override void Execute()
    {
        // Trimmed again because the property is public and may be set somewhere other than this
        // row.
        string link = CharacterActionRuntime.JoinLobbyLink?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(link))
        {
            NotificationSystem.Push("Steam Join Link", "Paste a lobby link, lobby ID, or room code first.", NotificationKind.Warning);
            return;
        }

        // A link or lobby ID wins; a room code joins its known Steam lobby, else the room itself.
        if (SteamPlayerActions.TryParseLobbyId(link, out ulong lobbyId)
            || (RoomCodeJoinRuntime.TryNormalize(link, out string code) && RoomCodeLobbyDirectory.TryGetLobby(code, out lobbyId)))
        {
            // JoinLobby returns false when the join cannot start, and nothing is retried.
            if (SteamPlayerActions.JoinLobby(lobbyId))
                NotificationSystem.Push("Steam Join Link", "Joining lobby " + lobbyId.ToString(CultureInfo.InvariantCulture) + "...", NotificationKind.Info);
            else
                NotificationSystem.Push("Steam Join Link", "The lobby join could not start. Wait for any current join, loading screen, or network recovery to finish.", NotificationKind.Warning);
            return;
        }

        // Reached when the text is not a lobby ID and either it is not a room code or that code
        // has no known lobby. Normalizing again picks out the second case, and the code joins the
        // room directly.
        if (RoomCodeJoinRuntime.TryNormalize(link, out code))
        {
            bool started = RoomCodeJoinRuntime.TryJoin(code, out string message);
            NotificationSystem.Push("Join Room Code", message, started ? NotificationKind.Info : NotificationKind.Warning);
            return;
        }

        // The text matched no lobby-ID or room-code form.
        NotificationSystem.Push("Invalid lobby link", "Enter a Steam link, lobby ID, or room code.", NotificationKind.Warning);
    }
}
