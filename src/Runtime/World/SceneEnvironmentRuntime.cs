/*
 * Keeps user overrides for sky colour, sun, moon and rain applied to whatever environment objects
 * the active scene currently holds. Public setters record each override in MenuFeatures flags and
 * private fields, make sure the relevant objects are bound, then apply them. Reset and clear calls
 * hand control back, either by re-running the DayNightManager cycle or by writing back captured
 * originals. Tick, NotifyEnvironmentChanged and the manager and storm hooks drive RebindIfNeeded,
 * which rediscovers the manager, its lights and the rain storms on a scene or map-segment change
 * or on a timer, then re-applies everything. Rain is tracked per StormVisual through RainBinding,
 * which owns one ParticleBinding per particle system holding that system's pre-override values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TelvaRen.Features;

namespace TelvaRen.Runtime.World;

internal static class SceneEnvironmentRuntime
{
    /// <summary>
    /// Seconds between discovery passes while any override is active; IdleDiscoveryInterval is used
    /// otherwise, so a scene with no overrides is scanned at most every five seconds unless
    /// something forces a pass.
    /// </summary>
    private const float ActiveDiscoveryInterval = 1f;
    private const float IdleDiscoveryInterval = 5f;

    /// <summary>
    /// Global shader colour IDs written by ApplySky and read by CaptureSkySunAndMoonDefaults; all
    /// three bands receive the same override colour.
    /// </summary>
    private static readonly int SkyTopColorId = Shader.PropertyToID("SkyTopColor");
    private static readonly int SkyMidColorId = Shader.PropertyToID("SkyMidColor");
    private static readonly int SkyBottomColorId = Shader.PropertyToID("SkyBottomColor");
    /// <summary>
    /// Rain registry keyed by StormVisual instance ID. SeenRainIds and StaleRainIds are scratch
    /// collections reused by RefreshRainBindings so each pass does not allocate, and they only hold
    /// meaning during that call.
    /// </summary>
    private static readonly Dictionary<int, RainBinding> RainBindings = new Dictionary<int, RainBinding>();
    private static readonly HashSet<int> SeenRainIds = new HashSet<int>();
    private static readonly List<int> StaleRainIds = new List<int>();

    /// <summary>
    /// Handle of the scene the cached bindings belong to. int.MinValue never equals a real handle
    /// or the 0 used for an invalid scene, so the first pass always counts as a scene change.
    /// </summary>
    private static int _sceneHandle = int.MinValue;
    private static DayNightManager _dayNight;
    private static Light _sun;
    private static Light _moon;
    private static Color _moonColor = Color.white;
    private static Color _skyColor = Color.white;
    private static Color _rainColor = Color.white;
    private static float _rainIntensity = 1f;
    private static int _segmentSignature;
    /// <summary>
    /// Unscaled time at which the next timed discovery pass is due; 0 makes the next RebindIfNeeded
    /// run at once.
    /// </summary>
    private static float _nextDiscoveryAt;
    private static bool _discoveryDirty = true;
    /// <summary>
    /// Set for the duration of a discovery pass so that nested RebindIfNeeded calls return instead
    /// of re-entering.
    /// </summary>
    private static bool _rebindInProgress;
    /// <summary>
    /// Values captured by CaptureSkySunAndMoonDefaults whenever the bound manager or lights change;
    /// they are the fallback when no DayNightManager can recompute the cycle.
    /// </summary>
    private static Color _originalSkyTop;
    private static Color _originalSkyMid;
    private static Color _originalSkyBottom;
    private static Color _originalSunColor;
    private static bool _originalSunEnabled;
    /// <summary>
    /// True after an ApplyRain that hid rain, so a later ApplyRain with no overrides left knows it
    /// must show the particles again.
    /// </summary>
    private static bool _rainWasHidden;
    private static Color _originalMoonColor;
    private static bool _originalMoonEnabled;
    private static Color _sunColor = Color.white;

    // Moon helpers -----------------------------------------------------

    public static void SetMoonColor(Color color)
    {
        // Channels are clamped and alpha forced to 1 before storing; the flag is set before
        // binding so that ApplyMoon sees the override.
        _moonColor = Opaque(color);
        MenuFeatures.MoonColorOverride = true;
        EnsureDayNightBinding();
        ApplyMoon();
    }

    public static void SetMoonVisible(bool visible)
    {
        // Showing the moon hands it back to the cycle or to its captured state rather than just
        // enabling it, so the manager's own visibility decision wins.
        MenuFeatures.HideMoon = !visible;
        if (visible)
            RestoreDynamicMoon();
        else
        {
            EnsureDayNightBinding();
            ApplyMoon();
        }
    }

    public static void ResetMoon()
    {
        MenuFeatures.MoonColorOverride = false;
        MenuFeatures.HideMoon = false;
        RestoreDynamicMoon();
    }

    public static void ClearMoonColor()
    {
        // RestoreDynamicMoon runs only if an override was actually active; ApplyMoon afterwards
        // re-applies a HideMoon that is still set, since restoring may have re-enabled the light.
        bool was = MenuFeatures.MoonColorOverride;
        MenuFeatures.MoonColorOverride = false;
        if (was)
            RestoreDynamicMoon();
        ApplyMoon();
    }

    private static void ApplyMoon()
    {
        // Writes only when the light differs from the override, so repeated calls after every
        // cycle update cost no property sets. Without a bound moon it does nothing, and it never
        // re-enables a moon.
        if (!_moon)
            return;
        if (MenuFeatures.MoonColorOverride && _moon.color != _moonColor)
            _moon.color = _moonColor;
        if (MenuFeatures.HideMoon && _moon.enabled)
            _moon.enabled = false;
    }

    /// <summary>
    /// Resolve the scene's night light. The manager's moon field is used when set;
    /// otherwise the scene's lights are scored by name and type.
    /// </summary>
    private static Light ResolveMoonLight(Scene scene, DayNightManager manager)
    {
        // A moon assigned on the manager always wins over the name search.
        if (manager && manager.moon)
            return manager.moon;

        // Inactive lights are included, so a moon the cycle has disabled can still be found.
        Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        Light best = null;
        int bestScore = int.MinValue;
        for (int i = 0; i < lights.Length; i++)
        {
            Light light = lights[i];
            // The sun is excluded: the manager's sun when a manager is given, otherwise the cached
            // _sun.
            if (!light || !light.gameObject || !IsInScene(light, scene) || light == (manager ? manager.sun : _sun))
                continue;

            int score = 0;
            // A component's name is its GameObject's name, so a light called "Moon" matches both
            // of the next two checks. A directional "Moon" under "Lighting" scores 1000 + 1000 +
            // 200 + 50 = 2250.
            string lightName = light.name ?? string.Empty;
            string objectName = light.gameObject.name ?? string.Empty;
            string parentName = light.transform.parent ? light.transform.parent.name : string.Empty;
            if (ContainsIgnoreCase(lightName, "moon")) score += 1000;
            if (ContainsIgnoreCase(objectName, "moon")) score += 1000;
            if (ContainsIgnoreCase(parentName, "moon")) score += 750;
            if (ContainsIgnoreCase(lightName, "lunar")) score += 750;
            if (ContainsIgnoreCase(objectName, "lunar")) score += 750;
            if (light.type == LightType.Directional) score += 200;
            if (ContainsIgnoreCase(parentName, "environment")) score += 50;
            if (ContainsIgnoreCase(parentName, "lighting")) score += 50;
            // Ties keep the first light found, since only a strictly higher score replaces the
            // best.
            if (score <= bestScore)
                continue;
            bestScore = score;
            best = light;
        }

        // 200 is the directional bonus alone, so any directional light other than the sun
        // qualifies, while a point light needs a moon or lunar name match. With no candidate,
        // bestScore stays int.MinValue and null is returned.
        return bestScore >= 200 ? best : null;
    }

    private static void RestoreDynamicMoon()
    {
        // Prefers letting the bound manager recompute the moon through UpdateCycle; with no
        // manager, or if UpdateCycle throws, the captured colour and enabled state are written
        // back instead.
        try
        {
            if (_dayNight)
            {
                _dayNight.UpdateCycle();
                return;
            }
        }
        catch
        {
        }

        if (_moon)
        {
            _moon.color = _originalMoonColor;
            _moon.enabled = _originalMoonEnabled;
        }
    }

    /// <summary>
    /// True while any rain override is set; ApplyRain and NotifyStormStarted do no particle work
    /// without it.
    /// </summary>
    private static bool HasRainOverrides => MenuFeatures.RainColorOverride
                                            || MenuFeatures.RainIntensityOverride
                                            || MenuFeatures.HideRain;

    // Public controls ---------------------------------------------------

    public static void SetRainColor(Color color)
    {
        _rainColor = Opaque(color);
        MenuFeatures.RainColorOverride = true;
        EnsureRainBindings();
        ApplyRain();
    }

    public static void ClearRainColor()
    {
        bool was = MenuFeatures.RainColorOverride;
        MenuFeatures.RainColorOverride = false;
        if (was)
            RestoreRainBindings();
        ApplyRain();
    }

    public static void SetRainIntensity(float multiplier)
    {
        bool wasActive = MenuFeatures.RainIntensityOverride;
        // Negative values clamp to 0, and a multiplier of about 1 switches the override off. For
        // example, -2 becomes 0, which counts as active and zeroes the rate-over-time emission.
        // Going from active back to 1 restores the saved emission multipliers before ApplyRain
        // runs.
        _rainIntensity = Mathf.Max(0f, multiplier);
        MenuFeatures.RainIntensityOverride = !Mathf.Approximately(_rainIntensity, 1f);
        EnsureRainBindings();
        if (wasActive && !MenuFeatures.RainIntensityOverride)
            RestoreRainBindings();
        ApplyRain();
    }

    public static void SetRainVisible(bool visible)
    {
        MenuFeatures.HideRain = !visible;
        if (visible)
        {
            // RestoreVisibility only re-enables systems this code hid; ApplyRain then keeps any
            // colour or intensity override in force.
            RestoreRainVisibility();
            ApplyRain();
        }
        else
        {
            EnsureRainBindings();
            ApplyRain();
        }
    }

    public static void ResetRain()
    {
        // Clears every rain flag and restores all bound systems' saved values; no ApplyRain
        // follows because no override remains.
        MenuFeatures.RainColorOverride = false;
        MenuFeatures.RainIntensityOverride = false;
        _rainIntensity = 1f;
        MenuFeatures.HideRain = false;
        RestoreRainBindings();
    }

    private static void EnsureRainBindings()
    {
        // Skips discovery when bindings already exist and nothing marked them dirty. Otherwise a
        // forced pass runs, which returns at once if a pass is already in progress.
        if (RainBindings.Count > 0 && !_discoveryDirty)
            return;
        RebindIfNeeded(force: true);
    }

    private static void RefreshRainBindings(Scene scene, bool restoreMissing)
    {
        // This overload leaves out inactive objects, so a disabled storm is not seen and its
        // binding is treated as stale below.
        StormVisual[] systems = UnityEngine.Object.FindObjectsByType<StormVisual>(FindObjectsSortMode.None);
        SeenRainIds.Clear();
        for (int i = 0; i < systems.Length; i++)
        {
            StormVisual visual = systems[i];
            if (!visual || visual.stormType != StormVisual.StormType.Rain || !IsInScene(visual, scene))
                continue;
            int id = visual.GetInstanceID();
            SeenRainIds.Add(id);
            GetOrCreateRainBinding(visual);
        }

        StaleRainIds.Clear();
        // Bindings whose visual was destroyed or not found this pass are collected first, because
        // the dictionary cannot be modified while it is enumerated.
        foreach (KeyValuePair<int, RainBinding> pair in RainBindings)
        {
            if (!pair.Value.Visual || !SeenRainIds.Contains(pair.Key))
                StaleRainIds.Add(pair.Key);
        }
        for (int i = 0; i < StaleRainIds.Count; i++)
        {
            int id = StaleRainIds[i];
            // restoreMissing lets a storm that vanished from discovery get its saved particle
            // values back before its binding is dropped.
            if (restoreMissing && RainBindings.TryGetValue(id, out RainBinding stale))
                stale.Restore();
            RainBindings.Remove(id);
        }
        StaleRainIds.Clear();
        // Reset because the set of bound systems has changed; the ApplyRain that follows each pass
        // sets it again.
        _rainWasHidden = false;
    }

    private static RainBinding GetOrCreateRainBinding(StormVisual visual)
    {
        int id = visual.GetInstanceID();
        // A cached binding is reused only if the visual's part array still holds the same systems
        // in the same order. Otherwise the old binding undoes its changes before a fresh one
        // snapshots the current values.
        if (RainBindings.TryGetValue(id, out RainBinding binding) && binding.MatchesCurrentSystems())
            return binding;
        binding?.Restore();
        binding = new RainBinding(visual);
        RainBindings[id] = binding;
        return binding;
    }

    private static void ApplyRain()
    {
        // With no rain override left, particles are shown again only if the last apply hid them,
        // so visibility changed elsewhere is not touched on every tick.
        if (!HasRainOverrides)
        {
            if (_rainWasHidden)
                RestoreRainVisibility();
            _rainWasHidden = false;
            return;
        }
        foreach (RainBinding binding in RainBindings.Values)
        {
            binding.Apply(MenuFeatures.RainColorOverride, _rainColor,
                MenuFeatures.RainIntensityOverride, _rainIntensity, MenuFeatures.HideRain);
        }
        _rainWasHidden = MenuFeatures.HideRain;
    }

    private static void RestoreRainBindings()
    {
        foreach (RainBinding binding in RainBindings.Values)
            binding.Restore();
        _rainWasHidden = false;
    }

    private static void RestoreRainVisibility()
    {
        foreach (RainBinding binding in RainBindings.Values)
            binding.RestoreVisibility();
    }

    /// <summary>
    /// Status text; for example, a manager with a sun, no moon and one storm gives "DayNightManager
    /// · sun · no moon · 1 rain system".
    /// </summary>
    public static string BindingDescription
        => (_dayNight ? "DayNightManager" : "no sky")
            + " · " + (_sun ? "sun" : "no sun")
            + " · " + (_moon ? "moon" : "no moon")
            + " · " + RainBindings.Count + " rain system" + (RainBindings.Count == 1 ? string.Empty : "s");

    /// <summary>
    /// Discovery is throttled: scene/segment changes and dirty marks trigger a
    /// pass right away; otherwise it runs every second while overrides are active
    /// and every five seconds when idle.
    /// </summary>
    public static void Tick()
    {
        RebindIfNeeded(force: false);
    }

    /// <summary>
    /// Restores every override before clearing the registry.
    /// </summary>
    public static void ResetAll()
    {
        // Each reset runs while the bindings are still held so originals can be written back; only
        // then is the registry dropped and the sentinel state restored, so the next pass
        // rediscovers everything.
        ResetSky();
        ResetRain();
        ResetSun();
        ResetMoon();
        RainBindings.Clear();
        SeenRainIds.Clear();
        StaleRainIds.Clear();
        _dayNight = null;
        _sun = null;
        _moon = null;
        _sceneHandle = int.MinValue;
        _segmentSignature = 0;
        _nextDiscoveryAt = 0f;
        _discoveryDirty = true;
        _rebindInProgress = false;
    }

    public static void SetSkyColor(Color color)
    {
        _skyColor = Opaque(color);
        MenuFeatures.SkyColorOverride = true;
        EnsureDayNightBinding();
        ApplySky();
    }

    public static void ResetSky()
    {
        // The sky has no hide flag; resetting only hands the shader colours back when an override
        // was on.
        bool was = MenuFeatures.SkyColorOverride;
        MenuFeatures.SkyColorOverride = false;
        if (was)
            RestoreDynamicSky();
    }

    private static void ApplySky()
    {
        if (!MenuFeatures.SkyColorOverride)
            return;
        // Each global is compared before writing, so enforcement after every cycle update does not
        // set unchanged values.
        if (Shader.GetGlobalColor(SkyTopColorId) != _skyColor)
            Shader.SetGlobalColor(SkyTopColorId, _skyColor);
        if (Shader.GetGlobalColor(SkyMidColorId) != _skyColor)
            Shader.SetGlobalColor(SkyMidColorId, _skyColor);
        if (Shader.GetGlobalColor(SkyBottomColorId) != _skyColor)
            Shader.SetGlobalColor(SkyBottomColorId, _skyColor);
    }

    private static void RestoreDynamicSky()
    {
        // UpdateCycle is relied on to rewrite the sky globals. With no manager, or if it throws,
        // the colours captured at bind time are written directly.
        try
        {
            if (_dayNight)
                _dayNight.UpdateCycle();
            else
            {
                Shader.SetGlobalColor(SkyTopColorId, _originalSkyTop);
                Shader.SetGlobalColor(SkyMidColorId, _originalSkyMid);
                Shader.SetGlobalColor(SkyBottomColorId, _originalSkyBottom);
            }
        }
        catch
        {
            Shader.SetGlobalColor(SkyTopColorId, _originalSkyTop);
            Shader.SetGlobalColor(SkyMidColorId, _originalSkyMid);
            Shader.SetGlobalColor(SkyBottomColorId, _originalSkyBottom);
        }
    }

    public static void SetSunColor(Color color)
    {
        _sunColor = Opaque(color);
        MenuFeatures.SunColorOverride = true;
        // The flag is set before binding so that ApplySun sees the override.
        EnsureDayNightBinding();
        ApplySun();
    }

    public static void SetSunVisible(bool visible)
    {
        // Showing the sun defers to the cycle or the captured state; hiding only disables the
        // light in ApplySun.
        MenuFeatures.HideSun = !visible;
        if (visible)
            RestoreDynamicSun();
        else
        {
            EnsureDayNightBinding();
            ApplySun();
        }
    }

    public static void ResetSun()
    {
        MenuFeatures.SunColorOverride = false;
        MenuFeatures.HideSun = false;
        RestoreDynamicSun();
    }

    public static void ClearSunColor()
    {
        // Restores only if an override was active; ApplySun afterwards keeps a HideSun that is
        // still set.
        bool was = MenuFeatures.SunColorOverride;
        MenuFeatures.SunColorOverride = false;
        if (was)
            RestoreDynamicSun();
        ApplySun();
    }

    private static void CaptureSkySunAndMoonDefaults()
    {
        // Called only when BindDayNightManager changes a binding, so the snapshot reflects the
        // scene at that moment. Sun and moon values keep their previous contents when that light
        // is missing.
        _originalSkyTop = Shader.GetGlobalColor(SkyTopColorId);
        _originalSkyMid = Shader.GetGlobalColor(SkyMidColorId);
        _originalSkyBottom = Shader.GetGlobalColor(SkyBottomColorId);
        if (_sun)
        {
            _originalSunColor = _sun.color;
            _originalSunEnabled = _sun.enabled;
        }
        if (_moon)
        {
            _originalMoonColor = _moon.color;
            _originalMoonEnabled = _moon.enabled;
        }
    }

    private static void ApplySun()
    {
        // Refills the sun from the bound manager if the cached reference was lost.
        if (!_sun && _dayNight)
            _sun = _dayNight.sun;
        if (!_sun)
            return;
        if (MenuFeatures.SunColorOverride && _sun.color != _sunColor)
            _sun.color = _sunColor;
        if (MenuFeatures.HideSun && _sun.enabled)
            _sun.enabled = false;
    }

    private static void RestoreDynamicSun()
    {
        // Same order as the moon: a manager recompute first, then captured values when there is no
        // manager or UpdateCycle throws.
        try
        {
            if (_dayNight)
            {
                _dayNight.UpdateCycle();
                return;
            }
        }
        catch
        {
        }

        if (_sun)
        {
            _sun.color = _originalSunColor;
            _sun.enabled = _originalSunEnabled;
        }
    }

    /// <summary>
    /// True while any sky, sun or moon override is set. EnforceAfterDayNightUpdate does nothing
    /// otherwise, and together with HasRainOverrides this picks the discovery interval.
    /// </summary>
    private static bool HasDayNightOverrides => MenuFeatures.SkyColorOverride
                                                || MenuFeatures.SunColorOverride
                                                || MenuFeatures.HideSun
                                                || MenuFeatures.MoonColorOverride
                                                || MenuFeatures.HideMoon;

    private static bool HasAnyOverrides => HasDayNightOverrides || HasRainOverrides;

    /// <summary>
    /// Marks discovery dirty and rebinds immediately. A supplied DayNightManager
    /// in the active scene is adopted directly.
    /// </summary>
    public static void NotifyEnvironmentChanged(DayNightManager manager = null)
    {
        // Marking dirty and zeroing the due time makes the forced pass below rediscover instead of
        // trusting the cache.
        _discoveryDirty = true;
        _nextDiscoveryAt = 0f;
        Scene scene = SceneManager.GetActiveScene();
        // Adoption comes first, so a manager from a newly loaded scene is not bound and then wiped
        // by a later scene-change clear.
        AdoptSceneIfChanged(scene);
        if (manager && IsInScene(manager, scene))
            BindDayNightManager(manager, scene);
        RebindIfNeeded(force: true);
        ApplyDayNightOverrides();
        ApplyRain();
    }

    /// <summary>
    /// Re-applies the current sky, sun and moon overrides after the manager has
    /// updated its cycle, picking up any sun/moon references it rebound in the
    /// active scene.
    /// </summary>
    public static void EnforceAfterDayNightUpdate(DayNightManager manager)
    {
        // Returns early when nothing sky-related is overridden, leaving the manager's own update
        // untouched.
        if (!manager || !HasDayNightOverrides)
            return;
        Scene activeScene = SceneManager.GetActiveScene();
        if (!IsInScene(manager, activeScene))
            return;
        AdoptSceneIfChanged(activeScene);
        // Rebinding to the given manager picks up any sun or moon reference it changed during its
        // update before the overrides are re-applied.
        BindDayNightManager(manager, activeScene);
        ApplyDayNightOverrides();
    }

    /// <summary>
    /// Applies the current rain override to a newly started rain storm's
    /// particle systems.
    /// </summary>
    public static void NotifyStormStarted(StormVisual visual)
    {
        if (!visual || visual.stormType != StormVisual.StormType.Rain || !HasRainOverrides)
            return;
        Scene activeScene = SceneManager.GetActiveScene();
        if (!IsInScene(visual, activeScene))
            return;
        AdoptSceneIfChanged(activeScene);
        // The binding is created on demand, so a storm that starts between discovery passes is
        // overridden at once rather than on the next timed pass.
        GetOrCreateRainBinding(visual).Apply(MenuFeatures.RainColorOverride, _rainColor,
            MenuFeatures.RainIntensityOverride, _rainIntensity, MenuFeatures.HideRain);
    }

    private static void ApplyDayNightOverrides()
    {
        ApplySky();
        ApplySun();
        ApplyMoon();
    }

    // Discovery and lifecycle -----------------------------------------

    private static bool ContainsIgnoreCase(string value, string search)
        => !string.IsNullOrEmpty(value) && value.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;

    private static void RebindIfNeeded(bool force)
    {
        if (_rebindInProgress)
            return;
        Scene activeScene = SceneManager.GetActiveScene();
        // An invalid active scene maps to handle 0, matching AdoptSceneIfChanged.
        int sceneHandle = activeScene.IsValid() ? activeScene.handle : 0;
        bool sceneChanged = sceneHandle != _sceneHandle;
        int segmentSignature = ResolveSegmentSignature();
        bool segmentChanged = segmentSignature != _segmentSignature;
        // A pass runs when forced, dirty, on a scene or segment change, or once the timer expires;
        // otherwise Tick returns after these cheap checks.
        bool due = force || _discoveryDirty || sceneChanged || segmentChanged || Time.unscaledTime >= _nextDiscoveryAt;
        if (!due)
            return;

        _rebindInProgress = true;
        try
        {
            // The next due time is set before the work, so a pass that throws still waits a full
            // interval before the timer alone triggers it again.
            _nextDiscoveryAt = Time.unscaledTime + (HasAnyOverrides ? ActiveDiscoveryInterval : IdleDiscoveryInterval);
            if (sceneChanged)
                AdoptSceneIfChanged(activeScene);
            _sceneHandle = sceneHandle;
            _segmentSignature = segmentSignature;
            BindDayNightManager(ResolveDayNightManager(activeScene), activeScene);
            // On a scene change, adoption has just cleared the registry, so no old-scene binding
            // is restored; within the same scene, storms that vanished get their values back.
            RefreshRainBindings(activeScene, restoreMissing: !sceneChanged);
            ApplyDayNightOverrides();
            ApplyRain();
            // Cleared only after a pass completes; if any step throws, the flag stays set and the
            // next call runs another pass.
            _discoveryDirty = false;
        }
        finally
        {
            _rebindInProgress = false;
        }
    }

    private static void AdoptSceneIfChanged(Scene scene)
    {
        // Dropping every cached reference on a handle change keeps objects from the previous scene
        // from being written to or restored.
        int sceneHandle = scene.IsValid() ? scene.handle : 0;
        if (sceneHandle == _sceneHandle)
            return;
        RainBindings.Clear();
        SeenRainIds.Clear();
        StaleRainIds.Clear();
        _dayNight = null;
        _sun = null;
        _moon = null;
        _sceneHandle = sceneHandle;
        _segmentSignature = ResolveSegmentSignature();
        _discoveryDirty = true;
        _nextDiscoveryAt = 0f;
    }

    private static void EnsureDayNightBinding()
    {
        // Resolution is skipped only when a manager is bound, its sun is the cached one and a moon
        // was found; a scene with no moon light therefore re-resolves on every call.
        if (_dayNight && _sun == _dayNight.sun && _moon)
            return;
        Scene activeScene = SceneManager.GetActiveScene();
        BindDayNightManager(ResolveDayNightManager(activeScene), activeScene);
    }

    private static void BindDayNightManager(DayNightManager manager, Scene scene)
    {
        Light sun = manager ? manager.sun : null;
        Light moon = ResolveMoonLight(scene, manager);
        // Unchanged bindings return early so the captured originals are not re-captured on every
        // call while overrides are applied.
        if (manager == _dayNight && sun == _sun && moon == _moon)
            return;
        _dayNight = manager;
        _sun = sun;
        _moon = moon;
        CaptureSkySunAndMoonDefaults();
    }

    private static DayNightManager ResolveDayNightManager(Scene scene)
    {
        // The manager's static instance is preferred when it lives in the scene; otherwise the
        // first active manager found in the scene is used.
        DayNightManager current = DayNightManager.instance;
        if (current && IsInScene(current, scene))
            return current;
        DayNightManager[] managers = UnityEngine.Object.FindObjectsByType<DayNightManager>(FindObjectsSortMode.None);
        for (int i = 0; i < managers.Length; i++)
        {
            DayNightManager manager = managers[i];
            if (manager && IsInScene(manager, scene))
                return manager;
        }
        return null;
    }

    private static int ResolveSegmentSignature()
    {
        // Combines the current segment's parent instance ID with its biome so that moving to
        // another segment triggers discovery. For example, parent ID 10 and biome 2 give (10 *
        // 397) ^ 2 = 3970 ^ 2 = 3968. Multiplication wraps on overflow, no map gives 0, and any
        // exception, including a null segment reaching the biome read, also yields 0.
        try
        {
            if (!MapHandler.Exists)
                return 0;
            MapHandler.MapSegment segment = MapHandler.CurrentMapSegment;
            int parent = segment?.segmentParent ? segment.segmentParent.GetInstanceID() : 0;
            return (parent * 397) ^ (int)segment.biome;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// An invalid scene accepts a component from any scene.
    /// </summary>
    private static bool IsInScene(Component component, Scene scene)
        => component && component.gameObject && (!scene.IsValid() || component.gameObject.scene == scene);

    /// <summary>
    /// For example, (1.2, -0.1, 0.5, 0.3) becomes (1, 0, 0.5, 1).
    /// </summary>
    private static Color Opaque(Color value)
        => new Color(Mathf.Clamp01(value.r), Mathf.Clamp01(value.g), Mathf.Clamp01(value.b), 1f);

    /// <summary>
    /// Holds one ParticleBinding per system in the visual's part array, in the same order, and
    /// remembers the last requested override state so that Apply can skip redundant writes.
    /// </summary>
    private sealed class RainBinding
    {
        private readonly ParticleBinding[] _particles;
        private bool _hasApplied;
        private Color _lastColor;
        private bool _lastColorOverride;
        private bool _lastHidden;
        private float _lastIntensity;
        private bool _lastIntensityOverride;

        public RainBinding(StormVisual visual)
        {
            Visual = visual;
            // A missing visual or part array gives an empty binding whose calls do nothing.
            ParticleSystem[] systems = visual && visual.part != null ? visual.part : Array.Empty<ParticleSystem>();
            _particles = new ParticleBinding[systems.Length];
            for (int i = 0; i < systems.Length; i++) _particles[i] = new ParticleBinding(systems[i]);
        }

        public StormVisual Visual { get; }

        public void Apply(bool colorOverride, Color color, bool intensityOverride, float intensity, bool hidden)
        {
            if (!Visual)
                return;
            // Skip the module writes when neither the requested state nor the
            // particle systems' current state has changed.
            if (_hasApplied && _lastColorOverride == colorOverride
                && (!_lastColorOverride || _lastColor.Equals(color))
                && _lastIntensityOverride == intensityOverride
                && (!_lastIntensityOverride || Mathf.Approximately(_lastIntensity, intensity))
                && _lastHidden == hidden)
            {
                // Even with an unchanged request, a system the game changed since the last apply,
                // such as a re-enabled renderer, forces a full re-apply.
                bool matching = true;
                for (int i = 0; i < _particles.Length; i++)
                {
                    if (!_particles[i].MatchesState(colorOverride, color, intensityOverride, intensity, hidden))
                    {
                        matching = false;
                        break;
                    }
                }
                if (matching)
                    return;
            }
            for (int i = 0; i < _particles.Length; i++)
                _particles[i].Apply(colorOverride, color, intensityOverride, intensity, hidden);
            _hasApplied = true;
            _lastColorOverride = colorOverride;
            _lastColor = color;
            _lastIntensityOverride = intensityOverride;
            _lastIntensity = intensity;
            _lastHidden = hidden;
        }

        public bool MatchesCurrentSystems()
        {
            if (!Visual)
                return false;
            // A null part array compares as empty, so it matches only a binding built with no
            // systems.
            ParticleSystem[] current = Visual.part ?? Array.Empty<ParticleSystem>();
            if (current.Length != _particles.Length)
                return false;
            for (int i = 0; i < current.Length; i++)
            {
                if (!_particles[i].Matches(current[i]))
                    return false;
            }
            return true;
        }

        public void Restore()
        {
            for (int i = 0; i < _particles.Length; i++) _particles[i].Restore();
            // _hasApplied is cleared so the next Apply writes unconditionally instead of trusting
            // the cached request.
            _hasApplied = false;
        }

        public void RestoreVisibility()
        {
            for (int i = 0; i < _particles.Length; i++)
                _particles[i].RestoreVisibility();
            _hasApplied = false;
        }
    }

    /// <summary>
    /// Owns the pre-override start colour, emission multiplier, renderer state and play state of
    /// one particle system; each applied flag marks which values it changed, so Restore undoes
    /// exactly those.
    /// </summary>
    private sealed class ParticleBinding
    {
        private readonly ParticleSystemRenderer _renderer;

        private readonly ParticleSystem _system;
        private bool _colorApplied;
        private float _emissionMultiplier;
        private bool _hiddenByOverride;
        private bool _intensityApplied;
        private bool _rendererEnabled;
        private ParticleSystem.MinMaxGradient _startColor;
        private bool _wasPlaying;

        public ParticleBinding(ParticleSystem system)
        {
            _system = system;
            _renderer = system ? system.GetComponent<ParticleSystemRenderer>() : null;
            _rendererEnabled = _renderer && _renderer.enabled;
            _wasPlaying = system && system.isPlaying;
            if (!system)
                return;
            // These are the values the game currently intends to use for this storm.
            _startColor = system.main.startColor;
            _emissionMultiplier = system.emission.rateOverTimeMultiplier;
        }

        public void Apply(bool colorOverride, Color color, bool intensityOverride, float intensity, bool hidden)
        {
            if (!_system)
                return;
            ParticleSystem.MainModule main = _system.main;
            if (colorOverride)
            {
                // The snapshot is refreshed at the moment an override begins, so the values
                // restored later are the ones the game set most recently, not those from
                // construction.
                if (!_colorApplied)
                    _startColor = main.startColor;
                // Only a plain colour that differs is rewritten; a gradient or random mode is
                // replaced by a single colour.
                if (main.startColor.mode != ParticleSystemGradientMode.Color || main.startColor.color != color)
                    main.startColor = new ParticleSystem.MinMaxGradient(color);
                _colorApplied = true;
            }
            else if (_colorApplied)
            {
                main.startColor = _startColor;
                _colorApplied = false;
            }

            ParticleSystem.EmissionModule emission = _system.emission;
            if (intensityOverride)
            {
                if (!_intensityApplied)
                    _emissionMultiplier = emission.rateOverTimeMultiplier;
                // The intensity scales the snapshot rather than the live value, so repeated
                // applies don't compound; a saved 30 with intensity 0.5 gives 15 every time.
                float wanted = _emissionMultiplier * intensity;
                if (!Mathf.Approximately(emission.rateOverTimeMultiplier, wanted))
                    emission.rateOverTimeMultiplier = wanted;
                _intensityApplied = true;
            }
            else if (_intensityApplied)
            {
                emission.rateOverTimeMultiplier = _emissionMultiplier;
                _intensityApplied = false;
            }

            if (hidden)
            {
                // Renderer and play state are captured only on the first hide, so later applies
                // while hidden don't record the hidden state as the original.
                if (!_hiddenByOverride)
                {
                    _rendererEnabled = _renderer && _renderer.enabled;
                    _wasPlaying = _system.isPlaying;
                }
                EnsureHidden();
                _hiddenByOverride = true;
            }
            else if (_hiddenByOverride)
                RestoreVisibility();
        }

        public bool MatchesState(bool colorOverride, Color color, bool intensityOverride, float intensity, bool hidden)
        {
            // A destroyed system counts as matching so it never forces a re-apply.
            if (!_system)
                return true;
            ParticleSystem.MinMaxGradient startColor = _system.main.startColor;
            bool colorMatches = colorOverride
                ? startColor.mode == ParticleSystemGradientMode.Color && startColor.color == color
                : !_colorApplied;
            if (!colorMatches)
                return false;
            bool intensityMatches = intensityOverride
                ? Mathf.Approximately(_system.emission.rateOverTimeMultiplier, _emissionMultiplier * intensity)
                : !_intensityApplied;
            if (!intensityMatches)
                return false;
            // Hidden is satisfied by a missing or disabled renderer; when not hidden, the system
            // matches only if this binding isn't hiding it.
            return hidden ? !_renderer || !_renderer.enabled : !_hiddenByOverride;
        }

        public bool Matches(ParticleSystem system) => _system == system;

        private void EnsureHidden()
        {
            // Hide the renderer on the storm's own particle object.
            if (_renderer && _renderer.enabled)
                _renderer.enabled = false;
        }

        public void Restore()
        {
            if (!_system)
                return;
            // Only undo the values TelvaRen changed; the particle system itself is not reset.
            ParticleSystem.MainModule main = _system.main;
            // Each value is written back only if this binding changed it; visibility is then
            // handled by RestoreVisibility.
            if (_colorApplied)
                main.startColor = _startColor;
            _colorApplied = false;
            ParticleSystem.EmissionModule emission = _system.emission;
            if (_intensityApplied)
                emission.rateOverTimeMultiplier = _emissionMultiplier;
            _intensityApplied = false;
            RestoreVisibility();
        }

        public void RestoreVisibility()
        {
            if (!_system || !_hiddenByOverride)
                return;
            // The renderer returns to its state at hiding time. Play(true) also starts child
            // systems, and it runs only when the system was playing when hidden and has stopped
            // since.
            if (_renderer)
                _renderer.enabled = _rendererEnabled;
            // Only resume rain that was playing when it was hidden.
            if (_wasPlaying && !_system.isPlaying)
                _system.Play(true);
            _hiddenByOverride = false;
        }
    }
}
