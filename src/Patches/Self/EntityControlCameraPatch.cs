/*
 * A postfix runs after the game places the camera in CharacterCam. While EntityControlRuntime
 * supplies an override pose, the postfix moves the camera to a smoothed version of that pose. It
 * also raises the near clip plane to at least 0.55 for the duration of the override. On the first
 * frame without an override, it restores the near clip plane and resets smoothing. All state lives
 * in static fields that persist from frame to frame.
 */
using HarmonyLib;
using UnityEngine;
using TelvaRen.Runtime.Self;

namespace TelvaRen.Patches.Self
{
    /// <summary>
    /// Drives the local camera from the entity control camera override and
    /// lifts the near clip while that override is active.
    /// </summary>
    [HarmonyPatch]
    internal static class EntityControlCameraPatch
    {
        /// <summary>
        /// Rate passed to FRILerp.Lerp for both position and rotation smoothing.
        /// </summary>
        private const float SmoothingSpeed = 30f;
        private const float NearClipOverrideDistance = 0.55f;

        private static bool _loggedFailure;
        /// <summary>
        /// False means the next frame with an override snaps to its pose instead of blending from a
        /// stale one.
        /// </summary>
        private static bool _hadOverride;
        private static Vector3 _smoothedPosition;
        private static Quaternion _smoothedRotation = Quaternion.identity;
        private static Camera? _trackedCamera;
        /// <summary>
        /// Near clip value captured when an override session begins, restored by
        /// RestoreNearClipIfNeeded.
        /// </summary>
        private static float _originalNearClipPlane;
        private static bool _nearClipOverridden;

        [HarmonyPatch(typeof(MainCameraMovement), "CharacterCam")]
        [HarmonyPostfix]
        private static void Postfix(MainCameraMovement __instance)
        {
            try
            {
                if (!EntityControlRuntime.TryGetCameraOverride(out var position, out var rotation))
                {
                    _hadOverride = false;
                    RestoreNearClipIfNeeded();
                    return;
                }

                ApplyNearClipOverride(__instance);

                if (!_hadOverride)
                {
                    _smoothedPosition = position;
                    _smoothedRotation = rotation;
                    _hadOverride = true;
                }
                else
                {
                    _smoothedPosition = FRILerp.Lerp(
                        _smoothedPosition, position, SmoothingSpeed, false);
                    _smoothedRotation = FRILerp.Lerp(
                        _smoothedRotation, rotation, SmoothingSpeed);
                }

                // Because this is a postfix, the pose set here replaces the one CharacterCam just
                // applied.
                __instance.transform.SetPositionAndRotation(
                    _smoothedPosition, _smoothedRotation);
            }
            catch (System.Exception ex)
            {
                // Resets so the next successful frame snaps; _loggedFailure is never cleared, so
                // only the first failure is ever logged.
                _hadOverride = false;
                RestoreNearClipIfNeeded();
                if (_loggedFailure)
                    return;
                _loggedFailure = true;
                Debug.LogWarning($"[TelvaRen] {nameof(EntityControlCameraPatch)}.CharacterCam threw; falling back to vanilla. {ex}");
            }
        }

        private static void ApplyNearClipOverride(MainCameraMovement instance)
        {
            Camera? camera = instance.GetComponent<Camera>();
            if (!camera) return;

            // Records the original only once per session; otherwise the already raised value would
            // be saved as the original on later frames.
            if (!_nearClipOverridden)
            {
                _trackedCamera = camera;
                _originalNearClipPlane = camera.nearClipPlane;
                _nearClipOverridden = true;
            }

            // Only ever raises the value: 0.3 becomes 0.55, while 1.0 is left alone.
            if (camera.nearClipPlane < NearClipOverrideDistance)
                camera.nearClipPlane = NearClipOverrideDistance;
        }

        private static void RestoreNearClipIfNeeded()
        {
            if (!_nearClipOverridden) return;
            // If the tracked camera was destroyed, the write is skipped but the session state is
            // still cleared.
            if (_trackedCamera) _trackedCamera.nearClipPlane = _originalNearClipPlane;
            _trackedCamera = null;
            _nearClipOverridden = false;
        }
    }
}
