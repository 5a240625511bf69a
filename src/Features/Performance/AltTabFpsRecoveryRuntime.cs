/*
 * Keeps a snapshot of the screen mode, size, refresh rate, v-sync count and target frame rate, and
 * writes that snapshot back three times on a timer after the application regains focus. A
 * DontDestroyOnLoad object hosts a MonoBehaviour that forwards Update to Tick and focus changes to
 * OnApplicationFocus. While the window is focused and not recovering, Tick retakes the snapshot
 * every frame, so it follows the player's own changes. Losing focus takes one last snapshot and
 * cancels any pending recovery, and every entry point does nothing until Enable has set _enabled.
 */
using System;
using UnityEngine;

namespace TelvaRen.Features.Performance
{
    internal static class AltTabFpsRecoveryRuntime
    {
        /// <summary>
        /// Example: focus regained at 10.00 real seconds gives applies at about 10.15, 10.50 and
        /// 10.85, each checked once per frame, and the snapshot is retaken after the third.
        /// </summary>
        private const float InitialRecoveryDelaySeconds = 0.15f;
        private const float RepeatRecoveryDelaySeconds = 0.35f;
        private const int RecoveryApplyCount = 3;

        /// <summary>
        /// The single driver; its OnDestroy clears this reference so EnsureDriver can build a new
        /// one.
        /// </summary>
        private static AltTabFpsRecoveryDriver _driver;
        private static bool _enabled;
        private static bool _hasState;
        /// <summary>
        /// True from focus regain until the last apply; while it is set, Tick stops retaking the
        /// snapshot, so the values from before focus was lost are the ones written back.
        /// </summary>
        private static bool _isRecovering;
        private static int _remainingRecoveryApplies;
        /// <summary>
        /// Compared with Time.realtimeSinceStartup, so time scale never delays recovery.
        /// </summary>
        private static float _nextRecoveryAt;

        private static FullScreenMode _fullScreenMode;
        private static bool _fullScreen;
        private static int _width;
        private static int _height;
        private static RefreshRate _refreshRate;
        private static int _vSyncCount;
        private static int _targetFrameRate;

        public static void Enable()
        {
            _enabled = true;
            // Snapshots immediately so _hasState is already set before the driver's first
            // callback.
            CaptureState();
            EnsureDriver();
        }

        public static void Disable()
        {
            _enabled = false;
            _isRecovering = false;
            _remainingRecoveryApplies = 0;
            _nextRecoveryAt = 0f;
            // _driver is cleared here too, because Unity's Destroy only takes effect at the end of
            // the frame.
            if (_driver)
                UnityEngine.Object.Destroy(_driver.gameObject);
            _driver = null;
        }

        public static void OnApplicationFocus(bool hasFocus)
        {
            if (!_enabled)
                return;

            if (!hasFocus)
            {
                // This snapshot is the one ScheduleRecovery keeps on regain, because Tick never
                // captures while the window is unfocused.
                CaptureState();
                _isRecovering = false;
                _remainingRecoveryApplies = 0;
                return;
            }

            ScheduleRecovery();
        }

        public static void Tick()
        {
            if (!_enabled)
                return;

            // While unfocused nothing is captured, so changes made in the background never enter
            // the snapshot.
            if (!Application.isFocused)
                return;

            if (_isRecovering)
            {
                if (Time.realtimeSinceStartup < _nextRecoveryAt)
                    return;

                ReapplyState();
                // Counts down from RecoveryApplyCount; after the last apply recovery ends and the
                // snapshot is retaken from the restored settings.
                _remainingRecoveryApplies--;
                if (_remainingRecoveryApplies <= 0)
                {
                    _isRecovering = false;
                    CaptureState();
                    return;
                }
                _nextRecoveryAt = Time.realtimeSinceStartup + RepeatRecoveryDelaySeconds;
                return;
            }

            // Outside recovery the snapshot tracks the live settings every frame.
            CaptureState();
        }

        private static void EnsureDriver()
        {
            if (_driver)
                return;

            // DontDestroyOnLoad keeps the driver alive across scene loads, so focus handling
            // continues after level changes.
            var go = new GameObject("TelvaRen_AltTabFpsRecovery");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<AltTabFpsRecoveryDriver>();
        }

        private static void ScheduleRecovery()
        {
            // Covers a focus regain before any snapshot exists; the current settings are then what
            // gets written back.
            if (!_hasState)
                CaptureState();

            _isRecovering = true;
            _remainingRecoveryApplies = RecoveryApplyCount;
            _nextRecoveryAt = Time.realtimeSinceStartup + InitialRecoveryDelaySeconds;
        }

        private static void CaptureState()
        {
            _fullScreenMode = Screen.fullScreenMode;
            _fullScreen = Screen.fullScreen;
            // Clamped to at least 1 so SetResolution is never given a zero size.
            _width = Mathf.Max(1, Screen.width);
            _height = Mathf.Max(1, Screen.height);
            _refreshRate = Screen.currentResolution.refreshRateRatio;
            _vSyncCount = QualitySettings.vSyncCount;
            _targetFrameRate = Application.targetFrameRate;
            _hasState = true;
        }

        private static void ReapplyState()
        {
            if (!_hasState)
                return;

            try
            {
                // In fullscreen, the stored size, mode and refresh rate are set together, and then
                // the mode and flag are set again. In windowed mode only the flag and mode are
                // reset, so the window size is left alone.
                if (_fullScreen)
                {
                    Screen.SetResolution(_width, _height, _fullScreenMode, _refreshRate);
                    Screen.fullScreenMode = _fullScreenMode;
                    Screen.fullScreen = true;
                }
                else
                {
                    Screen.fullScreen = false;
                    Screen.fullScreenMode = _fullScreenMode;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Alt-Tab FPS Recovery] Fullscreen reapply failed: {ex.Message}");
            }

            // A separate try block, so a failed display change still lets v-sync and the frame cap
            // be restored.
            try
            {
                QualitySettings.vSyncCount = _vSyncCount;
                Application.targetFrameRate = _targetFrameRate;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Alt-Tab FPS Recovery] Frame pacing reapply failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Forwards Unity callbacks to the static runtime and holds no state of its own.
        /// </summary>
        private sealed class AltTabFpsRecoveryDriver : MonoBehaviour
        {
            private void Update()
            {
                AltTabFpsRecoveryRuntime.Tick();
            }

            private void OnDestroy()
            {
                // Clears the shared reference only if it still points at this instance, so an
                // older driver being destroyed cannot null a newer one.
                if (AltTabFpsRecoveryRuntime._driver == this)
                    AltTabFpsRecoveryRuntime._driver = null;
            }

            private void OnApplicationFocus(bool hasFocus)
            {
                AltTabFpsRecoveryRuntime.OnApplicationFocus(hasFocus);
            }
        }
    }
}
