/*
 * Wraps the connection log's join, leave and host-change handlers in a text scope tied to the
 * player involved, and sends every message the log adds, immediate or delayed, through a decorator
 * while that scope may be open. Each handler patch opens the scope in a prefix and closes it in a
 * finalizer, so the scope ends even when the handler throws. The message patches rewrite the
 * string argument in place. Join and leave pass true to BeginScope, and host change passes false.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch]
    internal static class PlayerConnectionLogJoinTagPatch
    {
        /// <summary>
        /// Looks up the overload that takes a Photon Player and is declared on PlayerConnectionLog
        /// itself, so an inherited or differently typed overload is not patched.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(
                typeof(PlayerConnectionLog),
                nameof(PlayerConnectionLog.OnPlayerEnteredRoom),
                new[] { typeof(Photon.Realtime.Player) });

        [HarmonyPrefix]
        private static void Prefix(Photon.Realtime.Player newPlayer)
        {
            // The nickname is overwritten on the Player object itself, so the sanitized name lasts
            // beyond this one log message.
            if (newPlayer != null)
            {
                // Normalize the nickname before the connection log uses it.
                newPlayer.NickName =
                    Runtime.Network.ProfileNameColorRuntime.SanitizeRawNickname(
                        newPlayer.NickName);
            }

            UI.ConnectionLogText.BeginScope(newPlayer, true);
        }

        /// <summary>
        /// A finalizer runs whether or not the original throws, which keeps BeginScope and EndScope
        /// paired.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer() =>
            UI.ConnectionLogText.EndScope();
    }

    [HarmonyPatch]
    internal static class PlayerConnectionLogLeaveTagPatch
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(
                typeof(PlayerConnectionLog),
                nameof(PlayerConnectionLog.OnPlayerLeftRoom),
                new[] { typeof(Photon.Realtime.Player) });

        /// <summary>
        /// Low priority puts this prefix after any higher-priority prefixes on the same method.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Photon.Realtime.Player newPlayer)
        {
            UI.ConnectionLogText.BeginScope(newPlayer, true);
        }

        [HarmonyFinalizer]
        private static void Finalizer() =>
            UI.ConnectionLogText.EndScope();
    }

    [HarmonyPatch]
    internal static class PlayerConnectionLogHostChangeTagPatch
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(
                typeof(PlayerConnectionLog),
                nameof(PlayerConnectionLog.OnMasterClientSwitched),
                new[] { typeof(Photon.Realtime.Player) });

        [HarmonyPrefix]
        private static void Prefix(Photon.Realtime.Player newMasterClient) =>
            UI.ConnectionLogText.BeginScope(newMasterClient, false);

        [HarmonyFinalizer]
        private static void Finalizer() =>
            UI.ConnectionLogText.EndScope();
    }

    [HarmonyPatch]
    internal static class PlayerConnectionLogAddMessagePatch
    {
        /// <summary>
        /// The target comes from ConnectionLogText, so that class decides which method gets
        /// patched.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            UI.ConnectionLogText.AddMessageMethod;

        [HarmonyPrefix]
        private static void Prefix(ref string s)
        {
            // Replacing the ref argument changes the text the original method logs.
            s = UI.ConnectionLogText.Decorate(s);
        }
    }

    [HarmonyPatch]
    internal static class PlayerConnectionLogAddMessageDelayedPatch
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            UI.ConnectionLogText.AddMessageDelayedMethod;

        [HarmonyPrefix]
        private static void Prefix(ref string text)
        {
            text = UI.ConnectionLogText.Decorate(text);
        }
    }
}
