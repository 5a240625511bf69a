/*
 * Host-only button that warps the ghost of every dead scout to the local character through the
 * shared AllCharacterActions loop.
 */
using TelvaRen.Core;
using TelvaRen.Features.Actions;

namespace TelvaRen.Features.Host
{
    /// <summary>
    /// Host-only action that warps every dead scout's ghost to the local character.
    /// </summary>
    public class ForceAllGhostsToMe : ButtonFeature
    {
        public ForceAllGhostsToMe()
        {
            Name = "Force All Ghosts To Me";
            Description = "Host-only action that teleports every ghost to your position.";
            ButtonLabel = "Teleport";
        }

        public override void Execute()
        {
            if (!ActionRequirements.RequireMasterClient(Name)) return;
            if (!ActionRequirements.RequireLocalCharacter(Name, out Character local)) return;

            // This filter is the reverse of the one in TeleportAllToMe: it keeps only characters
            // that have data and are dead, so a character without data is skipped here.
            AllCharacterActions.WarpTo(Name, local, local.Center, character => character.data && character.data.dead);
        }
    }
}
