/*
 * Lays out the World page of the feature menu as two submenus: Environment and Pings. Environment
 * holds nested Sky, Rain, Sun, Moon, Rope and Lava submenus plus a bugle sound toggle. Each Add<T>
 * registers one feature type in the order written. AddBreak puts a separator between groups inside
 * the current submenu.
 */
using TelvaRen.Core;
using TelvaRen.Features.Actions;
using TelvaRen.Features.Visuals;
using TelvaRen.Features.Visuals.Lava;
using TelvaRen.Features.Visuals.Rope;
using TelvaRen.Features.World;

namespace TelvaRen.Features.Pages;

/// <summary>
/// Environment controls for sky, weather, rope and lava visuals and ping display.
/// </summary>
public class WorldPage : FeaturePage
{
    public override string Name => "World";
    /// <summary>
    /// Compared with other pages' SortOrder values to place this page among them.
    /// </summary>
    public override int SortOrder => 8;

    protected override void Build(FeaturePageBuilder page)
    {
        page.AddSubmenu("Environment", environment =>
        {
            environment.AddSubmenu("Sky", sky =>
            {
                sky.Add<SceneEnvironmentBinding>();
                // The breaks keep the scene binding, the sky color controls and the fog toggle in
                // separate groups.
                sky.AddBreak();
                sky.Add<AtmosphereSkyColor>();
                sky.Add<ResetAtmosphereSky>();
                sky.AddBreak();
                sky.Add<DisableFog>();
            });

            environment.AddSubmenu("Rain", rain =>
            {
                // The visibility toggle, color and intensity come first, with the reset set apart
                // after a break.
                rain.Add<RainVisible>();
                rain.Add<RainColor>();
                rain.Add<RainIntensity>();
                rain.AddBreak();
                rain.Add<ResetRain>();
            });

            environment.AddSubmenu("Sun", sun =>
            {
                sun.Add<SunVisible>();
                sun.Add<SunColor>();
                sun.AddBreak();
                sun.Add<ResetSun>();
            });

            environment.AddSubmenu("Moon", moon =>
            {
                moon.Add<MoonVisible>();
                moon.Add<MoonColor>();
                moon.AddBreak();
                moon.Add<ResetMoon>();
            });

            // Rope colors are split into two nested submenus, one for normal rope and one for anti
            // rope, each with a preview and a placed color. The single reset sits outside both and
            // follows them.
            environment.AddSubmenu("Rope", ropes =>
            {
                ropes.AddSubmenu("Rope", rope =>
                {
                    rope.Add<RopePreviewColor>();
                    rope.Add<RopePlacedColor>();
                });
                ropes.AddSubmenu("Anti Rope", rope =>
                {
                    rope.Add<AntiRopePreviewColor>();
                    rope.Add<AntiRopePlacedColor>();
                });
                ropes.Add<ResetRopeColors>();
            });

            environment.AddSubmenu("Lava", lava =>
            {
                // Lava has only a Colors submenu, so its color options sit one level deeper than
                // the other environment controls. Here the reset shares the group with the colors,
                // with no break.
                lava.AddSubmenu("Colors", colors =>
                {
                    colors.Add<LavaSurfaceColor>();
                    colors.Add<LavaRisingColor>();
                    colors.Add<LavaDripColor>();
                    colors.Add<ResetLavaColors>();
                });
            });

            // Separates the environment submenus above from the standalone bugle sound toggle.
            environment.AddBreak();
            environment.Add<DisableBugleSFX>();
        });

        // Ping options sit in their own top-level submenu rather than under Environment.
        page.AddSubmenu("Pings", pings =>
        {
            pings.Add<PingDistanceDisplay>();
            pings.Add<PingPointScale>();
        });
    }
}
