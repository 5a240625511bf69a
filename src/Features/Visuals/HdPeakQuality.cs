/*
 * Switches rendering to a fixed higher-quality profile and puts the previous one back when turned
 * off. Enabling saves the current QualitySettings once, sets HdPeakRuntime.Enabled, then applies
 * texture, antialiasing, filtering and shadow settings along with the runtime's clamped LOD bias
 * and render distance. It also raises each active camera's far clip to at least that distance,
 * remembering the value each camera had first. OnTick reapplies everything at most every half
 * second, so slider changes and new cameras are picked up.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals
{
    public class HdPeakQuality : Feature
    {
        private AnisotropicFiltering _anisotropicFiltering;
        private int _antiAliasing;
        private bool _captured;
        /// <summary>
        /// Stores the far clip each camera had the first time it was touched. Later raises never
        /// overwrite it, so a restore always returns the camera's own value.
        /// </summary>
        private readonly Dictionary<Camera, float> _cameraFarClipPlanes = new Dictionary<Camera, float>();
        private float _lodBias;
        /// <summary>
        /// Compared against Time.unscaledTime, so the refresh keeps running when the game's time
        /// scale is zero.
        /// </summary>
        private float _nextCameraCheck;
        private float _shadowDistance;
        private ShadowResolution _shadowResolution;
        private int _textureMipmapLimit;

        public HdPeakQuality()
        {
            Name = "HD Peak Quality";
            Description = "Applies higher texture, antialiasing, anisotropic filtering, shadow, LOD, and camera distance settings.";
        }

        protected override void OnEnable()
        {
            CaptureOriginals();
            HdPeakRuntime.Enabled = true;
            ApplyQualitySettings();
            ApplyCameraSettings();
        }

        protected override void OnDisable()
        {
            HdPeakRuntime.Enabled = false;
            RestoreQualitySettings();
            RestoreCameraSettings();

            // The originals are recaptured on the next enable.
            _captured = false;
        }

        public override void OnTick()
        {
            // For example, a tick at 10.2 s applies and sets the next check to 10.7 s. Ticks
            // before then return at once.
            if (Time.unscaledTime < _nextCameraCheck) return;
            _nextCameraCheck = Time.unscaledTime + 0.5f;

            ApplyQualitySettings();
            ApplyCameraSettings();
        }

        private void CaptureOriginals()
        {
            // Guards the saved values so they never hold this feature's own settings.
            if (_captured) return;
            _captured = true;
            _textureMipmapLimit = QualitySettings.globalTextureMipmapLimit;
            _antiAliasing = QualitySettings.antiAliasing;
            _anisotropicFiltering = QualitySettings.anisotropicFiltering;
            _lodBias = QualitySettings.lodBias;
            _shadowDistance = QualitySettings.shadowDistance;
            _shadowResolution = QualitySettings.shadowResolution;
        }

        private static void ApplyQualitySettings()
        {
            // Clamped to 100–3000 whatever the runtime holds, and this value also sets the shadow
            // distance.
            float renderDistance = Mathf.Clamp(HdPeakRuntime.RenderDistance, 100f, 3000f);
            // A mipmap limit of 0 means textures are used at full resolution.
            QualitySettings.globalTextureMipmapLimit = 0;
            QualitySettings.antiAliasing = 4;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            QualitySettings.lodBias = Mathf.Clamp(HdPeakRuntime.LodBias, 0.5f, 6f);
            QualitySettings.shadowDistance = renderDistance;
            QualitySettings.shadowResolution = ShadowResolution.High;
        }

        private void ApplyCameraSettings()
        {
            float renderDistance = Mathf.Clamp(HdPeakRuntime.RenderDistance, 100f, 3000f);
            foreach (Camera camera in Camera.allCameras)
            {
                // Destroyed cameras compare as false in Unity, and those and inactive ones are
                // skipped without being recorded.
                if (!camera || !camera.isActiveAndEnabled) continue;
                if (!_cameraFarClipPlanes.TryGetValue(camera, out float originalFarClip))
                {
                    originalFarClip = camera.farClipPlane;
                    _cameraFarClipPlanes[camera] = originalFarClip;
                }
                // Max never lowers a camera's own reach. An original of 1000 with distance 500
                // stays at 1000, and with distance 1500 it becomes 1500.
                camera.farClipPlane = Mathf.Max(originalFarClip, renderDistance);
            }
        }

        private void RestoreQualitySettings()
        {
            // If nothing was captured there is nothing to restore, so the current settings are
            // left as they are.
            if (!_captured) return;
            QualitySettings.globalTextureMipmapLimit = _textureMipmapLimit;
            QualitySettings.antiAliasing = _antiAliasing;
            QualitySettings.anisotropicFiltering = _anisotropicFiltering;
            QualitySettings.lodBias = _lodBias;
            QualitySettings.shadowDistance = _shadowDistance;
            QualitySettings.shadowResolution = _shadowResolution;
        }

        private void RestoreCameraSettings()
        {
            foreach (KeyValuePair<Camera, float> entry in _cameraFarClipPlanes)
            {
                Camera camera = entry.Key;
                // Cameras destroyed since they were recorded are skipped. The map is then cleared
                // so later enables start fresh.
                if (camera) camera.farClipPlane = entry.Value;
            }
            _cameraFarClipPlanes.Clear();
        }
    }
}
