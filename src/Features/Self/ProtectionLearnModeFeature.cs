/*
 * Turns the learn-mode runtime flag on and off, writing a protection-log entry for each change and
 * showing a notification when it is switched on.
 */
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Self
{
    public sealed class ProtectionLearnModeFeature : Feature
    {
        public ProtectionLearnModeFeature()
        {
            Name = "Learn Mode";
            Description = "Log suspicious RPCs and events without blocking them. Useful for vanilla lobby testing to identify false positives. Detection context (sender, target view, method, rate) is written to the protection log while blocking is suppressed.";
        }

        protected override void OnEnable()
        {
            // The flag is set before the log entry, so detections arriving right after it are
            // already treated under learn mode.
            SelfRuntimeSettings.ProtectionLearnMode = true;
            ProtectionLog.Write("INFO", "Protections", "Learn Mode enabled — detections will be logged as LEARN without blocking.");
            NotificationSystem.Push("Protections", "Learn Mode on — detections logged, not blocked.", NotificationKind.Info);
        }

        protected override void OnDisable()
        {
            // Switching off only logs the change; no notification is shown.
            SelfRuntimeSettings.ProtectionLearnMode = false;
            ProtectionLog.Write("INFO", "Protections", "Learn Mode disabled — normal blocking behavior restored.");
        }
    }
}
