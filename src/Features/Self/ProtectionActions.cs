/*
 * Two menu buttons switch every protection setting at once. Each one calls a bulk method on
 * ProtectionSettings, then shows a notification and writes an INFO entry to the protection log
 * that records which choice was made.
 */
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Self
{
    public sealed class EnableAllProtections : ButtonFeature
    {
        public EnableAllProtections()
        {
            Name = "Enable All";
            Description = "Enables protection detections, blocking, notifications, and normal log output. Text-chat announcements and host kicks stay off by default; blacklist adds stay off except the dedicated Cheaters auto-blacklist entry.";
            ButtonLabel = "Enable";
        }

        public override void Execute()
        {
            // The settings change comes before the notification and log entry, so both report a
            // change that has already been applied.
            ProtectionSettings.EnableAll();
            NotificationSystem.Push("Protections", "All protections enabled.", NotificationKind.Success);
            ProtectionLog.Write("INFO", "Protections", "Enable All selected. Detection, blocking, notifications, and normal log output enabled; chat announcements and host kicks left disabled, only the dedicated Cheaters auto-blacklist entry keeps blacklist adds enabled.");
        }
    }

    public sealed class DisableAllProtections : ButtonFeature
    {
        public DisableAllProtections()
        {
            Name = "Disable All";
            Description = "Disables all protection detection actions and output options.";
            ButtonLabel = "Disable";
        }

        public override void Execute()
        {
            // Like Enable All, this applies the bulk change first and only then reports it.
            ProtectionSettings.DisableAll();
            NotificationSystem.Push("Protections", "All protections disabled.", NotificationKind.Warning);
            ProtectionLog.Write("INFO", "Protections", "Disable All selected. Protection options disabled.");
        }
    }
}
