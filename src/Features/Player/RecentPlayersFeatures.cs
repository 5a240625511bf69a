/*
 * Menu actions for the recent-players list, all driven by the record in
 * RecentPlayersDirectory.SelectedRecentPlayer. A search box and a sort selector write the
 * directory's shared filter and sort state. The buttons change RecentPlayersStore (remove one,
 * clear all), pass a Steam ID or lobby ID to SteamPlayerActions (add friend, invite, profile,
 * join), or copy a field to the clipboard. Copy actions derive from CopyRecentPlayerValue and
 * supply only a label and a ResolveValue that returns empty text when nothing is saved. Lobby
 * lookups prefer the live lobby Steam reports for the player and fall back to the lobby saved when
 * the player was seen, and an id of 0 always means none is known.
 */
namespace TelvaRen.Features.Player
{
    using TelvaRen.Core;
    using TelvaRen.Runtime.Player;
    using TelvaRen.UI;
    using System;
    using System.Globalization;
    using UnityEngine;

    /// <summary>
    /// Same shape as the blacklist search, but writes RecentPlayersDirectory.SearchText.
    /// </summary>
    internal sealed class RecentPlayersSearch : TextFeature
    {
        public RecentPlayersSearch()
        {
            Name = "Search";
            Description = "Filter recent players by name, Steam ID, Photon user ID, actor, room, flags, or note.";
            EmptyDisplayText = "All recent players";
            MaxLength = 64;
        }

        public override bool RefreshRowsWhileEditing => true;

        protected override void OnTextChanged(string newValue)
        {
            RecentPlayersDirectory.SearchText = newValue ?? string.Empty;
        }
    }

    public class RecentPlayersSortBy : NumberFeature
    {
        public RecentPlayersSortBy()
        {
            Name = "Sort By";
            Description = "Changes the order of saved recent players.";
            Min = 0f;
            Max = SortNames.Length - 1;
            // The enum is cast straight to the selector value, so SortNames below is indexed by
            // the enum's numeric value, with Last Seen at index 0.
            Value = (int)RecentPlayersDirectory.SortMode;
            Step = 1f;
            Decimals = 0;
        }

        public override bool AllowTextInput => false;

        public override string GetDisplayValue()
        {
            // Rounded and clamped before indexing: 0.4 rounds to 0 and shows "Last Seen", and -3
            // clamps to 0 as well.
            int index = Mathf.Clamp(Mathf.RoundToInt(Value), 0, SortNames.Length - 1);
            return SortNames[index];
        }

        protected override void OnValueChanged(float newValue)
        {
            // Rounds and clamps to 0..5 before casting, so the stored mode always stays within the
            // named range.
            RecentPlayersDirectory.SortMode = (RecentPlayersSortMode)Mathf.Clamp(Mathf.RoundToInt(newValue), 0, SortNames.Length - 1);
        }

        /// <summary>
        /// Order must match RecentPlayersSortMode's numeric values because OnValueChanged casts the
        /// index directly; the blacklist selector instead maps names explicitly, which is why the
        /// two lists are ordered differently.
        /// </summary>
        private static readonly string[] SortNames =
        {
            "Last Seen", "Name", "First Seen", "Seen Count", "Region", "Online"
        };
    }

    public class RemoveRecentPlayer : ButtonFeature
    {
        public RemoveRecentPlayer()
        {
            Name = "Remove Recent Player";
            Description = "Removes the selected recent player from the saved JSON list.";
            ButtonLabel = "Remove";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = RecentPlayersDirectory.SelectedRecentPlayer;
            if (selected == null)
            {
                return;
            }

            // Notifies only when the store actually removed the Id; the selection itself is left
            // as it is.
            if (RecentPlayersStore.Remove(selected.Id))
            {
                NotificationSystem.Push("Recent Player Removed", selected.DisplayName, NotificationKind.Success);
            }
        }
    }

