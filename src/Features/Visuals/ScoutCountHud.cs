/*
 * Toggle whose only effect is the static Visible flag that the corner HUD badge reads. The flag is
 * true from the moment the type loads, the constructor keeps the feature on through
 * SetEnabledSilently, and OnEnable and OnDisable copy the feature's state into the flag.
 */
using TelvaRen.Core;

namespace TelvaRen.Features.Visuals
{
    /// <summary>
    /// Shows the current lobby's scout roster count next to the game version in
    /// the corner HUD. The drawing is done by the HUD badge, which reads
    /// <see cref="Visible"/>. Enabled by default.
    /// </summary>
    public class ScoutCountHud : Feature
    {
        /// <summary>True while this feature is enabled. Read by the HUD badge,
        /// which has no reference to this feature instance of its own.</summary>
        internal static bool Visible { get; private set; } = true;

        public ScoutCountHud()
        {
            Name = "Scout Count";
            Description =
                "Shows the lobby's scout count next to the game version in the corner.";
            SetEnabledSilently(true);
        }

        /// <summary>
        /// Visible is static, so every instance writes the same flag, and the last one enabled or
        /// disabled decides what the badge shows.
        /// </summary>
        protected override void OnEnable()
        {
            Visible = true;
        }

        protected override void OnDisable()
        {
            Visible = false;
        }
    }
}
