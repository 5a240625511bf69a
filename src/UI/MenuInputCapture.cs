/*
 * Keeps a set of flag reasons for holding menu input capture and works out from them which kinds
 * of input to block. The first Begin saves the cursor state, preferring the one last seen while
 * the window was focused. When the last reason ends, that state is restored, and the restore waits
 * in Tick if the window is unfocused. Crossing into or out of the player-blocking state calls
 * ReleaseGameInputsHandler. Tick is meant to run every frame to hold the cursor and keep the
 * focused snapshot current.
 */
using UnityEngine;

namespace TelvaRen.UI
{
    internal static class MenuInputCapture
    {
        /// <summary>
        /// Reasons that own the cursor but do not block gameplay or global hotkeys.
        /// </summary>
        private const MenuInputCaptureReason PassiveReasons =
            MenuInputCaptureReason.ClickGui | MenuInputCaptureReason.ListMenu;

        private static MenuInputCaptureReason _activeReasons;
        /// <summary>
        /// Cursor state saved when the first reason begins and restored when the last one ends.
        /// </summary>
        private static bool _savedCursorVisible;
        private static CursorLockMode _savedLockState;
        /// <summary>
        /// Sampled only while focused. Begin uses it in place of the live Cursor values, which may
        /// not reflect the game's own state while unfocused.
        /// </summary>
        private static bool _lastFocusedCursorVisible;
        private static CursorLockMode _lastFocusedLockState;
        private static bool _hasLastFocusedCursorState;
        /// <summary>
        /// Set when the restore was asked for while unfocused. Tick performs it on regaining focus,
        /// and a new first Begin clears it.
        /// </summary>
        private static bool _restorePending;

        /// <summary>True while any active modal/menu reason should prevent gameplay input.</summary>
        public static bool BlocksPlayerInput => (_activeReasons & ~PassiveReasons) != MenuInputCaptureReason.None;

        /// <summary>True while any active menu/overlay reason should own the visible cursor.</summary>
        public static bool OwnsCursor => (_activeReasons & ~MenuInputCaptureReason.Overlay) != MenuInputCaptureReason.None;

        public static bool BlocksGlobalHotkeyInput => (_activeReasons & ~PassiveReasons) != MenuInputCaptureReason.None;

        public static bool BlocksCharacterMovement => BlocksPlayerInput;

        public static bool BlocksCameraInput => (_activeReasons & ~MenuInputCaptureReason.Overlay) != MenuInputCaptureReason.None;

        public static bool SuppressesMenuEmoteInput => BlocksPlayerInput;

        public static System.Action ReleaseGameInputsHandler { get; set; }

        public static void SetMenuOpen(bool open)
        {
            // Opening does nothing here, and closing releases any game inputs still held.
            if (!open)
                ReleaseGameInputs();
        }

        public static void Begin()
        {
            // The parameterless Begin and End both use ColorPicker, so they pair with each other.
            Begin(MenuInputCaptureReason.ColorPicker);
        }

        public static void Begin(MenuInputCaptureReason reason)
        {
            // ListMenu is refused here, so Begin never adds that reason.
            if (reason == MenuInputCaptureReason.None || reason == MenuInputCaptureReason.ListMenu) return;

            // Sampled before the change, so game inputs are released only on the transition into
            // blocking.
            var wasBlocking = BlocksPlayerInput;
            if (_activeReasons == MenuInputCaptureReason.None)
            {
                // Sampling first means that, when focused, the live cursor state is the one saved.
                RecordFocusedCursorState();
                _savedCursorVisible = _hasLastFocusedCursorState ? _lastFocusedCursorVisible : Cursor.visible;
                _savedLockState = _hasLastFocusedCursorState ? _lastFocusedLockState : Cursor.lockState;
                _restorePending = false;
            }

            _activeReasons |= reason;
            if (!wasBlocking && BlocksPlayerInput)
                ReleaseGameInputs();

            ApplyCursor();
        }

        public static void Tick()
        {
            if (_activeReasons != MenuInputCaptureReason.None)
            {
                // The cursor is reapplied on every tick while a cursor-owning reason is active, which
                // overrides any change made to it in between.
                ApplyCursor();
                return;
            }

            // The restore waits until focus returns, then the snapshot is refreshed from the
            // restored state.
            if (_restorePending && Application.isFocused)
            {
                RestoreCursorNow();
                _restorePending = false;
                RecordFocusedCursorState();
                return;
            }

            // While idle, this keeps the snapshot current so the next Begin saves the latest
            // focused state.
            RecordFocusedCursorState();
        }

        public static void End()
        {
            End(MenuInputCaptureReason.ColorPicker);
        }

        public static void End(MenuInputCaptureReason reason)
        {
            if (reason == MenuInputCaptureReason.None) return;
            // Ending a reason that is not active does nothing, so an unmatched End cannot restore
            // the cursor early.
            if ((_activeReasons & reason) == MenuInputCaptureReason.None) return;

            var wasBlocking = BlocksPlayerInput;
            _activeReasons &= ~reason;
            if (wasBlocking && !BlocksPlayerInput)
                ReleaseGameInputs();

            if (_activeReasons == MenuInputCaptureReason.None)
                RestoreCursor();
        }

        public static void EndAll()
        {
            if (_activeReasons == MenuInputCaptureReason.None) return;

            var wasBlocking = BlocksPlayerInput;
            _activeReasons = MenuInputCaptureReason.None;
            // EndAll releases only if something was blocking. Passive-only sets skip the release.
            if (wasBlocking)
                ReleaseGameInputs();

            RestoreCursor();
        }

        public static void ReleaseGameInputs()
        {
            ReleaseGameInputsHandler?.Invoke();
        }

        private static void RestoreCursor()
        {
            // Unfocused, only a pending flag is set, and Tick does the restore later.
            if (!Application.isFocused)
            {
                _restorePending = true;
                return;
            }

            RestoreCursorNow();
            RecordFocusedCursorState();
        }

        private static void RestoreCursorNow()
        {
            Cursor.visible = _savedCursorVisible;
            Cursor.lockState = _savedLockState;
        }

        private static void ApplyCursor()
        {
            // The cursor is never changed while the window is unfocused or by a reason that does not
            // own it.
            if (!Application.isFocused || !OwnsCursor) return;

            // Each value is written only when it differs from the wanted one.
            if (!Cursor.visible)
                Cursor.visible = true;

            if (Cursor.lockState != CursorLockMode.None)
                Cursor.lockState = CursorLockMode.None;
        }

        private static void RecordFocusedCursorState()
        {
            if (!Application.isFocused) return;

            _lastFocusedCursorVisible = Cursor.visible;
            _lastFocusedLockState = Cursor.lockState;
            _hasLastFocusedCursorState = true;
        }
    }
}
