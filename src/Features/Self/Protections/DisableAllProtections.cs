/*
 * Menu button that switches off every protection option via ProtectionSettings.DisableAll, then
 * pushes a warning notification and writes an INFO line to the protection log, in that order, on
 * each press.
 */
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Self.Protections
{
    public sealed class DisableAllProtections : ButtonFeature
    {
        public DisableAllProtections()
        {
            Name = "Disable All";
            Description = "Disables all protection detection actions and output options.";
            ButtonLabel = "Disable";
        }
        public override string KeybindId
        {
            get { return "TelvaRen.Features.Self.DisableAllProtections"; }
        }

        public override void Execute()
        {
            ProtectionSettings.DisableAll();
            NotificationSystem.Push("Protections", "All protections disabled.", NotificationKind.Warning);
            ProtectionLog.Write("INFO", "Protections", "Disable All selected. Protection options disabled.");
        }
    }
}
