/*
 * Overrides the field of view of every active camera with a user value of up to 130 degrees, and
 * restores each camera's own value when turned off. Each camera's starting FOV is recorded by
 * instance id the first time it is seen while enabled, and the first one recorded becomes the
 * slider minimum. Until the user moves the slider, cameras are held at their recorded defaults.
 * The applied value is published through FovRuntime, so the GetFov patch in the zoom feature can
 * return it.
 */
using System.Collections.Generic;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Self.Camera
{
    public class Fov : Core.NumberBoolFeature
    {
        private const float MaxFov = 130f;
        private bool _capturedDefault;
        private bool _hasExplicitValue;
        /// <summary>
        /// Maps camera instance id to the FOV the camera had when first seen, and RestoreFov uses
        /// it on disable.
        /// </summary>
        private readonly Dictionary<int, float> _defaultFovs = new();
        private UnityEngine.Camera[] _cameraBuffer = new UnityEngine.Camera[8];
        private float _defaultFov = 60f;

        public Fov()
        {
            Name = "FOV";
            Description = "Toggle custom camera field of view and adjust it from the game's default up to 130 degrees.";
            Min = _defaultFov;
            Max = MaxFov;
            Value = _defaultFov;
            Step = 1f;
            Decimals = 0;
            Unit = " deg";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.Fov";

        /// <summary>
        /// Resets zoom so it takes its base FOV again from the new value instead of easing back to
        /// a stale one.
        /// </summary>
        protected override void OnEnable()
        {
            MenuFeatures.Fov = true;
            FovRuntime.Value = Mathf.Clamp(Value, Min, Max);
            TelvaRen.Features.Self.Camera.Zoom.ZoomiesHoldZoom.Reset();
            ApplyToAllCameras(true);
        }

        protected override void OnDisable()
        {
            MenuFeatures.Fov = false;
            TelvaRen.Features.Self.Camera.Zoom.ZoomiesHoldZoom.Reset();
            ApplyToAllCameras(false);
        }

        /// <summary>
        /// Reapplies every tick, so cameras that are created later, or that the game resets, get
        /// the configured FOV again.
        /// </summary>
        public override void OnTick()
        {
            ApplyToAllCameras(true);
        }

        protected override void OnValueChanged(float newValue)
        {
            // From this point ApplyFov uses the slider value rather than each camera's captured
            // default.
            _hasExplicitValue = true;
            FovRuntime.Value = Mathf.Clamp(newValue, Min, Max);
            TelvaRen.Features.Self.Camera.Zoom.ZoomiesHoldZoom.Reset();

            if (Enabled)
            {
                ApplyToAllCameras(true);
            }
        }

        private void CaptureDefaultIfNeeded(UnityEngine.Camera cam)
        {
            var id = cam.GetInstanceID();
            if (_defaultFovs.ContainsKey(id))
            {
                return;
            }

            var captured = Mathf.Clamp(cam.fieldOfView, 1f, MaxFov);
            _defaultFovs[id] = captured;

            // Only the first camera captured sets the default and the slider Min, and later
            // cameras can only lower Min, so 70 then 60 leaves Min at 60.
            if (!_capturedDefault)
            {
                _capturedDefault = true;
                _defaultFov = captured;
                Min = captured;
                if (!_hasExplicitValue)
                {
                    Value = captured;
                }
            }
            else
            {
                Min = Mathf.Min(Min, captured);
            }
        }

        private void ApplyFov(UnityEngine.Camera cam)
        {
            // Until a value is chosen, a camera is kept at its own captured FOV instead of the
            // shared slider value.
            if (!_hasExplicitValue && _defaultFovs.TryGetValue(cam.GetInstanceID(), out var captured))
            {
                cam.fieldOfView = captured;
                return;
            }

            cam.fieldOfView = Mathf.Clamp(Value, Min, Max);
            FovRuntime.Value = cam.fieldOfView;
        }

        private void RestoreFov(UnityEngine.Camera cam)
        {
            if (_defaultFovs.TryGetValue(cam.GetInstanceID(), out var captured))
            {
                cam.fieldOfView = captured;
            }
        }

        private void ApplyToAllCameras(bool applyConfigured)
        {
            var count = UnityEngine.Camera.allCamerasCount;
            if (count <= 0)
            {
                return;
            }

            EnsureCameraBuffer(count);
            // Re-reads the count, because GetAllCameras returns how many entries it actually
            // filled.
            count = UnityEngine.Camera.GetAllCameras(_cameraBuffer);

            for (var i = 0; i < count; i++)
            {
                var cam = _cameraBuffer[i];
                // Skips cameras that were destroyed or are inactive, so they are neither captured
                // nor changed.
                if (!cam || !cam.isActiveAndEnabled)
                {
                    continue;
                }

                if (applyConfigured)
                {
                    CaptureDefaultIfNeeded(cam);
                    ApplyFov(cam);
                }
                else
                {
                    RestoreFov(cam);
                }
            }
        }

        private void EnsureCameraBuffer(int count)
        {
            if (_cameraBuffer.Length >= count)
            {
                return;
            }

            // Grows by doubling, so a buffer of 8 faced with 20 cameras becomes 32.
            var next = _cameraBuffer.Length;
            while (next < count)
            {
                next *= 2;
            }

            _cameraBuffer = new UnityEngine.Camera[next];
        }
    }

    /// <summary>
    /// Shared FOV state that the GetFov patch reads, and it reports a value only while the FOV
    /// feature is on.
    /// </summary>
    internal static class FovRuntime
    {
        public static float Value = 60f;

        public static bool TryGetFov(out float fov)
        {
            fov = 0f;
            if (!MenuFeatures.Fov)
            {
                return false;
            }

            fov = Mathf.Clamp(Value, 1f, 130f);
            return true;
        }

        /// <summary>
        /// Returns the custom FOV when the feature is on, or else the caller's fallback, which the
        /// zoom uses as its base.
        /// </summary>
        public static float GetBaseFov(float fallback)
        {
            if (!MenuFeatures.Fov)
            {
                return fallback;
            }

            return Mathf.Clamp(Value, 1f, 130f);
        }
    }
}
