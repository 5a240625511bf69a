/*
 * Turns gamepad state into menu navigation events. Confirm, back and the toggle chord (D-pad Right
 * + RB) fire only on the call where the button goes from up to down, with held state kept in
 * static fields. This means each method should be polled once per navigation pass. D-pad
 * directions fire once on press, then repeat after a delay while held. Unscaled time is used, so a
 * paused time scale does not stall the repeat.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TelvaRen.UI
{
    internal static class MenuControllerInput
    {
        /// <summary>
        /// Wait before the first repeat and the gap between repeats, in seconds of unscaled time.
        /// </summary>
        private const float RepeatDelay = 0.32f;
        private const float RepeatInterval = 0.09f;

        private static readonly DirectionRepeater VerticalRepeat = new DirectionRepeater();
        private static readonly DirectionRepeater HorizontalRepeat = new DirectionRepeater();
        private static bool _confirmHeld;
        private static bool _backHeld;
        /// <summary>
        /// Reset leaves this alone, so a chord still held through a reset does not fire a second
        /// time.
        /// </summary>
        private static bool _toggleChordHeld;

        public static bool ToggleMenuPressed()
        {
            var held = ToggleMenuChordHeld();
            // Example: held on frames T, T, F, T returns true, false, false, true.
            var pressed = held && !_toggleChordHeld;
            _toggleChordHeld = held;
            return pressed;
        }

        public static bool ToggleMenuChordHeld()
        {
            var gamepad = CurrentGamepad();
            return gamepad != null &&
                   gamepad.dpad.right.isPressed &&
                   gamepad.rightShoulder.isPressed;
        }

        public static bool ConfirmPressed()
        {
            // == true turns a missing gamepad into not pressed, which also clears the held flag.
            return ConsumePress(CurrentGamepad()?.buttonSouth.isPressed == true, ref _confirmHeld);
        }

        public static bool BackPressed()
        {
            return ConsumePress(CurrentGamepad()?.buttonEast.isPressed == true, ref _backHeld);
        }

        /// <summary>
        /// Low-level views drain edges every OnGUI pass; this serves one navigation press only.
        /// </summary>
        public static int ConsumeVerticalDirection()
        {
            var gamepad = CurrentGamepad();
            var rawDirection = 0;
            if (gamepad != null)
            {
                // Up wins when both are down, giving -1. Down gives 1.
                if (gamepad.dpad.up.isPressed)
                    rawDirection = -1;
                else if (gamepad.dpad.down.isPressed)
                    rawDirection = 1;
            }

            return VerticalRepeat.Consume(rawDirection);
        }

        public static int ConsumeHorizontalDirection()
        {
            var gamepad = CurrentGamepad();
            var rawDirection = 0;
            if (gamepad != null)
            {
                // Keep RB + Right free for the global menu-toggle chord.
                if (gamepad.dpad.left.isPressed)
                    rawDirection = -1;
                else if (gamepad.dpad.right.isPressed && !gamepad.rightShoulder.isPressed)
                    rawDirection = 1;
            }

            return HorizontalRepeat.Consume(rawDirection);
        }

        public static void Reset()
        {
            VerticalRepeat.Reset();
            HorizontalRepeat.Reset();
            _confirmHeld = false;
            _backHeld = false;
        }

        private static Gamepad CurrentGamepad()
        {
            // Falls back to the first connected pad when none is current, and returns null when
            // there is none.
            if (Gamepad.current != null) return Gamepad.current;
            return Gamepad.all.Count > 0 ? Gamepad.all[0] : null;
        }

        private static bool ConsumePress(bool pressed, ref bool held)
        {
            // The held flag is written every call, so a release must be seen before the next press
            // can count.
            var pressedNow = pressed && !held;
            held = pressed;
            return pressedNow;
        }

        /// <summary>
        /// Turns a held direction into a single step followed by timed repeats.
        /// </summary>
        private sealed class DirectionRepeater
        {
            private int _heldDirection;
            private float _nextRepeatAt;

            public int Consume(int direction)
            {
                // Letting go resets the state, so the next press fires at once.
                if (direction == 0)
                {
                    Reset();
                    return 0;
                }

                var now = Time.unscaledTime;
                // A new press, or a reversal, fires immediately and arms the first repeat.
                // Example: pressed at t = 0 returns the direction, the next fires at 0.32, then at
                // 0.41, 0.50, and so on.
                if (direction != _heldDirection)
                {
                    _heldDirection = direction;
                    _nextRepeatAt = now + RepeatDelay;
                    return direction;
                }

                if (now < _nextRepeatAt)
                    return 0;

                _nextRepeatAt = now + RepeatInterval;
                return direction;
            }

            public void Reset()
            {
                _heldDirection = 0;
                _nextRepeatAt = 0f;
            }
        }
    }
}
