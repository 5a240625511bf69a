/*
 * Menu entries for the persistent blacklist: a search box and a sort selector that write into
 * PlayerBlacklistDirectory's shared filter state, and buttons that remove a player from
 * PlayerBlacklistStore. Each remove button reads the selected record from a directory, which is
 * either the blacklist view's selection or the recent-players view's selection. It returns
 * silently when nothing is selected and pushes a success notification only when the store reports
 * that something was removed.
 */
namespace TelvaRen.Features.Player
{
    using TelvaRen.Core;
    using TelvaRen.Runtime.Player;
    using TelvaRen.UI;
    using UnityEngine;

    /// <summary>
    /// Typing updates the shared blacklist filter directly; there is no separate apply step.
    /// </summary>
    internal sealed class PlayerBlacklistSearch : TextFeature
    {
        public PlayerBlacklistSearch()
        {
            Name = "Search";
            Description = "Filter blacklisted players by name, Steam ID, Photon user ID, actor, room, flags, or note.";
            EmptyDisplayText = "All blacklisted";
            MaxLength = 64;
        }

        public override bool RefreshRowsWhileEditing => true;

        protected override void OnTextChanged(string newValue)
        {
            // A null edit is stored as an empty string, so the directory's filter text is never
            // null.
            PlayerBlacklistDirectory.SearchText = newValue ?? string.Empty;
        }
    }

    public class PlayerBlacklistSortBy : NumberFeature
    {
        public PlayerBlacklistSortBy()
        {
            Name = "Sort By";
            Description = "Changes the order of saved blacklisted players.";
            Min = 0f;
            // Max is the last index of SortNames, so the selector has exactly one step per listed
            // name, from 0 to 5.
            Max = SortNames.Length - 1;
            // Starts from the directory's saved mode, translated through ToValue, so reopening the
            // menu shows the current order.
            Value = ToValue(PlayerBlacklistDirectory.SortMode);
            Step = 1f;
            Decimals = 0;
        }

        public override bool AllowTextInput => false;

        public override string GetDisplayValue()
        {
            // Value is a float, so it is rounded and clamped before indexing: 2.7 rounds to 3 and
            // shows "Seen Count", while 9 clamps to 5 and shows "Online".
            int index = Mathf.Clamp(Mathf.RoundToInt(Value), 0, SortNames.Length - 1);
            return SortNames[index];
        }

        protected override void OnValueChanged(float newValue)
        {
            // The same round-and-clamp keeps the index passed to FromValue inside 0..5, so the
            // mode written to the shared directory always has a listed name.
            PlayerBlacklistDirectory.SortMode = FromValue(Mathf.Clamp(Mathf.RoundToInt(newValue), 0, SortNames.Length - 1));
        }

        /// <summary>
        /// Maps by enum member rather than by numeric value, so this list's order, with Name first,
        /// does not depend on how RecentPlayersSortMode is numbered; Name and any unlisted mode
        /// give 0.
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
        /// Inverse of ToValue; index 0 and any unmatched index give Name.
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

        /// <summary>
        /// Position in this array is the selector index, so it must stay in step with the switch
        /// arms in ToValue and FromValue.
        /// </summary>
        private static readonly string[] SortNames =
        {
            "Name", "Last Seen", "First Seen", "Seen Count", "Region", "Online"
        };
    }

    /// <summary>
    /// Acts on the blacklist view's own selection, keyed by the blacklist record's Id.
    /// </summary>
    public class RemoveBlacklistedPlayer : ButtonFeature
    {
        public RemoveBlacklistedPlayer()
        {
            Name = "Remove From Blacklist";
            Description = "Removes this player from the persistent blacklist.";
            ButtonLabel = "Remove";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = PlayerBlacklistDirectory.SelectedBlacklistedPlayer;
            if (selected == null)
            {
                return;
            }

            // Only a successful removal is announced; an Id that is already gone produces no
            // message.
            if (PlayerBlacklistStore.Remove(selected.Id))
            {
                NotificationSystem.Push("Removed From Blacklist", selected.DisplayName, NotificationKind.Success);
            }
        }
    }

    /// <summary>
    /// Removes a player from the blacklist while working from the recent-players view, whose
    /// selected record comes from RecentPlayersDirectory.
    /// </summary>
    public class RemoveRecentPlayerFromBlacklist : ButtonFeature
    {
        public RemoveRecentPlayerFromBlacklist()
        {
            Name = "Remove From Blacklist";
            Description = "Removes the selected recent player from the persistent blacklist.";
            ButtonLabel = "Remove";
        }

        public override void Execute()
        {
            RecentPlayerRecord selected = RecentPlayersDirectory.SelectedRecentPlayer;
            if (selected == null)
            {
                return;
            }

            // When removal by Id finds nothing, RemoveIdentity is tried with the record's Steam
            // ID, Photon user ID, display name and actor text; the || short-circuit means that
            // second lookup runs only in that case.
            bool removed = PlayerBlacklistStore.Remove(selected.Id);
            removed = removed || PlayerBlacklistStore.RemoveIdentity(selected.SteamId, selected.PhotonUserId, selected.DisplayName, selected.ActorText);
            if (removed)
            {
                NotificationSystem.Push("Removed From Blacklist", selected.DisplayName, NotificationKind.Success);
            }
        }
    }
}
