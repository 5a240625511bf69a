using System;
using TelvaRen.Core;
using TelvaRen.UI;
using TelvaRen.Runtime.World;
using UnityEngine;

namespace TelvaRen.Features.World
{
    /// <summary>
    /// Shared color state and UI behavior for scene-owned PEAK atmosphere
    /// overrides. Each concrete feature owns only its native color target and
    /// clears exactly that override when disabled without touching other scene
    /// state.
    /// </summary>
    public abstract class SceneColorFeature : ColorFeature, IColorOverrideState
    {
        /// <summary>Number of swatches in the shared menu palette.</summary>
        public override int PresetCount => MenuConfig.Presets.Length;

        /// <summary>True while this feature's own color override is enabled.</summary>
        public abstract bool ColorOverrideActive { get; }
        /// <summary>Removes only this feature's color override from the active scene.</summary>
        protected abstract void ClearColorOverride();

        /// <summary>
        /// Stores an override color and applies or clears it in the scene.
        /// Invalid colors cannot populate Value.
        /// </summary>
        /// <param name="color">Color to persist and optionally apply locally.</param>
        /// <param name="active">Applies the color when true, clears the override otherwise.</param>
        public void ApplyColorOverride(Color color, bool active)
        {
            // A NaN or infinite channel rejects the whole call, so Value keeps its previous color
            // and the scene is neither applied nor cleared. Alpha is not checked because it is
            // replaced below.
            if (!NumericValue.IsFinite(color.r) || !NumericValue.IsFinite(color.g) || !NumericValue.IsFinite(color.b)) return;
            // Each channel is clamped to 0..1 and alpha is forced to 1, so HDR input is cut down.
            // For example, (1.4, -0.2, 0.5, 0.3) is stored as (1, 0, 0.5, 1).
            Value = new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), 1f);
            // This passes the clamped Value, not the raw argument, so the scene and the stored
            // color always agree. When inactive, the color is still stored, so enabling later has
            // a value to apply.
            if (active) OnColorChanged(Value);
            else ClearColorOverride();
        }

        /// <summary>Reapplies a color and marks the config dirty.</summary>
        /// <param name="color">Color to apply again.</param>
        protected override void OnColorReapplied(Color color)
        {
            // The color is applied to the scene before the config is flagged. Saving is requested
            // even when the color is unchanged.
            OnColorChanged(color);
            ConfigService.MarkDirty();
        }

        /// <summary>Preset label; empty for out-of-range swatches.</summary>
        /// <param name="index">Zero-based swatch slot.</param>
        public override string GetPresetName(int index)
        {
            // An out-of-range or negative index yields an empty label rather than throwing, so a
            // menu with more slots than presets stays drawable.
            return index >= 0 && index < MenuConfig.Presets.Length ? MenuConfig.Presets[index].Name : string.Empty;
        }

        /// <summary>Preset color; white for out-of-range swatches.</summary>
        /// <param name="index">Zero-based swatch slot.</param>
        public override Color GetPresetColor(int index)
        {
            // An out-of-range index falls back to white, matching the empty label above.
            return index >= 0 && index < MenuConfig.Presets.Length ? MenuConfig.Presets[index].Color : Color.white;
        }
    }

    /// <summary>
    /// Reset control for the scene sky override.
    /// </summary>
    public sealed class ResetAtmosphereSky : ButtonFeature
    {
        /// <summary>Creates the scene environment reset action.</summary>
        public ResetAtmosphereSky()
        {
            Name = "Reset to Scene Default";
            Description = "Removes the sky override and immediately asks the active DayNightManager to " +
                "restore its current profile colors.";
            ButtonLabel = "Reset";
        }

        /// <summary>Restores only sky state captured from the active scene.</summary>
        public override void Execute()
        {
            // The sky has no visibility feature here, so unlike the sun, moon and rain resets
            // there is nothing to re-enable.
            SceneEnvironmentRuntime.ResetSky();
            // The config is marked dirty after the reset so the cleared sky state is saved.
            ConfigService.MarkDirty();
            NotificationSystem.Push("Atmosphere", "Sky restored to the active scene profile.", NotificationKind.Success);
        }
    }

    /// <summary>
    /// Scene-aware sky-color override.
    /// </summary>
    public sealed class AtmosphereSkyColor : SceneColorFeature
    {
        /// <summary>Creates the sky-color feature.</summary>
        public AtmosphereSkyColor()
        {
            Name = "Sky Color";
            Description = "Overrides PEAK's live SkyTopColor, SkyMidColor, and SkyBottomColor shader " +
                "values for the active scene.";
        }

        /// <summary>Mirrors the persisted master enable state used by startup restore.</summary>
        public override bool ColorOverrideActive => MenuFeatures.SkyColorOverride;
        /// <summary>Restores the sky's captured state.</summary>
        protected override void ClearColorOverride() => SceneEnvironmentRuntime.ResetSky();
        /// <summary>Publishes the selected or reloaded sky color.</summary>
        /// <param name="newColor">Applied sky color.</param>
        protected override void OnColorChanged(Color newColor) => SceneEnvironmentRuntime.SetSkyColor(newColor);
    }

    /// <summary>
    /// Scene-aware sun-color override.
    /// </summary>
    public sealed class SunColor : SceneColorFeature
    {
        /// <summary>Creates the sun-color feature.</summary>
        public SunColor()
        {
            Name = "Sun Color";
            Description = "Overrides the Light referenced by the active DayNightManager, after " +
                "the game's day/night update.";
        }

        /// <summary>Mirrors the persisted master enable state used by startup restore.</summary>
        public override bool ColorOverrideActive => MenuFeatures.SunColorOverride;
        /// <summary>Restores only the sun's captured color state.</summary>
        protected override void ClearColorOverride() => SceneEnvironmentRuntime.ClearSunColor();
        /// <summary>Publishes the selected or reloaded sun color.</summary>
        /// <param name="newColor">Applied sun Light color.</param>
        protected override void OnColorChanged(Color newColor) => SceneEnvironmentRuntime.SetSunColor(newColor);
    }

    /// <summary>
    /// Reset control for the sun's color and visibility.
    /// </summary>
    public sealed class ResetSun : ButtonFeature
    {
        /// <summary>Creates the sun-state reset action.</summary>
        public ResetSun()
        {
            Name = "Reset to Scene Default";
            Description = "Removes sun overrides and restores the active DayNightManager's " +
                "current color and visibility.";
            ButtonLabel = "Reset";
        }
        /// <summary>Clears sun overrides and re-enables the visibility feature.</summary>
        public override void Execute()
        {
            SceneEnvironmentRuntime.ResetSun();
            // The config is marked dirty before visibility is re-enabled. The reset itself is
            // saved whether or not a manager exists.
            ConfigService.MarkDirty();
            // With no current manager, the sun is reset in the runtime but a disabled SunVisible
            // stays disabled in the stored state.
            if (FeatureManager.Current != null)
                foreach (var feature in FeatureManager.Current.All)
                    if (feature is SunVisible visible) visible.Enabled = true;
            NotificationSystem.Push("Sun", "Sun restored to the active scene defaults.", NotificationKind.Success);
        }
    }

    /// <summary>
    /// Scene-aware sun visibility state. The carrier's enabled state is the
    /// single source preserved in config and requested by reset actions.
    /// </summary>
    public sealed class SunVisible : Feature, IDisposable
    {
        /// <summary>Creates the sun visibility feature.</summary>
        public SunVisible()
        {
            Name = "Sun Visible";
            Description = "Allows the active DayNightManager to show its sun, or hides that " +
                "sun without changing unrelated lights.";
            // This defaults to visible so a fresh config hides nothing the scene shows.
            SetEnabledSilently(true);
        }
        /// <summary>Shows the sun again when the feature is disposed.</summary>
        public void Dispose() => SceneEnvironmentRuntime.SetSunVisible(true);
        /// <summary>Shows the visual sun target when enabled.</summary>
        protected override void OnEnable() => SceneEnvironmentRuntime.SetSunVisible(true);
        /// <summary>Hides the visual sun target when disabled.</summary>
        protected override void OnDisable() => SceneEnvironmentRuntime.SetSunVisible(false);
    }

    /// <summary>
    /// Dynamic scene-environment binding summary. Tick still delegates to the
    /// runtime component, which owns the periodic and scene-change reconciliation
    /// and intentionally keeps running while the diagnostic menu is closed.
    /// </summary>
    public sealed class SceneEnvironmentBinding : InfoFeature, IDisposable
    {
        /// <summary>
        /// This only throttles how often the binding summary text is rebuilt, in seconds of
        /// unscaled time.
        /// </summary>
        private const float StatusRefreshInterval = 0.5f;
        private float _nextStatusRefreshAt;

        /// <summary>Creates the binding-summary diagnostic row.</summary>
        public SceneEnvironmentBinding() : base(
            "Active Components",
            "Discovering...",
            "Event-driven scene and biome-aware DayNightManager, sun, moon, and rain bindings with periodic fallback discovery.")
        {
        }

        /// <summary>
        /// Keeps discovery and revalidation alive with the menu closed.
        /// </summary>
        public override bool TickWhenDisabled => true;

        /// <summary>
        /// Restores every captured target when the carrier is disposed.
        /// </summary>
        public void Dispose() => SceneEnvironmentRuntime.ResetAll();

        /// <summary>Reconciles the multi-scene runtime then refreshes its display text.</summary>
        public override void OnTick()
        {
            // Runtime reconciliation runs on every tick, before the throttle check. Only the
            // display text is rate-limited, so discovery is never slowed.
            SceneEnvironmentRuntime.Tick();
            // Unscaled time keeps the text refreshing while the game is paused or timeScale is 0.
            // The field starts at 0, so the first tick refreshes immediately.
            if (Time.unscaledTime < _nextStatusRefreshAt) return;
            // For example, a refresh at 10.2 s schedules the next one for 10.7 s, however many
            // ticks fall in between.
            _nextStatusRefreshAt = Time.unscaledTime + StatusRefreshInterval;
            // The summary text reflects at most the bindings from the latest refresh, up to half a
            // second old.
            ValueText = SceneEnvironmentRuntime.BindingDescription;
        }
    }

    /// <summary>
    /// Scene-aware moon-color override.
    /// </summary>
    public sealed class MoonColor : SceneColorFeature
    {
        /// <summary>Creates the moon-color feature.</summary>
        public MoonColor()
        {
            Name = "Moon Color";
            Description = "Overrides the active scene's moon directional Light without affecting " +
                "the sun or sky.";
        }

        /// <summary>Mirrors the persisted master enable state used by startup restore.</summary>
        public override bool ColorOverrideActive => MenuFeatures.MoonColorOverride;
        /// <summary>Restores only the moon's captured color state.</summary>
        protected override void ClearColorOverride() => SceneEnvironmentRuntime.ClearMoonColor();
        /// <summary>Publishes the selected or reloaded moon color.</summary>
        /// <param name="newColor">Applied moon Light color.</param>
        protected override void OnColorChanged(Color newColor) => SceneEnvironmentRuntime.SetMoonColor(newColor);
    }

    /// <summary>
    /// Scene-aware moon visibility state.
    /// </summary>
    public sealed class MoonVisible : Feature, IDisposable
    {
        /// <summary>Creates the moon visibility feature.</summary>
        public MoonVisible()
        {
            Name = "Moon Visible";
            Description = "Shows or hides the active scene's moon directional Light without " +
                "affecting the sun or sky.";
            // This defaults to visible, the same as the sun and rain visibility features.
            SetEnabledSilently(true);
        }
        /// <summary>Shows the moon again when the feature is disposed.</summary>
        public void Dispose() => SceneEnvironmentRuntime.SetMoonVisible(true);
        /// <summary>Shows the moon while enabled.</summary>
        protected override void OnEnable() => SceneEnvironmentRuntime.SetMoonVisible(true);
        /// <summary>Hides the moon when disabled.</summary>
        protected override void OnDisable() => SceneEnvironmentRuntime.SetMoonVisible(false);
    }

    /// <summary>
    /// Reset control for the scene-owned moon.
    /// </summary>
    public sealed class ResetMoon : ButtonFeature
    {
        /// <summary>Creates the scene environment reset action.</summary>
        public ResetMoon()
        {
            Name = "Reset Moon to Scene Default";
            Description = "Removes moon overrides and restores the active DayNightManager's current " +
                "color and visibility.";
            ButtonLabel = "Reset";
        }
        /// <summary>Clears moon overrides and restores visibility.</summary>
        public override void Execute()
        {
            SceneEnvironmentRuntime.ResetMoon();
            ConfigService.MarkDirty();
            // With no current manager, only the runtime reset and dirty mark take effect.
            if (FeatureManager.Current != null)
                foreach (var feature in FeatureManager.Current.All)
                    if (feature is MoonVisible visible) visible.Enabled = true;
            NotificationSystem.Push("Moon", "Moon restored to the active scene default.", NotificationKind.Success);
        }
    }

    /// <summary>
    /// Scene-aware ambient-particle rain tint.
    /// </summary>
    public sealed class RainColor : SceneColorFeature
    {
        /// <summary>Creates the rain-color feature.</summary>
        public RainColor()
        {
            Name = "Rain Color";
            Description = "Tints only falling rain particles. Ground water and rain surface effects are untouched.";
        }

        /// <summary>Mirrors the persisted master enable state used by startup restore.</summary>
        public override bool ColorOverrideActive => MenuFeatures.RainColorOverride;
        /// <summary>Restores only the rain particle color captured for this scene.</summary>
        protected override void ClearColorOverride() => SceneEnvironmentRuntime.ClearRainColor();
        /// <summary>Publishes the selected or reloaded color to every ambient rain system in the scene.</summary>
        /// <param name="newColor">Applied ambient rain particle color.</param>
        protected override void OnColorChanged(Color newColor) => SceneEnvironmentRuntime.SetRainColor(newColor);
    }

    /// <summary>
    /// Scene-aware ambient-particle density slider.
    /// </summary>
    public sealed class RainIntensity : NumberFeature
    {
        /// <summary>Creates the rain-intensity feature.</summary>
        public RainIntensity()
        {
            Name = "Rain Intensity"; Description = "Changes only rain particle emission. Ground water and rain surface effects are untouched.";
            // Density is bounded to 0..30 in steps of 0.1. The default of 1 is also the value
            // ResetRain restores.
            Min = 0f; Max = 30f; Step = 0.1f; Decimals = 1; Value = 1f;
        }

        /// <summary>
        /// Applies ambient density immediately.
        /// </summary>
        /// <param name="newValue">Multiplier from 0 through 30.</param>
        protected override void OnValueChanged(float newValue)
        {
            // The slider value is forwarded unchanged. Its range comes only from the Min and Max
            // set in the constructor.
            SceneEnvironmentRuntime.SetRainIntensity(newValue);
        }
    }

    /// <summary>
    /// Scene-aware visibility state. Ground/surface wet effects remain unaffected.
    /// </summary>
    public sealed class RainVisible : Feature, IDisposable
    {
        /// <summary>Creates the rain visibility feature.</summary>
        public RainVisible()
        {
            Name = "Rain Visible";
            Description = "Shows or hides only rain particles. Ground water and rain surface effects remain active.";
            // This defaults to visible, so rain particles are shown until the user hides them.
            SetEnabledSilently(true);
        }
        /// <summary>Shows rain particles again when the feature is disposed.</summary>
        public void Dispose() => SceneEnvironmentRuntime.SetRainVisible(true);
        /// <summary>Shows scene rain particles while enabled.</summary>
        protected override void OnEnable() => SceneEnvironmentRuntime.SetRainVisible(true);
        /// <summary>Hides scene rain particles when disabled.</summary>
        protected override void OnDisable() => SceneEnvironmentRuntime.SetRainVisible(false);
    }

    /// <summary>
    /// Shared reset control for currently discovered scene rain.
    /// </summary>
    public sealed class ResetRain : ButtonFeature
    {
        /// <summary>Creates the scene environment reset action.</summary>
        public ResetRain()
        {
            Name = "Reset to Scene Default";
            Description = "Restores every discovered rain system's captured color, emission, playback, and renderer state.";
            ButtonLabel = "Reset";
        }
        /// <summary>Clears rain overrides, including density, for the active scene's captured rain state.</summary>
        public override void Execute()
        {
            // The runtime rain state is restored first. The stored slider and visibility values
            // are then brought in line with it.
            SceneEnvironmentRuntime.ResetRain();
            // This sets the slider back to its constructor default of 1 so the stored density
            // matches the reset scene. It is skipped when there is no manager or no RainIntensity
            // feature.
            FeatureManager.Current?.Find<RainIntensity>()?.SetValue(1f);
            ConfigService.MarkDirty();
            // With no current manager, only the runtime and config-dirty steps happen, and a
            // disabled RainVisible stays disabled.
            if (FeatureManager.Current != null)
                foreach (var feature in FeatureManager.Current.All)
                    if (feature is RainVisible visible) visible.Enabled = true;
            NotificationSystem.Push("Rain", "Rain restored to the active scene defaults.", NotificationKind.Success);
        }
    }
}