    public class AddRecentPlayerOnSteam : ButtonFeature
    {
        public AddRecentPlayerOnSteam()
        {
            Name = "Add On Steam";
            Description = "Opens Steam's add-friend prompt for the selected recent player.";
            ButtonLabel = "Add";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = RecentPlayersDirectory.SelectedRecentPlayer;
            // A SteamId of 0 marks a record with no Steam identity, so it is rejected before any
            // call to Steam.
            if (selected == null || selected.SteamId == 0)
            {
                NotificationSystem.Push("Recent Players", "No Steam ID saved for this player.", NotificationKind.Warning);
                return;
            }

            // A false result means the overlay prompt could not be shown, and it becomes a warning
            // rather than a silent no-op.
            if (!SteamPlayerActions.OpenAddFriend(selected.SteamId))
            {
                NotificationSystem.Push(
                    "Add On Steam",
                    "Steam overlay add-friend prompt was not available.",
                    NotificationKind.Warning);
            }
        }
    }

    public class ClearRecentPlayers : ButtonFeature
    {
        public ClearRecentPlayers()
        {
            Name = "Clear Recent Players";
            Description = "Removes every saved recent player from recent_players.json.";
            ButtonLabel = "Clear";
        }

        public override void Execute()
        {
            // The selection is cleared after the store, so later buttons return early instead of
            // acting on a record that is no longer saved.
            RecentPlayersStore.Clear();
            RecentPlayersDirectory.SelectedRecentPlayer = null;
            NotificationSystem.Push("Recent Players Cleared", string.Empty, NotificationKind.Success);
        }
    }

    public class CopyRecentPlayerName : CopyRecentPlayerValue
    {
        public CopyRecentPlayerName()
        {
            Name = "Copy Name";
            Description = "Copies the selected recent player's display name to the clipboard.";
        }

        protected override string ValueLabel => "name";

        protected override string ResolveValue(RecentPlayerRecord record)
        {
            return record.DisplayName;
        }
    }

    public class CopyRecentPlayerRoomName : CopyRecentPlayerValue
    {
        public CopyRecentPlayerRoomName()
        {
            Name = "Copy Room ID";
            Description =
                "Copies the Photon room name this player was last seen in. " +
                "That name is the room's real id — it is never published in Steam lobby data.";
        }

        protected override string ValueLabel => "room ID";

        protected override string ResolveValue(RecentPlayerRecord record)
        {
            // Returns the saved Photon room name as it is, with no live lookup.
            return record.RoomName;
        }
    }

    public class CopyRecentPlayerLobbyId : CopyRecentPlayerValue
    {
        public CopyRecentPlayerLobbyId()
        {
            Name = "Copy Lobby ID";
            Description = "Copies the Steam lobby ID this player was last seen in, preferring their live joinable lobby when Steam reports one.";
        }

        protected override string ValueLabel => "lobby ID";

        protected override string ResolveValue(RecentPlayerRecord record)
        {
            // A lobby id of 0 becomes empty text instead of "0"; other ids are formatted with the
            // invariant culture, so the text is the same on every locale.
            ulong lobby = ResolveLobbyId(record);
            return lobby != 0 ? lobby.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// The player's own joinable lobby wins over the snapshot taken at sighting time.
        /// Falls back to the saved id so an offline player still yields something useful.
        /// </summary>
        internal static ulong ResolveLobbyId(RecentPlayerRecord record)
        {
            // The live lookup runs only for players with a Steam ID and is used only when it
            // succeeds with a nonzero id. Otherwise the saved SteamLobbyId is returned, which is
            // itself 0 when none was recorded. Example: saved id 5 and a live lookup that returns
            // true with 0 gives 5.
            if (record.SteamId != 0 &&
                SteamPlayerActions.TryGetJoinableGameLobby(record.SteamId, out ulong live) &&
                live != 0)
            {
                return live;
            }

            return record.SteamLobbyId;
        }
    }

    public class CopyRecentPlayerJoinLink : CopyRecentPlayerValue
    {
        public CopyRecentPlayerJoinLink()
        {
            Name = "Copy Join Link";
            Description = "Copies a steam://joinlobby link for the lobby this player is in.";
        }

        protected override string ValueLabel => "join link";

        protected override string ResolveValue(RecentPlayerRecord record)
        {
            // Uses the same live-then-saved rule as Copy Lobby ID and yields empty text when
            // neither source gives a lobby, so no link is ever built for id 0.
            ulong lobby = CopyRecentPlayerLobbyId.ResolveLobbyId(record);
            return lobby == 0 ? string.Empty : SteamPlayerActions.BuildLobbyJoinLink(lobby, record.SteamId);
        }
    }

