/*
 * Cancels a stuck claw pull on the local character's own side. It scans every active item for a
 * RescueHook whose pull involves the local character, then uses HarmonyLib Traverse reflection to
 * reset that hook's private pull fields and restore its line and claw visuals. After that it
 * zeroes the local fall time and raises sinceGrounded. The shared _lastCleanupTime limits full
 * scans to one per 0.1 s; calls inside that window only reset movement. Errors are logged as
 * warnings and never thrown to the caller.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Runtime.Player
{
    /// <summary>
    /// Removes a stuck scout-claw pull from the victim's own simulation.
    ///
    /// Clears the puller's stale hook state on the local side instead of
    /// trying to move a character that cannot be moved.
    /// </summary>
    internal static class ClawPullCleanup
    {
        /// <summary>
        /// Realtime of the last full scan; starting at -1 means the first call always scans,
        /// because realtimeSinceStartup is never negative.
        /// </summary>
        private static float _lastCleanupTime = -1f;

        public static void CleanupLocalClaw(string reason)
        {
            Character local = Character.localCharacter;
            if (!local)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Example: last scan at 5.00, call at 5.06, so 0.06 < 0.1 and only the movement reset
            // runs, with no scan and no log.
            if (now - _lastCleanupTime < 0.1f)
            {
                ResetLocalMovementState(local);
                return;
            }

            // The timestamp is stored before scanning, so a scan that finds nothing or fails still
            // throttles the next 0.1 s.
            _lastCleanupTime = now;
            bool cleared = ClearHooksAffectingLocal(local);
            ResetLocalMovementState(local);
            if (cleared)
            {
                Plugin.Log?.LogInfo("[Claw Cleanup] Cancelled a blocked claw pull on the local scout (" + reason + ").");
            }
        }

        /// <summary>
        /// Returns true if at least one hook was cleared; an exception stops the loop, is logged,
        /// and whatever was cleared so far is returned.
        /// </summary>
        private static bool ClearHooksAffectingLocal(Character local)
        {
            bool cleared = false;
            try
            {
                if (Item.ALL_ACTIVE_ITEMS == null)
                {
                    return false;
                }

                foreach (Item active in Item.ALL_ACTIVE_ITEMS)
                {
                    if (!active)
                    {
                        continue;
                    }

                    RescueHook hook = active.GetComponent<RescueHook>();
                    if (hook && ClearHookIfAffectingLocal(hook, local))
                    {
                        cleared = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Claw Cleanup] Hook scan failed: " + ex.Message);
            }

            return cleared;
        }

        private static bool ClearHookIfAffectingLocal(RescueHook hook, Character local)
        {
            try
            {
                Traverse trav = Traverse.Create(hook);
                if (!trav.Field("isPulling").GetValue<bool>())
                {
                    return false;
                }

                Character target = trav.Field("targetPlayer").GetValue<Character>();
                Character holder = hook.playerHoldingItem;
                // The hook counts as affecting the local character when local is its target, or
                // when it has no live target and local is the one holding it.
                bool affects = target == local || (!target && holder == local);
                if (!affects)
                {
                    return false;
                }

                // Private fields are set by name through reflection, resetting the target,
                // recorded positions, distance and timers so the hook stops driving a pull.
                trav.Field("isPulling").SetValue(false);
                trav.Field("targetPlayer").SetValue(null);
                trav.Field("targetRig").SetValue(null);
                trav.Field("targetPos").SetValue(Vector3.zero);
                trav.Field("startingPos").SetValue(Vector3.zero);
                trav.Field("rescuedCharacterStartingPos").SetValue(Vector3.zero);
                trav.Field("currentDistance").SetValue(0f);
                trav.Field("sinceFire").SetValue(0f);
                trav.Field("afterLetGoDragTime").SetValue(0f);
                trav.Field("fly").SetValue(false);
                trav.Field("hitNothing").SetValue(false);

                if (hook.line)
                {
                    hook.line.enabled = false;
                }
                if (hook.claw)
                {
                    // The claw goes back to the local position held in startingClawLocalPos, with
                    // its rotation reset to identity.
                    Vector3 startingLocalPos = trav.Field("startingClawLocalPos").GetValue<Vector3>();
                    hook.claw.transform.localPosition = startingLocalPos;
                    hook.claw.transform.localRotation = Quaternion.identity;
                }

                // Stop the rope display immediately rather than waiting for
                // the hook's own timer to finish.
                try { trav.Method("StopDisplayRope").GetValue(); } catch { }
                // True even when StopDisplayRope failed, since that failure is swallowed above.
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Claw Cleanup] Failed clearing hook state: " + ex.Message);
                // An exception partway through the reset returns false, even though some fields
                // may already have been changed.
                return false;
            }
        }

        private static void ResetLocalMovementState(Character local)
        {
            try
            {
                if (!local || !local.data)
                {
                    return;
                }

                // Only a positive fall time is zeroed.
                if (local.data.fallSeconds > 0f)
                {
                    local.data.fallSeconds = 0f;
                }

                // Raises sinceGrounded and never lowers it: 0.3 becomes 1.1, and 2.0 stays 2.0.
                local.data.sinceGrounded = Mathf.Max(local.data.sinceGrounded, 1.1f);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Claw Cleanup] Failed resetting movement state: " + ex.Message);
            }
        }
    }
}
