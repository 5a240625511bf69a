/*
 * Hold-to-zoom, which eases the camera FOV toward a target while the hold key is down and eases it
 * back when the key is released. A prefix on the game's GetFov returns the zoomed value first,
 * then the custom FOV from FovRuntime, and lets the game compute its own value only when neither
 * applies. A value of 1 or less in the static fields means no value has been taken yet.
 */
using TelvaRen.UI;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self.Camera.Zoom
{
    public class ZoomiesHoldZoom : Core.NumberBoolFeature
    {
        private static float _baseFov;
        private static float _currentFov;
        private static float _targetFov = 24f;

        /// <summary>
        /// Static, so every reader shares one key, and it defaults to C.
        /// </summary>
        public static KeyCode HoldKey = KeyCode.C;

        public ZoomiesHoldZoom()
        {
            Name = "Zoom";
            Description = "Toggle hold-to-zoom and adjust the target field of view.";
            Min = 8f;
            Max = 80f;
            Value = _targetFov;
            Step = 1f;
            Decimals = 0;
            Unit = " deg";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.ZoomiesHoldZoom";

        protected override void OnEnable()
        {
            MenuFeatures.ZoomiesHoldZoom = true;
        }

        protected override void OnDisable()
        {
            MenuFeatures.ZoomiesHoldZoom = false;
            Reset();
        }

        protected override void OnValueChanged(float newValue)
        {
            _targetFov = Mathf.Clamp(newValue, Min, Max);
        }

        /// <summary>
        /// Clears both values to the sentinel 0, so the next GetFov call takes the base FOV again
        /// from FovRuntime or the camera.
        /// </summary>
        public static void Reset()
        {
            _baseFov = 0f;
            _currentFov = 0f;
        }

        private static bool TryGetFov(out float fov)
        {
            fov = 0f;
            if (!MenuFeatures.ZoomiesHoldZoom)
            {
                return false;
            }

            var mainCamera = UnityEngine.Camera.main;
            // Uses the custom FOV when that feature is on, otherwise the camera's current FOV, or
            // 60 with no camera.
            var actualBaseFov = FovRuntime.GetBaseFov(mainCamera ? mainCamera.fieldOfView : 60f);
            if (_baseFov <= 1f)
            {
                _baseFov = Mathf.Clamp(actualBaseFov, 10f, 140f);
            }

            // While a menu captures input, the hold key is ignored, so the zoom eases back out.
            if (!MenuInputCapture.BlocksPlayerInput && Input.GetKey(HoldKey))
            {
                if (_currentFov <= 1f)
                {
                    _currentFov = Mathf.Clamp(actualBaseFov, 10f, 140f);
                }

                // Keeps the target between 8 and the base, so the zoom can only narrow the view
                // and never widen it.
                var target = Mathf.Clamp(_targetFov, 8f, Mathf.Max(8f, _baseFov));
                // Moves 28% of the remaining gap on each call, not per second, so with base 70 and
                // target 24 the first call gives 70 + (24 - 70) × 0.28 = 57.12.
                _currentFov = Mathf.Lerp(_currentFov, target, 0.28f);
                fov = _currentFov;
                return true;
            }

            // Not zoomed and not easing back, so the patch falls through to the custom FOV or the
            // game.
            if (_currentFov <= 1f)
            {
                return false;
            }

            _currentFov = Mathf.Lerp(_currentFov, _baseFov, 0.22f);
            // Once within 0.2 degrees of the base, the state is cleared and control goes back to
            // the normal FOV path.
            if (Mathf.Abs(_currentFov - _baseFov) <= 0.2f)
            {
                Reset();
                return false;
            }

            fov = _currentFov;
            return true;
        }

        [HarmonyPatch(typeof(MainCameraMovement), "GetFov")]
        internal static class ZoomiesFovPatch
        {
            private static bool Prefix(ref float __result)
            {
                // Zoom takes priority, then the custom FOV, and returning true runs the game's own
                // GetFov.
                if (!TryGetFov(out var fov) && !FovRuntime.TryGetFov(out fov))
                {
                    return true;
                }

                __result = fov;
                // Returning false skips the original method, so the game uses __result as it is.
                return false;
            }
        }
    }
}
