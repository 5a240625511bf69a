using System.Globalization;
using System.Text.RegularExpressions;
using TelvaRen.Runtime.Player;
using UnityEngine;

namespace TelvaRen.Runtime.Misc
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Fills who a chat message is from. The live room player is preferred over what the payload
    /// claims; the payload's name and user id are only fallbacks.
    /// </summary>
    internal static class ChatIdentity
    {
        private static readonly Color HostColor = new Color(0.18f, 0.36f, 0.88f, 1f);
        private static readonly Color FriendColor = new Color(0.22f, 0.50f, 0.90f, 1f);
        private static readonly Color DeadColor = new Color(0.55f, 0.42f, 0.42f, 1f);
        /// <summary>
        /// Any tag-like run between angle brackets, e.g. "&lt;color=red&gt;" or "&lt;/b&gt;".
        /// </summary>
        private static readonly Regex RichTextTag = new Regex("<[^<>]*>", RegexOptions.Compiled);

        public static void Resolve(ChatMessage message, Player sender, string fallbackName, string fallbackUserId, bool deadHint)
        {
            string name = sender != null && !string.IsNullOrWhiteSpace(sender.NickName) ? sender.NickName : fallbackName;
            // Names are plain text: markup in a nickname must not restyle the chat line.
            name = StripRichText(name).Trim();
            if (name.Length > ChatConfig.MaxSenderLength)
                name = name.Substring(0, ChatConfig.MaxSenderLength);
            message.DisplayName = name.Length == 0 ? "???" : name;

            message.SteamId = ResolveSteamId(sender, fallbackUserId);
            message.IsDead = deadHint || IsCharacterDead(sender);

            message.Tags.Clear();
            if (sender != null && sender.IsMasterClient)
                message.Tags.Add(new ChatTag { Text = "HOST", Color = HostColor });
            if (sender != null && !sender.IsLocal && message.SteamId != 0UL && SafeIsFriend(message.SteamId))
                message.Tags.Add(new ChatTag { Text = "FRIEND", Color = FriendColor });
            if (message.IsDead)
                message.Tags.Add(new ChatTag { Text = "DEAD", Color = DeadColor });
        }

        public static string StripRichText(string text) =>
            string.IsNullOrEmpty(text) ? string.Empty : RichTextTag.Replace(text, string.Empty);

        /// <summary>
        /// The room player's UserID property or Photon user id, else the payload's user id; 0 when
        /// none is a Steam id.
        /// </summary>
        private static ulong ResolveSteamId(Player sender, string fallbackUserId)
        {
            if (sender != null)
            {
                if (TryParseSteamId(sender.CustomProperties?["UserID"]?.ToString(), out ulong fromProperty))
                    return fromProperty;
                if (TryParseSteamId(sender.UserId, out ulong fromUserId))
                    return fromUserId;
            }
            return TryParseSteamId(fallbackUserId, out ulong fallback) ? fallback : 0UL;
        }

        private static bool TryParseSteamId(string value, out ulong steamId) =>
            ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out steamId) && steamId != 0UL;

        private static bool IsCharacterDead(Player sender)
        {
            if (sender == null)
                return false;
            try
            {
                Character character = PlayerHandler.GetPlayerCharacter(sender);
                return character && character.data && character.data.dead;
            }
            catch
            {
                return false;
            }
        }

        private static bool SafeIsFriend(ulong steamId)
        {
            try
            {
                return SteamPlayerActions.IsFriend(steamId);
            }
            catch
            {
                return false;
            }
        }
    }
}
