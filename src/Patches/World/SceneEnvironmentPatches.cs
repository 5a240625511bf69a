/*
 * Postfixes forward four game events to SceneEnvironmentRuntime: day/night profile blending,
 * day/night cycle updates, map initialization and storm start. Each call is wrapped so that an
 * exception is logged at most once for the whole process and then swallowed, and the game method
 * finishes normally.
 */
using System;
using HarmonyLib;
using TelvaRen.Features.World;
using TelvaRen.Runtime.World;

namespace TelvaRen.Patches.World
{
    internal static class SceneEnvironmentPatchSafety
    {
        /// <summary>
        /// Shared by every hook, so after the first failure from any of them, later failures go
        /// unlogged.
        /// </summary>
        private static bool _failureLogged;

        public static void Log(Exception exception)
        {
            if (_failureLogged)
                return;
            _failureLogged = true;
            // The warning is wrapped too, so a logging failure cannot escape from a postfix.
            try
            {
                Plugin.Log?.LogWarning("[World Atmosphere Controls] Runtime hook failed safely; " +
                    "fallback discovery remains active. " + exception.GetBaseException().Message);
            }
            catch
            {
                // Patch diagnostics must never add a second exception path.
            }
        }
    }

    [HarmonyPatch(typeof(DayNightManager), "BlendProfiles")]
    internal static class DayNightEnvironmentProfilePatch
    {
        private static void Postfix(DayNightManager __instance)
        {
            // Catching here keeps the runtime's exceptions from propagating into the game's
            // BlendProfiles.
            try { SceneEnvironmentRuntime.NotifyEnvironmentChanged(__instance); }
            catch (Exception exception) { SceneEnvironmentPatchSafety.Log(exception); }
        }
    }

    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class DayNightEnvironmentUpdatePatch
    {
        private static void Postfix(DayNightManager __instance)
        {
            try { SceneEnvironmentRuntime.EnforceAfterDayNightUpdate(__instance); }
            catch (Exception exception) { SceneEnvironmentPatchSafety.Log(exception); }
        }
    }

    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
    internal static class MapEnvironmentInitializationPatch
    {
        private static void Postfix()
        {
            // Map initialization has no DayNightManager instance, so null is passed.
            try { SceneEnvironmentRuntime.NotifyEnvironmentChanged(null); }
            catch (Exception exception) { SceneEnvironmentPatchSafety.Log(exception); }
        }
    }

    [HarmonyPatch(typeof(StormVisual), "Start")]
    internal static class RainEnvironmentStartPatch
    {
        private static void Postfix(StormVisual __instance)
        {
            // The StormVisual that has just started is handed to the runtime.
            try { SceneEnvironmentRuntime.NotifyStormStarted(__instance); }
            catch (Exception exception) { SceneEnvironmentPatchSafety.Log(exception); }
        }
    }
}
