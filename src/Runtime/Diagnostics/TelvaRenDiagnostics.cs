/*
 * Routes messages to the plugin logger and optionally to in-game notifications, using one "[area]
 * message" format. Error also sends an exception to Unity's log. Try wraps an action so that a
 * thrown exception becomes an Error and a false return. A failing notification is logged instead
 * of thrown back to the caller.
 */
using UnityEngine;

namespace TelvaRen.Runtime.Diagnostics;

internal static class TelvaRenDiagnostics
{
    public static void Info(string area, string message, bool notify = false)
    {
        string formatted = Format(area, message);
        Plugin.Log?.LogInfo(formatted);
        if (notify)
        {
            SafeNotify(area, message, UI.NotificationKind.Info);
        }
    }

    /// <summary>
    /// Unlike Info, warnings and errors notify by default.
    /// </summary>
    public static void Warning(string area, string message, bool notify = true)
    {
        string formatted = Format(area, message);
        Plugin.Log?.LogWarning(formatted);
        if (notify)
        {
            SafeNotify(area, message, UI.NotificationKind.Warning);
        }
    }

    public static void Error(
        string area,
        string message,
        Exception? exception = null,
        bool notify = true)
    {
        string formatted = Format(area, message);
        if (exception is null)
        {
            Plugin.Log?.LogError(formatted);
        }
        else
        {
            // Concatenating the exception uses its ToString, which includes type, message and
            // stack trace; Debug.LogException also puts it in Unity's console.
            Plugin.Log?.LogError(formatted + "\n" + exception);
            Debug.LogException(exception);
        }

        if (notify)
        {
            string description = exception is null
                ? message
                : message + " " + GetBaseMessage(exception);
            SafeNotify(area, description, UI.NotificationKind.Error);
        }
    }

    /// <summary>
    /// Returns true only when the action ran to completion. A null action is reported as a skipped
    /// step through Warning.
    /// </summary>
    public static bool Try(string area, string actionName, Action? action, bool notifyErrors = true)
    {
        if (action is null)
        {
            Warning(area, actionName + " was skipped because action was null.", notifyErrors);
            return false;
        }

        try
        {
            action();
            return true;
        }
        catch (Exception exception)
        {
            Error(area, actionName + " failed.", exception, notifyErrors);
            return false;
        }
    }

    public static string GetBaseMessage(Exception exception)
    {
        if (exception is null)
        {
            return string.Empty;
        }

        // GetBaseException walks to the innermost exception, so a wrapped failure reports its real
        // cause; a blank message falls back to the type name.
        Exception baseException = exception.GetBaseException();
        return string.IsNullOrWhiteSpace(baseException.Message)
            ? baseException.GetType().Name
            : baseException.Message;
    }

    private static string Format(string area, string message)
    {
        // Example: Format("  UI ", "") gives "[UI] No details."
        area = string.IsNullOrWhiteSpace(area) ? "TelvaRen" : area.Trim();
        message = string.IsNullOrWhiteSpace(message) ? "No details." : message.Trim();
        return "[" + area + "] " + message;
    }

    private static void SafeNotify(string title, string description, UI.NotificationKind kind)
    {
        try
        {
            UI.NotificationSystem.Push(title, description, kind);
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning(
                "[Diagnostics] Notification failed: " + GetBaseMessage(exception));
        }
    }
}
