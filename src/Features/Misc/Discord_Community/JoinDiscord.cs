/*
 * Adds a menu button that asks DiscordCommunityPrompt to open the Discord community invite and
 * then pushes an info notification.
 */
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Misc.Discord_Community
{
    public class JoinDiscord : ButtonFeature
    {
        public override string KeybindId => "TelvaRen.Features.Misc.JoinDiscord";
        public JoinDiscord()
        {
            Name = "Join Discord";
            Description = "Opens the TelvaRen Discord community invite.";
            ButtonLabel = "Join";
        }

        public override void Execute()
        {
            // The notification is only pushed if OpenInvite returns without throwing, because it
            // comes after that call.
            DiscordCommunityPrompt.OpenInvite();
            NotificationSystem.Push("Discord Community", "Opening Discord invite.", NotificationKind.Info);
        }
    }
}