    public class CopyRecentPlayerPhotonId : CopyRecentPlayerValue
    {
        public CopyRecentPlayerPhotonId()
        {
            Name = "Copy Photon ID";
            Description =
                "Copies the Photon user ID this player presented. PEAK uses the Steam ID as the Photon user ID, " +
                "so a mismatch between the two is itself worth noticing.";
        }

        protected override string ValueLabel => "Photon ID";

        protected override string ResolveValue(RecentPlayerRecord record)
        {
            return record.PhotonUserId;
        }
    }

    public class CopyRecentPlayerDetails : CopyRecentPlayerValue
    {
        public CopyRecentPlayerDetails()
        {
            Name = "Copy All Details";
            Description = "Copies every saved field for this player as a single block of text.";
        }

        protected override string ValueLabel => "details";

        protected override string ResolveValue(RecentPlayerRecord record)
        {
            // Line returns null for a blank value. The numeric fields pass null for 0, TimesSeen
            // also passes null for negatives, and the spoof flag gives "yes" only when it is set,
            // so unsaved fields drop out of the block.
            var lines = new System.Collections.Generic.List<string>
            {
                Line("Name", record.DisplayName),
                Line("Steam ID", record.SteamId == 0 ? null : record.SteamId.ToString(CultureInfo.InvariantCulture)),
                Line("Photon ID", record.PhotonUserId),
                Line("Actor", record.ActorText),
                Line("Room ID", record.RoomName),
                Line("Lobby ID", record.SteamLobbyId == 0 ? null : record.SteamLobbyId.ToString(CultureInfo.InvariantCulture)),
                Line("Region", record.Region),
                Line("Flags", record.ModFlags),
                Line("Name Spoof", record.SpoofedName ? "yes" : null),
                Line("First Seen", record.FirstSeenUtc),
                Line("Last Seen", record.LastSeenUtc),
                Line("Times Seen", record.TimesSeen <= 0 ? null : record.TimesSeen.ToString(CultureInfo.InvariantCulture)),
                Line("Note", record.Note)
            };

            // Joins the remaining lines with single newlines and no trailing one. A record holding
            // only the name Ann and the note "  hi " gives the two lines "Name: Ann" and "Note:
            // hi", and a record with nothing saved gives an empty string.
            var builder = new System.Text.StringBuilder();
            foreach (string text in lines)
            {
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }
                builder.Append(text);
            }

            return builder.ToString();
        }

        private static string Line(string label, string value)
        {
            // Values that are only whitespace count as blank, and kept values are trimmed, so
            // stray spaces never reach the copied text.
            return string.IsNullOrWhiteSpace(value) ? null : label + ": " + value.Trim();
        }
    }

    /// <summary>
    /// Writes GUIUtility.systemCopyBuffer itself instead of going through CopyRecentPlayerValue,
    /// and warns when SteamId is 0.
    /// </summary>
    public class CopyRecentPlayerSteamId : ButtonFeature
    {
        public CopyRecentPlayerSteamId()
        {
            Name = "Copy Steam ID";
            Description = "Copies the selected recent player's Steam ID to the clipboard.";
            ButtonLabel = "Copy";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = RecentPlayersDirectory.SelectedRecentPlayer;
            if (selected == null || selected.SteamId == 0)
            {
                NotificationSystem.Push("Recent Players", "No Steam ID saved for this player.", NotificationKind.Warning);
                return;
            }

            GUIUtility.systemCopyBuffer = selected.SteamId.ToString(CultureInfo.InvariantCulture);
            NotificationSystem.Push("Steam ID Copied", selected.DisplayName, NotificationKind.Success);
        }
    }

    public class InviteRecentPlayerToLobby : ButtonFeature
    {
        public InviteRecentPlayerToLobby()
        {
            Name = "Invite To Lobby";
            Description = "Sends the selected recent Steam player an invite to your current lobby.";
            ButtonLabel = "Invite";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = RecentPlayersDirectory.SelectedRecentPlayer;
            if (selected == null || selected.SteamId == 0)
            {
                NotificationSystem.Push("Recent Players", "No Steam ID saved for this player.", NotificationKind.Warning);
                return;
            }

            // A false result gets one warning whose text covers both a missing current lobby and a
            // refused invite.
            if (SteamPlayerActions.InviteToCurrentLobby(selected.SteamId))
            {
                NotificationSystem.Push("Invite Sent", selected.DisplayName, NotificationKind.Success);
            }
            else
            {
                NotificationSystem.Push(
                    "Invite Failed",
                    "No active Steam lobby or Steam rejected the invite.",
                    NotificationKind.Warning);
            }
        }
    }

