/*
 * Sends a message to the game's own notification UI, finding that component once and caching it.
 * It returns false when the message is empty, no component is found, or adding the message throws.
 */
using System;
using UnityEngine;

namespace TelvaRen.UI
{
    internal static class GameNotificationText
    {
        private static UI_Notifications _cached;

        public static bool Push(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            try
            {
                var notifications = Resolve();
                if (!notifications) return false;
                notifications.AddNotification(message);
                return true;
            }
            catch { return false; }
        }

        private static UI_Notifications Resolve()
        {
            // Unity's destroyed-object check makes a stale cached reference fail here, so a new
            // search runs once the old component is gone.
            if (_cached) return _cached;
            _cached = UnityEngine.Object.FindAnyObjectByType<UI_Notifications>();
            return _cached;
        }
    }
}
