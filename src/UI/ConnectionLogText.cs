/*
 * Decorates connection-log messages for one player at a time. BeginScope sets the player before
 * the log text is produced, Decorate rewrites that text, and EndScope clears the scope. Decorate
 * swaps the player's raw nickname for its formatted form and, when the tag option is on, appends
 * colored tags. The scope lives in static fields, so BeginScope and EndScope calls must be paired
 * and must not be nested.
 */
using System;
using System.Reflection;
using TelvaRen.Runtime.Network;
using HarmonyLib;
using Photon.Realtime;

namespace TelvaRen.UI
{
    using Player = Photon.Realtime.Player;

    internal static class ConnectionLogText
    {
        private static Player _scopedPlayer;
        private static bool _scopedSessionTags;

        /// <summary>
        /// Resolved by reflection on every access, matching the name and a single string parameter;
        /// it yields null if no such method is declared.
        /// </summary>
        internal static MethodInfo AddMessageMethod => AccessTools.DeclaredMethod(typeof(PlayerConnectionLog), "AddMessage", new[] { typeof(string) });

        internal static MethodInfo AddMessageDelayedMethod => AccessTools.DeclaredMethod(typeof(PlayerConnectionLog), "AddMessageDelayed", new[] { typeof(string) });

        public static void BeginScope(Player player, bool includeSessionTags = true)
        {
            _scopedPlayer = player;
            _scopedSessionTags = includeSessionTags;
        }

        public static void EndScope()
        {
            _scopedPlayer = null;
            // Restores the default of including session tags.
            _scopedSessionTags = true;
        }

        public static string Decorate(string message)
        {
            // Outside a scope, messages pass through unchanged.
            if (_scopedPlayer == null || string.IsNullOrEmpty(message))
                return message;

            string rawName = ProfileNameColorRuntime.SanitizeRawNickname(_scopedPlayer.NickName);
            string formatted = ProfileNameColorRuntime.Format(_scopedPlayer);
            // The replacement is skipped when sanitizing leaves an empty name or formatting
            // changes nothing. Otherwise every occurrence of the raw name is replaced.
            if (!string.IsNullOrEmpty(rawName) && !string.Equals(rawName, formatted, StringComparison.Ordinal))
                message = message.Replace(rawName, formatted);

            if (!TelvaRen.Features.MenuFeatures.GameTextTagNotifications)
                return message;

            return message + PlayerTagText.BuildRichSuffix(_scopedPlayer, _scopedSessionTags);
        }
    }
}
