/*
 * Hides the pause menu's child object named "Background" while the feature is on, and restores
 * that object's earlier active state when the feature or the menu turns off. The enabled instance
 * publishes itself through the static Active property. Harmony postfixes on
 * PauseMenuHandler.OnEnable and OnDisable use it to hide again or restore each time the menu opens
 * or closes.
 */
using TelvaRen.Core;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Misc.PauseMenuFeatures
{
    public class RemovePauseBackground : Feature
    {
        private GameObject _background;
        private bool _originalBackgroundState;

        internal static RemovePauseBackground Active { get; private set; }

        public RemovePauseBackground()
        {
            Name = "Remove Pause Background";
            Description = "Removes the background image when pausing the game.";
        }

        protected override void OnEnable()
        {
            Active = this;
            // FindObjectsInactive.Include also finds a handler whose menu is closed, so the
            // background is hidden before it is next shown.
            var handler = Object.FindFirstObjectByType<PauseMenuHandler>(FindObjectsInactive.Include);
            if (handler) HideBackground(handler.transform);
        }

        protected override void OnDisable()
        {
            Active = null;
            RestoreBackground();
        }

        internal void HideBackground(Transform pauseMenu)
        {
            var background = pauseMenu.Find("Background");
            if (!background) return;
            // The original state is captured only for a new object. Capturing it again for the
            // same object would record the already hidden false state, and a later restore would
            // leave the background hidden.
            if (_background != background.gameObject)
            {
                // Any previously tracked background is put back before tracking switches to the
                // new one.
                RestoreBackground();
                _background = background.gameObject;
                _originalBackgroundState = _background.activeSelf;
            }
            _background.SetActive(false);
        }

        internal void RestoreBackground()
        {
            // Unity's bool check skips a destroyed object, and clearing the field makes a second
            // restore do nothing.
            if (_background) _background.SetActive(_originalBackgroundState);
            _background = null;
        }
    }

    [HarmonyPatch(typeof(PauseMenuHandler))]
    internal static class RemovePauseBackgroundPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("OnEnable")]
        private static void OnEnablePostfix(PauseMenuHandler __instance)
            => RemovePauseBackground.Active?.HideBackground(__instance.transform);

        [HarmonyPostfix]
        [HarmonyPatch("OnDisable")]
        private static void OnDisablePostfix()
            => RemovePauseBackground.Active?.RestoreBackground();
    }
}
