/*
 * Turns action outcomes into on-screen notifications, each routed through NotificationSystem.Push
 * with an info, warning or error kind. Exceptions are reduced to a base message, logged as a
 * warning with the title in brackets, and then shown as an error. Other helpers pick the severity
 * from whether a Unity object exists or from batch success and failure counts.
 */
using UnityEngine;
using TelvaRen.UI;

namespace TelvaRen.Features.Actions
{
    internal static class ActionFeedback
    {
        public static void NotifyInfo(string title, string message) => NotificationSystem.Push(title, message, NotificationKind.Info);
        public static void NotifyWarning(string title, string message) => NotificationSystem.Push(title, message, NotificationKind.Warning);
        public static void NotifyError(string title, string message) => NotificationSystem.Push(title, message, NotificationKind.Error);

        public static void NotifyException(string title, System.Exception ex)
        {
            string message = ActionRpc.GetBaseMessage(ex);
            Plugin.Log?.LogWarning("[" + title + "] " + message);
            NotifyError(title, message);
        }

        /// <summary>
        /// Uses Unity's object truthiness, so a destroyed object takes the failure branch just like
        /// a null one.
        /// </summary>
        public static void NotifyByObject(Object obj, string okTitle, string okMessage, string failTitle, string failMessage)
        {
            if (obj) NotifyInfo(okTitle, okMessage);
            else NotifyWarning(failTitle, failMessage);
        }

        public static void NotifyActionResult(string title, int success, int failed, int total)
        {
            // Worked cases: total 0 gives "X Failed"; 3 of 3 with 0 failed gives info "3/3
            // completed."; 2 success and 1 failed gives a warning "2/3 completed, 1 failed."; 0
            // success gives a warning "0/3 completed.".
            if (total <= 0)
                NotifyWarning(title + " Failed", "No matching objects were found.");
            else if (failed <= 0 && success > 0)
                NotifyInfo(title, success + "/" + total + " completed.");
            else if (success > 0)
                NotifyWarning(title, success + "/" + total + " completed, " + failed + " failed.");
            else
                NotifyWarning(title + " Failed", "0/" + total + " completed.");
        }
    }
}
