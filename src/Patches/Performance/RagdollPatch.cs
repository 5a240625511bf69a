/*
 * Lowers the FixedUpdate rate of remote characters' ragdolls depending on their distance from the
 * camera. Prefix adds up fixed time for each ragdoll and lets the original run only once per
 * interval. Transpiler reroutes the original's two reads of Time.fixedDeltaTime through
 * AnimationStep, so each run that does happen advances by the whole interval. The state is a
 * static dictionary that is pruned every few hundred frames and cleared when throttling turns off,
 * and the first exception switches the throttling off for good. A second patch skips Bodypart.Drag
 * when the drag factor it would apply is exactly 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Patches.Performance;

[HarmonyPatch(typeof(CharacterRagdoll), "FixedUpdate", new Type[0])]
internal static class RagdollPatch
{
    /// <summary>
    /// Maps each throttled ragdoll to its accumulated time; destroyed ragdolls are removed by
    /// PruneDeadStatesIfNeeded.
    /// </summary>
    private static readonly Dictionary<CharacterRagdoll, RagdollUpdateState> UpdateStates = new();

    private static readonly List<CharacterRagdoll>
        PruneBuffer = new(16); // pre-sized; reused each prune cycle.

    private static int _lastPruneFrame;

    // Cached main camera to avoid Camera.main → FindObjectOfType per character per frame.
    private static Camera _cachedMainCamera;

    private static Vector3
        _cachedCameraPosition; // Cached transform position for batch distance calcs.

    /// <summary>
    /// -1 never equals a frame count, so the first distance lookup always refreshes the camera.
    /// </summary>
    private static int _cameraCacheFrame = -1;

    // Track throttling state transitions so we only clear UpdateStates when disabling.
    private static bool _throttlingWasEnabled;
    /// <summary>
    /// Once set by Disable, nothing here clears it, and every later call runs the original
    /// FixedUpdate.
    /// </summary>
    private static bool _disabled;
    private static bool _failureLogged;

    /// <summary>
    /// Returning true runs the original FixedUpdate for this fixed step; returning false skips it.
    /// </summary>
    private static bool Prefix(CharacterRagdoll __instance, Character ___character)
    {
        if (_disabled || !__instance || !___character)
        {
            return true;
        }

        try
        {
            // The local character, the scoutmaster and characters carried by a condor always run
            // at full rate, and any stored state for them is dropped.
            if (___character.IsLocal ||
                ___character.isScoutmaster ||
                (___character.data && ___character.data.carrierCondor))
            {
                UpdateStates.Remove(__instance);
                return true;
            }

            PruneDeadStatesIfNeeded();

            // When velocity protection resets an extreme velocity, this step's FixedUpdate is
            // skipped.
            if (RagdollMagnitudeProtection.TryResetExtremeVelocity(__instance, ___character))
            {
                return false;
            }

            if (!Features.MenuFeatures.ThrottleRemoteRagdolls &&
                !Runtime.Performance.CrowdCharacterOptimizationRuntime
                    .RagdollThrottlingActive)
            {
                if (_throttlingWasEnabled)
                {
                    // Feature just turned off: drop all stored state.
                    UpdateStates.Clear();
                }

                _throttlingWasEnabled = false;
                return true;
            }

            _throttlingWasEnabled = true;

            // A ragdoll with no part list runs the original and keeps no state.
            if (__instance.partList == null)
            {
                UpdateStates.Remove(__instance);
                return true;
            }

            var desiredUpdateSpeed = GetDesiredUpdateSpeed(___character);
            // A speed of zero or less means the ragdoll never updates while it stays in that
            // distance band.
            if (desiredUpdateSpeed <= 0f)
            {
                return false;
            }

            // For example, a speed of 20 gives a 0.05 s interval; with 0.02 s fixed steps, Elapsed
            // goes 0.02, 0.04, 0.06, the original runs on the third step, and 0.01 carries over.
            var updateInterval = 1f / desiredUpdateSpeed;
            if (!UpdateStates.TryGetValue(__instance, out var state))
            {
                UpdateStates.Add(__instance, state = new RagdollUpdateState());
            }

            state.Elapsed += Time.fixedDeltaTime;
            if (state.Elapsed < updateInterval)
            {
                return false;
            }

            state.Elapsed -= updateInterval;
            // Limits the carried-over time to one interval, so a shrinking interval doesn't leave
            // a long run of back-to-back catch-up updates.
            if (state.Elapsed > updateInterval * 2f)
            {
                state.Elapsed = updateInterval;
            }

            // Preserve Time.deltaTime based timers and damping across throttled frames.
            state.AnimationDelta = updateInterval;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception turns throttling off for good, and this call still runs the original.
            Disable(ex);
            return true;
        }
    }

    /// <summary>
    /// Passes every instruction through, and after each fixedDeltaTime read pushes the ragdoll
    /// (argument 0) and calls AnimationStep, which replaces the value on the stack; anything other
    /// than exactly two reads throws, so the patch is not applied with only some reads rerouted.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var step = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedDeltaTime));
        var replacement = AccessTools.Method(typeof(RagdollPatch), nameof(AnimationStep));
        var matches = 0;
        foreach (var code in instructions)
        {
            yield return code;
            if (!code.Calls(step))
            {
                continue;
            }

            matches++;
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call, replacement);
        }

        if (matches != 2)
        {
            throw new InvalidOperationException(
                "Native ragdoll animation timing changed.");
        }
    }

    /// <summary>
    /// Ragdolls without state, meaning unthrottled, excluded or pruned ones, keep the native step.
    /// </summary>
    private static float AnimationStep(float native, CharacterRagdoll ragdoll)
    {
        return UpdateStates.TryGetValue(ragdoll, out var state)
            ? state.AnimationDelta
            : native;
    }

    /// <summary>
    /// Picks a speed band by comparing squared distances, which avoids a square root; for example,
    /// with medium 30 and far 60, a distance of 40 gives 1600, which is above 900 but not above
    /// 3600, so the medium speed is used.
    /// </summary>
    private static float GetDesiredUpdateSpeed(Character character)
    {
        var nearSpeed = Features.Performance.EntityPerformanceSettings
            .CharacterUpdateSpeed;
        var distSqr = GetCharacterDistanceSqr(character);
        var farDist =
            Features.Performance.EntityPerformanceSettings.CharacterFarDistance;
        var mediumDist = Features.Performance.EntityPerformanceSettings
            .CharacterMediumDistance;
        var farDistSqr = farDist * farDist;
        var mediumDistSqr = mediumDist * mediumDist;
        if (distSqr > farDistSqr)
        {
            return Features.Performance.EntityPerformanceSettings
                .CharacterFarUpdateSpeed;
        }

        if (distSqr > mediumDistSqr)
        {
            return Features.Performance.EntityPerformanceSettings
                .CharacterMediumUpdateSpeed;
        }

        return nearSpeed;
    }

    /// <summary>
    /// With no character or no main camera the distance is 0, which puts the character in the near
    /// band.
    /// </summary>
    private static float
        GetCharacterDistanceSqr(Character character) // Calculates squared camera-to-character distance.
    {
        if (!character)
        {
            return 0f;
        }

        var frame = Time.frameCount;
        if (_cameraCacheFrame != frame)
        {
            _cameraCacheFrame = frame;
            _cachedMainCamera = Camera.main;
            if (_cachedMainCamera)
            {
                _cachedCameraPosition =
                    _cachedMainCamera.transform.position; // Camera pos cached once per frame.
            }
        }

        if (!_cachedMainCamera)
        {
            return 0f;
        }

        return (_cachedCameraPosition - character.Center).sqrMagnitude;
    }

    /// <summary>
    /// Runs only when more than 300 frames have passed since the last prune.
    /// </summary>
    private static void PruneDeadStatesIfNeeded()
    {
        // Proactively remove destroyed ragdoll entries to avoid unbounded dictionary growth.
        var frame = Time.frameCount;
        if (frame - _lastPruneFrame <= 300)
        {
            return;
        }

        _lastPruneFrame = frame;
        if (UpdateStates.Count == 0)
        {
            return; // Fast path: no entries to prune.
        }

        // Dead keys are gathered first because a dictionary can't be changed while it is being
        // enumerated; destroyed Unity objects test false.
        PruneBuffer.Clear();
        foreach (var kvp in UpdateStates)
        {
            if (!kvp.Key)
            {
                PruneBuffer.Add(kvp.Key);
            }
        }

        foreach (var key in PruneBuffer)
        {
            UpdateStates.Remove(key);
        }

        PruneBuffer.Clear();
    }

    /// <summary>
    /// Clears every cache so no stale state stays alive; the warning is logged only once.
    /// </summary>
    private static void Disable(Exception ex)
    {
        _disabled = true;
        UpdateStates.Clear();
        PruneBuffer.Clear();
        _cachedMainCamera = null;
        _cameraCacheFrame = -1;
        if (_failureLogged)
        {
            return;
        }

        _failureLogged = true;
        LogWarning("Remote ragdoll optimization disabled safely; vanilla FixedUpdate restored. ", ex);
    }

    /// <summary>
    /// Errors while logging are swallowed so that logging can't throw back into the patch.
    /// </summary>
    private static void LogWarning(string message, Exception ex)
    {
        try
        {
            Plugin.Log?.LogWarning(message + ex.GetBaseException().Message);
        }
        catch
        {
        }
    }

    private sealed class RagdollUpdateState
    {
        public float AnimationDelta;
        public float Elapsed;
    }
}

/// <summary>
/// Skips the original Drag when the drag factor it would apply works out to exactly 1.
/// </summary>
[HarmonyPatch(typeof(Bodypart), "Drag", typeof(float), typeof(bool))]
internal static class RedundantBodypartDragPatch
{
    private static bool Prefix(Bodypart __instance, float drag, bool ignoreRagdoll,
        Character ___character, bool __runOriginal)
    {
        // Respects an earlier prefix that already skipped Drag.
        if (!__runOriginal)
        {
            return false; // A prior prefix already skipped Drag.
        }

        if (!Features.MenuFeatures.FilterRedundantPhysics || !__instance)
        {
            return true;
        }

        var effectiveDrag = drag;
        if (ignoreRagdoll)
        {
            // With ignoreRagdoll set, the raw drag is compared against 1.
            return effectiveDrag != 1f;
        }

        if (!___character || !___character.data)
        {
            return true;
        }

        // Lerp clamps the control value to 0..1; a control of 0 gives 1 (skipped), and drag 0.5
        // with control 0.4 gives 0.8, so the original runs.
        effectiveDrag = Mathf.Lerp(1f, drag, ___character.data.currentRagdollControll);
        return effectiveDrag != 1f;
    }
}
