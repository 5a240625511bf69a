using UnityEngine;
using TelvaRen.Core;
using TelvaRen.Features.Game;

namespace TelvaRen.Features.Actions
{
    /// <summary>
    /// Host-only action that warps every living scout to the local character. Listed under Host >
    /// Lobby Control and Network > All Players > Teleport.
    /// </summary>
    public class TeleportAllToMe : ButtonFeature
    {
        public TeleportAllToMe()
        {
            Name = "Teleport All To Me";
            Description = "Host-only action that teleports every scout to your position.";
            ButtonLabel = "Teleport";
        }

        public override void Execute()
        {
            if (!ActionRequirements.RequireMasterClient(Name)) return;
            if (!ActionRequirements.RequireLocalCharacter(Name, out Character local)) return;

            // Ghosts are left to Force All Ghosts To Me.
            AllCharacterActions.WarpTo(Name, local, local.Center, character => !character.data || !character.data.dead);
        }
    }

    /// <summary>
    /// The per-character loop the "everyone" teleports share: Exclude Self leaves the local
    /// character out, and the outcome is counted into one notification.
    /// </summary>
    internal static class AllCharacterActions
    {
        public static void WarpTo(string title, Character local, Vector3 position, System.Func<Character, bool> include)
        {
            int success = 0, failed = 0, total = 0;
            foreach (Character character in GameActions.GetCharacters())
            {
                if (character == local && MenuFeatures.ExcludeSelfFromAllActions) continue;
                if (!include(character)) continue;
                total++;
                if (GameActions.WarpCharacter(character, position)) success++;
                else failed++;
            }
            ActionFeedback.NotifyActionResult(title, success, failed, total);
        }
    }
}
