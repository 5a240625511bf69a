/*
 * Records carry hooks by name once they have failed with an exception, so callers can check
 * IsDisabled and skip them. It also finds the Character on a component's object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Features.Player
{
    internal static class PiggybackCarryPatchSafety
    {
        private static readonly HashSet<string> DisabledHooks =
            new HashSet<string>(StringComparer.Ordinal);

        public static Character ResolveCharacter(Component component)
        {
            return component != null ? component.GetComponent<Character>() : null;
        }

        public static bool IsDisabled(string hook)
        {
            return !string.IsNullOrEmpty(hook) && DisabledHooks.Contains(hook);
        }

        public static void Disable(string hook, Exception exception)
        {
            // Blank hook names share one placeholder entry, and IsDisabled returns false for null
            // or empty names.
            string safeHook = string.IsNullOrWhiteSpace(hook)
                ? "unknown carry hook"
                : hook;

            // Add returns false for a name already present, so each hook logs its warning only
            // once.
            if (!DisabledHooks.Add(safeHook))
                return;

            var log = Plugin.Log;
            string reason = exception?.GetBaseException().Message
                ?? "unknown incompatibility";
            log?.LogWarning($"[Carry] Disabled incompatible behavior for {safeHook}. {reason}");
        }
    }
}
