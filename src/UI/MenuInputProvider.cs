/*
 * Provides a replaceable source of keyboard queries for the menu. The default wraps the legacy
 * Input class and returns false when it throws InvalidOperationException, as Unity does when the
 * project is set to use only the Input System package.
 */
using System;
using UnityEngine;

namespace TelvaRen.UI
{
    internal static class MenuInputProvider
    {
        /// <summary>
        /// Settable so other code can swap in another provider. The Unity-backed one is used until
        /// then.
        /// </summary>
        public static IMenuInputProvider Current { get; set; } = new UnityMenuInputProvider();

        private sealed class UnityMenuInputProvider : IMenuInputProvider
        {
            public bool AnyKey
            {
                get
                {
                    try { return Input.anyKey; } catch (InvalidOperationException) { return false; }
                }
            }

            public bool AnyKeyDown()
            {
                try { return Input.anyKeyDown; } catch (InvalidOperationException) { return false; }
            }

            public bool GetKey(KeyCode key)
            {
                try { return Input.GetKey(key); } catch (InvalidOperationException) { return false; }
            }

            public bool GetKeyDown(KeyCode key)
            {
                try { return Input.GetKeyDown(key); } catch (InvalidOperationException) { return false; }
            }
        }
    }
}
