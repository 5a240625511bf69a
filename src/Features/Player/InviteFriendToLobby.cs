/*
 * Defines menu actions that act on a Steam friend. Most buttons read
 * FriendsDirectory.SelectedFriend when clicked, while the lobby-ID buttons and the note field
 * capture their lobby or Steam ID when built. Buttons report their outcome through
 * NotificationSystem, and the search field pushes its text into FriendsDirectory.SearchText for
 * filtering.
 */
using TelvaRen.Core;
using TelvaRen.Runtime.Player;
using TelvaRen.UI;

namespace TelvaRen.Features.Player
{
    public class InviteFriendToLobby : ButtonFeature
    {
        public InviteFriendToLobby()
        {
            Name = "Invite Friend";
            Description = "Sends the selected Steam friend an invite to your current lobby.";
            ButtonLabel = "Invite";
        }

        public override void Execute()
        {
            // A false result from InviteToCurrentLobby leads to one warning that covers both "no
            // lobby" and a Steam refusal.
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

    public class OpenFriendSteamProfile : ButtonFeature
    {
        public OpenFriendSteamProfile()
        {
            Name = "Open Steam Profile";
            Description = "Opens the selected Steam friend's profile.";
            ButtonLabel = "Open";
        }

        public override void Execute()
        {
            // OpenProfile's result is not checked, so this button never reports failure.
            SteamPlayerActions.OpenProfile(FriendsDirectory.SelectedFriend.SteamId);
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

        public override void Execute()
        {
            SteamPlayerActions.SteamFriendInfo friend = FriendsDirectory.SelectedFriend;
            // Invariant culture keeps the ID as plain digits with no group separators; the
            // clipboard text is then echoed in the notification.
            UnityEngine.GUIUtility.systemCopyBuffer = friend.SteamId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            NotificationSystem.Push("Steam ID Copied", UnityEngine.GUIUtility.systemCopyBuffer, NotificationKind.Success);
        }
    }

    public class CopyFriendLobbyId : ButtonFeature
    {
        /// <summary>
        /// Captured at construction; 0 means no joinable lobby was known, and Execute then only
        /// warns.
        /// </summary>
        private readonly ulong _lobbyId;

        public CopyFriendLobbyId(ulong lobbyId)
        {
            _lobbyId = lobbyId;
            Name = "Copy Lobby ID";
            Description = "Copies the selected Steam friend's joinable lobby ID.";
            ButtonLabel = "Copy";
        }

        public override void Execute()
        {
            if (_lobbyId == 0)
            {
                NotificationSystem.Push("Lobby ID", "No joinable lobby ID was available.", NotificationKind.Warning);
                return;
            }

            UnityEngine.GUIUtility.systemCopyBuffer = _lobbyId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            NotificationSystem.Push("Lobby ID Copied", UnityEngine.GUIUtility.systemCopyBuffer, NotificationKind.Success);
        }
    }

    public class JoinFriendGame : ButtonFeature
    {
        /// <summary>
        /// Fixed at construction; Execute passes it straight to JoinLobby and warns only when that
        /// returns false, staying silent on success.
        /// </summary>
        private readonly ulong _lobbyId;

        public JoinFriendGame(ulong lobbyId)
        {
            _lobbyId = lobbyId;
            Name = "Join Friend Game";
            Description = "Joins this friend's current PEAK Steam lobby.";
            ButtonLabel = "Join";
        }

        public override void Execute()
        {
            if (!SteamPlayerActions.JoinLobby(_lobbyId))
            {
                NotificationSystem.Push("Steam Join Failed", "Friend lobby join was not available.", NotificationKind.Warning);
            }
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

        /// <summary>
        /// Rows are refreshed on each keystroke, so the friend list filters as the user types.
        /// </summary>
        public override bool RefreshRowsWhileEditing => true;

        protected override void OnTextChanged(string newValue)
        {
            // A null text is stored as empty, so the filter never sees null.
            FriendsDirectory.SearchText = newValue ?? string.Empty;
        }
    }

    internal sealed class SetFriendNote : TextFeature
    {
        /// <summary>
        /// False while the constructor loads the saved note, so SetText there does not write the
        /// same note back to FriendNoteStore.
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

            string existing = FriendNoteStore.Get(steamId);
            // A missing or empty note leaves the field showing EmptyDisplayText.
            if (!string.IsNullOrEmpty(existing))
                SetText(existing);

            _initialized = true;
        }

        protected override void OnTextChanged(string newValue)
        {
            if (!_initialized)
                return;
            // Each edit is saved immediately, keyed by the Steam ID captured at construction.
            FriendNoteStore.Set(_steamId, newValue);
        }
    }
}
