/*
 * Sets the ProjectilePath flag and hands the drawing to ProjectileVisualRuntime, which updates the
 * path on enable and on each tick and clears it on disable.
 */
using BepInEx;

namespace TelvaRen.Features.Visuals
{
    public class ProjectilePath : Core.Feature
    {
        public ProjectilePath()
        {
            Name = "Projectile Path";
            Description = "Shows the predicted path for your currently charged item throw.";
        }

        protected override void OnEnable()
        {
            // The flag is set first because ThrowPreviewRuntime.Clear reads it to decide whether
            // shared preview materials may be released.
            MenuFeatures.ProjectilePath = true;
            ProjectileVisualRuntime.UpdateProjectilePath();
        }

        protected override void OnDisable()
        {
            MenuFeatures.ProjectilePath = false;
            ProjectileVisualRuntime.ClearProjectilePath();
        }

        public override void OnTick()
        {
            ProjectileVisualRuntime.UpdateProjectilePath();
        }
    }
}
