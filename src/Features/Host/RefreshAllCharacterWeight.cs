/*
 * Host-only button that asks each character's afflictions component to recompute its weight,
 * including the local character's, and reports the counts in a single notification.
 */
using TelvaRen.Core;
using TelvaRen.Features.Actions;
using TelvaRen.Features.Game;

namespace TelvaRen.Features.Host
{
    /// <summary>
    /// Host-only action that has the game recompute every scout's carry weight.
    /// </summary>
    public class RefreshAllCharacterWeight : ButtonFeature
    {
        public RefreshAllCharacterWeight()
        {
            Name = "Refresh All Character Weight";
            Description = "Host-only action that recomputes every scout's carry weight from what they hold.";
            ButtonLabel = "Refresh";
        }

        public override void Execute()
        {
            if (!ActionRequirements.RequireMasterClient(Name)) return;

            int success = 0, failed = 0, total = 0;
            foreach (Character character in GameActions.GetCharacters())
            {
                // The total is counted before the check, so a character without afflictions counts
                // as failed. For example, with four characters and one missing afflictions, the
                // result is 3 succeeded, 1 failed, 4 in total.
                total++;
                CharacterAfflictions afflictions = character.refs?.afflictions;
                if (!afflictions)
                {
                    failed++;
                    continue;
                }
                afflictions.UpdateWeight();
                success++;
            }
            ActionFeedback.NotifyActionResult(Name, success, failed, total);
        }
    }
}
