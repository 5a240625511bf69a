/*
 * Keeps frame pacing steady across alt-tab by snapshotting display and frame-rate settings and
 * putting them back after focus returns. While enabled, a hidden `DontDestroyOnLoad` driver
 * forwards `Update` and focus callbacks into the static runtime, which holds all state. While
 * focused and idle, every tick re-snapshots the current settings, so changes the player makes are
 * kept. Losing focus takes one last snapshot and cancels recovery. Regaining focus schedules three
 * reapplies, the first after 0.15 s and the next two 0.35 s apart, and then snapshots again.
 */
using UnityEngine;
using TelvaRen.UI;

namespace TelvaRen.Features.Performance.Frame_Rate
{
    public class AltTabFpsRecovery : MigratedPerformanceFeature
    {
        public AltTabFpsRecovery()
        {
            Name = "Restore Frame Pacing on Focus";
            Description = "Reapplies the selected display mode, v-sync setting, and frame-rate cap after PEAK regains focus.";
        }

        public override string KeybindId => "TelvaRen.Features.Performance.AltTabFpsRecovery";

        protected override void OnEnable()
        {
            AltTabFpsRecoveryRuntime.Enable();
        }

        protected override void OnDisable()
        {
            AltTabFpsRecoveryRuntime.Disable();
        }
    }

    internal static class AltTabFpsRecoveryRuntime
    {
        private const float InitialRecoveryDelaySeconds = 0.15f;
        private const float RepeatRecoveryDelaySeconds = 0.35f;
        private const int RecoveryApplyCount = 3;

        /// <summary>
        /// Single driver instance, cleared by `Disable` or by the driver's own `OnDestroy`.
        /// </summary>
        private static AltTabFpsRecoveryDriver _driver;

        /// <summary>
        /// False until the first capture; `ReapplyState` does nothing without a snapshot.
        /// </summary>
        private static bool _hasState;
        private static bool _isRecovering;
        private static int _remainingRecoveryApplies;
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
            // The flag is set before the driver exists, so its first tick already sees the feature
            // enabled.
            MenuFeatures.AltTabFpsRecovery = true;

            CaptureState();
            EnsureDriver();
        }

        public static void Disable()
        {
            MenuFeatures.AltTabFpsRecovery = false;

            _isRecovering = false;
            _remainingRecoveryApplies = 0;
            _nextRecoveryAt = 0f;

            // Unity's null check skips a driver that is already destroyed; the field is cleared
            // right away because `Destroy` finishes later.
            if (_driver)
                Object.Destroy(_driver.gameObject);

            _driver = null;
        }

        public static void OnApplicationFocus(bool hasFocus)
        {
            if (!MenuFeatures.AltTabFpsRecovery)
                return;

            if (!hasFocus)
            {
                // Remember the last focused state and stop any pending
                // recovery while PEAK is in the background.
                CaptureState();

                _isRecovering = false;
                _remainingRecoveryApplies = 0;

                return;
            }

            // Only a gain of focus reaches here; it restarts the recovery count even when a
            // recovery is already running.
            ScheduleRecovery();
        }

        public static void Tick()
        {
            if (!MenuFeatures.AltTabFpsRecovery)
                return;

            // Never touch Screen.SetResolution unless PEAK is currently focused.
            if (!Application.isFocused)
                return;

            if (_isRecovering)
            {
                // Waits on real time, so a paused or scaled time scale does not stall recovery.
                if (Time.realtimeSinceStartup < _nextRecoveryAt)
                    return;

                ReapplyState();

                // Example: focus regained at t gives reapplies at about t+0.15, t+0.5 and t+0.85.
                _remainingRecoveryApplies--;

                if (_remainingRecoveryApplies <= 0)
                {
                    _isRecovering = false;
                    // After the last reapply the restored settings become the new snapshot.
                    CaptureState();
                    return;
                }

                _nextRecoveryAt = Time.realtimeSinceStartup + RepeatRecoveryDelaySeconds;
                return;
            }

            // Continuous capture while idle means the snapshot always reflects the latest focused
            // state.
            CaptureState();
        }

        private static void EnsureDriver()
        {
            if (_driver)
                return;

            GameObject gameObject = new GameObject("TelvaRen_AltTabFpsRecovery");
            // Survives scene loads so recovery keeps working across level changes.
            Object.DontDestroyOnLoad(gameObject);

            _driver = gameObject.AddComponent<AltTabFpsRecoveryDriver>();
        }

        private static void ScheduleRecovery()
        {
            // Captures first if no snapshot exists, so a recovery never runs without values to
            // reapply.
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
            // Clamped to at least 1 so a zero size is never passed to `SetResolution`.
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
                // Fullscreen sets resolution, refresh rate and mode together; windowed only clears
                // the fullscreen flag and restores the mode, leaving the window size unchanged.
                if (_fullScreen)
                {
                    Screen.SetResolution(
                        _width,
                        _height,
                        _fullScreenMode,
                        _refreshRate);

                    Screen.fullScreenMode = _fullScreenMode;
                    Screen.fullScreen = true;
                }
                else
                {
                    Screen.fullScreen = false;
                    Screen.fullScreenMode = _fullScreenMode;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Alt-Tab FPS Recovery] Fullscreen reapply failed: " + ex.Message);
            }

            // A separate try block so vsync and the frame cap are still restored when the display
            // step throws.
            try
            {
                QualitySettings.vSyncCount = _vSyncCount;
                Application.targetFrameRate = _targetFrameRate;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Alt-Tab FPS Recovery] Frame pacing reapply failed: " + ex.Message);
            }
        }

        private sealed class AltTabFpsRecoveryDriver : MonoBehaviour
        {
            private void Update()
            {
                AltTabFpsRecoveryRuntime.Tick();
            }

            private void OnDestroy()
            {
                // Clears the static reference only when it points at this instance, so a stale
                // driver being destroyed cannot null out a newer one.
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
