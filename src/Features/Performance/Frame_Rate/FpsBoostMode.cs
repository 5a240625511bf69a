/*
 * Low-cost rendering preset that saves the current quality settings once on enable and overrides
 * them every tick while enabled. User-tunable values (texture mip limit, LOD bias, frame cap,
 * render distance) are clamped and written only when they differ from the last written value.
 * Every two seconds fixed settings are forced off: anti-aliasing, anisotropic filtering, shadows,
 * pixel lights, realtime reflection probes and vsync. Active cameras get their far clip capped at
 * the render distance every second, or at once after a render-distance change or scene load.
 * Disabling restores the snapshot and each camera's baseline far clip, and resets the caches so
 * the next enable snapshots and applies everything again.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using TelvaRen.UI;

namespace TelvaRen.Features.Performance.Frame_Rate
{
    public sealed class FpsBoostMode : MigratedPerformanceFeature
    {
        /// <summary>
        /// Tracks one camera: `BaselineFarClipPlane` is the far clip the camera would have without
        /// the preset, and `AppliedFarClipPlane` is the last value this class set, which is used to
        /// detect changes made elsewhere.
        /// </summary>
        private sealed class CameraFarClipState
        {
            public readonly Camera Camera;
            public float AppliedFarClipPlane;
            public float BaselineFarClipPlane;

            public CameraFarClipState(Camera camera, float farClipPlane)
            {
                Camera = camera;
                BaselineFarClipPlane = farClipPlane;
                AppliedFarClipPlane = farClipPlane;
            }
        }

        private const float CameraRefreshInterval = 1f;
        private const float StaticEnforceInterval = 2f;

        /// <summary>
        /// Keyed by Unity instance ID; entries for destroyed cameras are removed before each
        /// refresh.
        /// </summary>
        private readonly Dictionary<int, CameraFarClipState> _cameraFarClips =
            new Dictionary<int, CameraFarClipState>();
        private readonly List<int> _deadCameraIds = new List<int>(8);
        /// <summary>
        /// Reused buffer for `Camera.GetAllCameras`, grown when needed so refreshes avoid
        /// allocating.
        /// </summary>
        private Camera[] _cameraBuffer = new Camera[32];

        /// <summary>
        /// Guards the snapshot so a second enable without a restore does not capture preset values
        /// as the originals.
        /// </summary>
        private bool _captured;
        private int _textureMipmapLimit;
        private int _antiAliasing;
        private AnisotropicFiltering _anisotropicFiltering;
        private float _lodBias;
        private ShadowQuality _shadows;
        private float _shadowDistance;
        private int _pixelLightCount;
        private int _vSyncCount;
        private bool _realtimeReflectionProbes;
        private int _targetFrameRate;
        /// <summary>
        /// The -1 sentinels never match a clamped value, so the first apply after enable or restore
        /// writes every setting.
        /// </summary>
        private int _lastTextureMipmapLimit = -1;
        private float _lastLodBias = -1f;
        private int _lastTargetFrameRate = -1;
        private float _lastRenderDistance = -1f;
        private float _nextCameraRefreshAt;
        private float _nextStaticEnforceAt;

        public override string KeybindId => "TelvaRen.Features.Performance.FpsBoostMode";

        public FpsBoostMode()
        {
            Name = "Performance Preset";
            Description = "Applies TelvaRen's configurable lower-cost rendering settings while enabled.";
        }

        protected override void OnEnable()
        {
            CaptureOriginals();

            // Removing first keeps the handler subscribed only once when enable runs repeatedly.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;

            // Zeroing both timers makes the immediate apply below also run static enforcement and
            // the camera refresh.
            _nextCameraRefreshAt = 0f;
            _nextStaticEnforceAt = 0f;
            ApplyPerformanceSettings();
        }

        protected override void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            RestoreOriginals();
        }

        public override void OnTick()
        {
            ApplyPerformanceSettings();
        }

        private void CaptureOriginals()
        {
            if (_captured)
                return;

            _captured = true;

            _textureMipmapLimit = QualitySettings.globalTextureMipmapLimit;
            _antiAliasing = QualitySettings.antiAliasing;
            _anisotropicFiltering = QualitySettings.anisotropicFiltering;
            _lodBias = QualitySettings.lodBias;

            _shadows = QualitySettings.shadows;
            _shadowDistance = QualitySettings.shadowDistance;
            _pixelLightCount = QualitySettings.pixelLightCount;
            _vSyncCount = QualitySettings.vSyncCount;
            _realtimeReflectionProbes = QualitySettings.realtimeReflectionProbes;
            _targetFrameRate = Application.targetFrameRate;
        }

        private void ApplyPerformanceSettings()
        {
            float now = Time.unscaledTime;

            // Clamp ranges are applied here whatever the settings hold; for example a 600 fps
            // setting is applied as 240.
            int textureLimit = Mathf.Clamp(PerformanceRuntime.TextureMipmapLimit, 0, 3);
            float lodBias = Mathf.Clamp(PerformanceRuntime.LodBias, 0.25f, 1.25f);
            int targetFrameRate = Mathf.Clamp(PerformanceRuntime.TargetFrameRate, 30, 240);
            float renderDistance = Mathf.Clamp(PerformanceRuntime.RenderDistance, 100f, 3000f);

            if (_lastTextureMipmapLimit != textureLimit)
            {
                QualitySettings.globalTextureMipmapLimit = textureLimit;
                _lastTextureMipmapLimit = textureLimit;
            }

            if (!Mathf.Approximately(_lastLodBias, lodBias))
            {
                QualitySettings.lodBias = lodBias;
                _lastLodBias = lodBias;
            }

            if (_lastTargetFrameRate != targetFrameRate)
            {
                Application.targetFrameRate = targetFrameRate;
                _lastTargetFrameRate = targetFrameRate;
            }

            // Fixed settings are rechecked only every two seconds, so values changed elsewhere are
            // forced back within that window.
            if (now >= _nextStaticEnforceAt)
            {
                _nextStaticEnforceAt = now + StaticEnforceInterval;
                EnforceStaticSettings();
            }

            bool renderDistanceChanged = !Mathf.Approximately(_lastRenderDistance, renderDistance);
            // Caching before the check below means a changed distance triggers exactly one
            // out-of-schedule refresh.
            if (renderDistanceChanged)
                _lastRenderDistance = renderDistance;

            if (renderDistanceChanged || now >= _nextCameraRefreshAt)
            {
                _nextCameraRefreshAt = now + CameraRefreshInterval;
                RefreshCameras(renderDistance);
            }
        }

        private static void EnforceStaticSettings()
        {
            if (QualitySettings.antiAliasing != 0)
                QualitySettings.antiAliasing = 0;

            if (QualitySettings.anisotropicFiltering != AnisotropicFiltering.Disable)
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;

            if (QualitySettings.shadows != ShadowQuality.Disable)
                QualitySettings.shadows = ShadowQuality.Disable;

            if (!Mathf.Approximately(QualitySettings.shadowDistance, 0f))
                QualitySettings.shadowDistance = 0f;

            if (QualitySettings.pixelLightCount != 0)
                QualitySettings.pixelLightCount = 0;

            if (QualitySettings.realtimeReflectionProbes)
                QualitySettings.realtimeReflectionProbes = false;

            if (QualitySettings.vSyncCount != 0)
                QualitySettings.vSyncCount = 0;
        }

        private void RefreshCameras(float renderDistance)
        {
            RemoveDestroyedCameraStates();

            int cameraCount = Camera.allCamerasCount;
            // Grows to the next power of two, so for example 33 cameras give a buffer of 64.
            if (_cameraBuffer.Length < cameraCount)
                _cameraBuffer = new Camera[Mathf.NextPowerOfTwo(cameraCount)];

            int foundCameras = Camera.GetAllCameras(_cameraBuffer);

            for (int index = 0; index < foundCameras; index++)
            {
                Camera camera = _cameraBuffer[index];
                // Clears the slot so the buffer does not keep references to cameras between
                // refreshes.
                _cameraBuffer[index] = null;

                if (!camera || !camera.isActiveAndEnabled)
                    continue;

                int cameraId = camera.GetInstanceID();
                if (!_cameraFarClips.TryGetValue(cameraId, out CameraFarClipState state))
                {
                    state = new CameraFarClipState(camera, camera.farClipPlane);
                    _cameraFarClips.Add(cameraId, state);
                }

                float currentFarClip = camera.farClipPlane;
                // A far clip that differs from the last applied value was changed elsewhere and
                // becomes the new baseline; for example applied 500 and then set to 1000 gives
                // baseline 1000, still capped to 500.
                if (!Mathf.Approximately(currentFarClip, state.AppliedFarClipPlane))
                {
                    state.BaselineFarClipPlane = currentFarClip;
                }

                // Only ever lowers the far clip: baseline 300 with render distance 1000 stays at
                // 300.
                float targetFarClip = Mathf.Min(state.BaselineFarClipPlane, renderDistance);

                if (!Mathf.Approximately(currentFarClip, targetFarClip))
                {
                    camera.farClipPlane = targetFarClip;
                }

                state.AppliedFarClipPlane = targetFarClip;
            }
        }

        private void RemoveDestroyedCameraStates()
        {
            if (_cameraFarClips.Count == 0)
                return;

            _deadCameraIds.Clear();

            foreach (KeyValuePair<int, CameraFarClipState> pair in _cameraFarClips)
            {
                // Unity's overloaded null check is true for destroyed cameras, whose entries are
                // dropped.
                if (!pair.Value.Camera)
                    _deadCameraIds.Add(pair.Key);
            }

            // Removal happens after the loop because changing a dictionary while enumerating it
            // throws.
            for (int index = 0; index < _deadCameraIds.Count; index++)
                _cameraFarClips.Remove(_deadCameraIds[index]);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Makes the next tick refresh cameras at once, so new scene cameras are capped without
            // waiting up to a second.
            _nextCameraRefreshAt = 0f;
        }

        private void RestoreOriginals()
        {
            if (!_captured)
                return;

            QualitySettings.globalTextureMipmapLimit = _textureMipmapLimit;
            QualitySettings.antiAliasing = _antiAliasing;
            QualitySettings.anisotropicFiltering = _anisotropicFiltering;
            QualitySettings.lodBias = _lodBias;

            QualitySettings.shadows = _shadows;
            QualitySettings.shadowDistance = _shadowDistance;
            QualitySettings.pixelLightCount = _pixelLightCount;
            QualitySettings.vSyncCount = _vSyncCount;
            QualitySettings.realtimeReflectionProbes = _realtimeReflectionProbes;

            Application.targetFrameRate = _targetFrameRate;

            foreach (CameraFarClipState state in _cameraFarClips.Values)
            {
                // Cameras destroyed since their last refresh are skipped; live ones get their
                // baseline far clip back.
                if (state.Camera)
                    state.Camera.farClipPlane = state.BaselineFarClipPlane;
            }

            _cameraFarClips.Clear();
            _deadCameraIds.Clear();

            // Cleared so the next enable takes a fresh snapshot; the sentinels and zeroed timers
            // force a full reapply.
            _captured = false;
            _lastTextureMipmapLimit = -1;
            _lastLodBias = -1f;
            _lastTargetFrameRate = -1;
            _lastRenderDistance = -1f;
            _nextCameraRefreshAt = 0f;
            _nextStaticEnforceAt = 0f;
        }
    }
}
