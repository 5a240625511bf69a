/*
 * Posts notifications for executed, blocked and detected RPC events while the RPC notification
 * option is on. Each public method builds a string key from the event kind, name and sender actor,
 * plus the view ID where one is given. It drops the event if the same key fired less than 0.7
 * seconds ago. Descriptions name the sender and, where a view is given, that view's character or
 * view ID.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TelvaRen.UI
{
    public static class RpcEventNotifications
    {
        private const float Cooldown = 0.7f;
        /// <summary>
        /// Last accepted time for each key string.
        /// </summary>
        private static readonly Dictionary<string, float> LastEvents = new Dictionary<string, float>();

        public static void NotifyExecuted(string methodName, Photon.Realtime.Player sender, Photon.Pun.PhotonView view)
        {
            if (!TelvaRen.Features.MenuFeatures.RpcNotifications)
            {
                return;
            }

            if (string.IsNullOrEmpty(methodName))
            {
                return;
            }

            // The guard can withhold fall-related RPCs before any cooldown is recorded.
            if (TelvaRen.Features.Self.IncomingRpcGuard.ShouldSuppressFallRpcNotification(methodName, sender, view))
            {
                return;
            }

            // Example: method "Jump" from actor 2 on view 1001 gives "rpc:Jump:2:1001". A null
            // sender becomes "unknown" and a missing view becomes "0".
            string key = "rpc:" + methodName + ":" + GetSenderKey(sender) + ":" + (view ? view.ViewID.ToString(CultureInfo.InvariantCulture) : "0");

            if (IsCoolingDown(key))
            {
                return;
            }

            string who = sender != null && sender.IsLocal ? "You" : GetPlayerName(sender);
            string target = GetTargetText(view);
            // With no view, the description is just the sender, such as "You" or "Ann #2".
            string description = string.IsNullOrEmpty(target) ? who : who + " -> " + target;

            NotificationSystem.Push("RPC " + methodName, description, NotificationKind.Info);
        }

        public static void NotifyBlocked(string methodName, Photon.Realtime.Player sender)
        {
            if (!TelvaRen.Features.MenuFeatures.RpcNotifications)
            {
                return;
            }

            if (string.IsNullOrEmpty(methodName))
            {
                return;
            }

            // Blocked keys leave out the view, so blocks of one method from one sender share a
            // single cooldown across views.
            string key = "blocked:" + methodName + ":" + GetSenderKey(sender);

            if (IsCoolingDown(key))
            {
                return;
            }

            NotificationSystem.Push("RPC Blocked", methodName + " from " + GetPlayerName(sender), NotificationKind.Warning);
        }

        public static void NotifyProtectionDetected(string eventName, Photon.Realtime.Player sender, Photon.Pun.PhotonView view)
        {
            if (!TelvaRen.Features.MenuFeatures.RpcNotifications)
            {
                return;
            }

            if (string.IsNullOrEmpty(eventName))
            {
                return;
            }

            string key = "protection:" + eventName + ":" + GetSenderKey(sender) + ":" + (view ? view.ViewID.ToString(CultureInfo.InvariantCulture) : "0");

            if (IsCoolingDown(key))
            {
                return;
            }

            string target = GetTargetText(view);
            // Example: "X from Ann #2 -> Bob #5", or without the arrow when there is no view.
            string description = eventName + " from " + GetPlayerName(sender);

            if (!string.IsNullOrEmpty(target))
            {
                description += " -> " + target;
            }

            NotificationSystem.Push("Modder Detection", description, NotificationKind.Warning);
        }

        public static void NotifyProtectionBlocked(string eventName, Photon.Realtime.Player sender)
        {
            if (!TelvaRen.Features.MenuFeatures.RpcNotifications)
            {
                return;
            }

            if (string.IsNullOrEmpty(eventName))
            {
                return;
            }

            string key = "protection-blocked:" + eventName + ":" + GetSenderKey(sender);

            if (IsCoolingDown(key))
            {
                return;
            }

            NotificationSystem.Push("Protection Blocked", eventName + " from " + GetPlayerName(sender), NotificationKind.Warning);
        }

        private static bool IsCoolingDown(string key)
        {
            float time = Time.unscaledTime;

            // A suppressed call keeps the old timestamp. Example: events at 5.0, 5.5 and 5.8 s
            // show the first, drop the second, and show the third.
            if (LastEvents.TryGetValue(key, out float last) && time - last < Cooldown)
            {
                return true;
            }

            LastEvents[key] = time;
            return false;
        }

        /// <summary>
        /// Every null sender shares the single "unknown" key.
        /// </summary>
        private static string GetSenderKey(Photon.Realtime.Player sender)
        {
            if (sender != null)
            {
                return sender.ActorNumber.ToString(CultureInfo.InvariantCulture);
            }

            return "unknown";
        }

        private static string GetPlayerName(Photon.Realtime.Player player)
        {
            return player == null
                ? "Unknown"
                : (string.IsNullOrWhiteSpace(player.NickName) ? "Player" : player.NickName)
                  + " #" + player.ActorNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string GetTargetText(Photon.Pun.PhotonView view)
        {
            if (!view)
            {
                return string.Empty;
            }

            // Looks for a Character on the view's own object, then its parents, then its children.
            Character character = view.GetComponent<Character>()
                ?? view.GetComponentInParent<Character>()
                ?? view.GetComponentInChildren<Character>();
            if (character)
            {
                return CharacterEventNotifications.GetCharacterNameForNotifications(character);
            }

            // Used when no Character is found near the view.
            return "View " + view.ViewID.ToString(CultureInfo.InvariantCulture);
        }
    }
}
