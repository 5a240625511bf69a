/*
 * Keeps MenuFeatures.ExcludeSelfFromAllActions in step with this feature: enabling it and each
 * tick set the flag true, disabling sets it false, and the feature starts enabled.
 */
using TelvaRen;

namespace TelvaRen.Features.Player.PlayerActions
{
    public class ExcludeSelfFromAllActions : Core.Feature
    {
        public ExcludeSelfFromAllActions()
        {
            Name = "Exclude Self";
            Description = "When enabled, all-player actions leave your local character unchanged.";
            Enabled = true;
        }

        /// <summary>
        /// A fixed string equal to the current full type name, so saved state keeps the same key
        /// even if the class is moved or renamed.
        /// </summary>
        public override string KeybindId { get { return "TelvaRen.Features.Player.PlayerActions.ExcludeSelfFromAllActions"; } }

        protected override void OnEnable()
        {
            OnTick();
        }

        protected override void OnDisable()
        {
            MenuFeatures.ExcludeSelfFromAllActions = false;
        }

        public override void OnTick()
        {
            MenuFeatures.ExcludeSelfFromAllActions = true;
        }
    }
}