    public class JoinRecentPlayerGame : ButtonFeature
    {
        /// <summary>
        /// The lobby id known when this button was built; Execute falls back to it only when no
        /// live lookup for the selected player succeeds.
        /// </summary>
        private readonly ulong _lobbyId;

        public JoinRecentPlayerGame(ulong lobbyId)
        {
            _lobbyId = lobbyId;
            Name = "Join Game";
            Description = "Attempts to join the live Steam lobby currently reported for this recent player.";
            ButtonLabel = "Join";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = RecentPlayersDirectory.SelectedRecentPlayer;
            ulong lobby = _lobbyId;
            // A successful live lookup replaces the stored id, and the result is what gets checked
            // for 0 below. When nothing is selected or the record has no Steam ID, the
            // constructor's id is used as it is.
            if (selected != null && selected.SteamId != 0 &&
                SteamPlayerActions.TryGetJoinableGameLobby(selected.SteamId, out ulong live))
            {
                lobby = live;
            }

            // A value of 0 means neither source produced a lobby, so no join is attempted with it.
            if (lobby == 0)
            {
                NotificationSystem.Push(
                    "Recent Players",
                    "Steam no longer reports a joinable PEAK lobby for this player.",
                    NotificationKind.Warning);
                return;
            }

            // A false result from JoinLobby is reported as the join API being unavailable.
            if (!SteamPlayerActions.JoinLobby(lobby))
            {
                NotificationSystem.Push("Join Failed", "Steam lobby join API was not available.", NotificationKind.Warning);
            }
        }
    }

    public class JoinRecentPlayerLobby : ButtonFeature
    {
        public JoinRecentPlayerLobby()
        {
            Name = "Join Saved Lobby";
            Description = "Attempts to join the Steam lobby saved when this player was last seen.";
            ButtonLabel = "Join";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = RecentPlayersDirectory.SelectedRecentPlayer;
            // Uses only the saved SteamLobbyId and never a live lookup, unlike Join Game.
            if (selected == null || selected.SteamLobbyId == 0)
            {
                NotificationSystem.Push("Recent Players", "No Steam lobby was saved for this player.", NotificationKind.Warning);
                return;
            }

            if (!SteamPlayerActions.JoinLobby(selected.SteamLobbyId))
            {
                NotificationSystem.Push("Join Failed", "Steam lobby join API was not available.", NotificationKind.Warning);
            }
        }
    }

    public class OpenRecentPlayerSteamProfile : ButtonFeature
    {
        public OpenRecentPlayerSteamProfile()
        {
            Name = "Open Steam Profile";
            Description = "Opens the selected recent player's Steam profile.";
            ButtonLabel = "Open";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = RecentPlayersDirectory.SelectedRecentPlayer;
            if (selected == null || selected.SteamId == 0)
            {
                NotificationSystem.Push("Recent Players", "No Steam ID saved for this player.", NotificationKind.Warning);
                return;
            }

            if (!SteamPlayerActions.OpenProfile(selected.SteamId))
            {
                NotificationSystem.Push(
                    "Steam Profile",
                    "Steam overlay/profile URL was not available.",
                    NotificationKind.Warning);
            }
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

        public override void Execute()
        {
            // Same flow as Open Steam Profile, but reads the blacklist view's selection and titles
            // its warning "Blacklist".
            RecentPlayerRecord selected = PlayerBlacklistDirectory.SelectedBlacklistedPlayer;
            if (selected == null || selected.SteamId == 0)
            {
                NotificationSystem.Push("Blacklist", "No Steam ID saved for this player.", NotificationKind.Warning);
                return;
            }

            if (!SteamPlayerActions.OpenProfile(selected.SteamId))
            {
                NotificationSystem.Push(
                    "Steam Profile",
                    "Steam overlay/profile URL was not available.",
                    NotificationKind.Warning);
            }
        }
    }
}
