/*
 * Gates actions on Photon and local-character preconditions. Each check that fails shows a warning
 * titled with the action name plus " Failed" and returns false, so callers can return early. The
 * room check tests the connection before room membership, and the master-client check runs the
 * room check first, so a failure shows only one message.
 */
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Features.Actions
{
    internal static class ActionRequirements
    {
        public static bool RequireRoom(string actionName)
        {
            if (!PhotonNetwork.IsConnected)
            {
                ActionFeedback.NotifyWarning(actionName + " Failed", "Photon is not connected.");
                return false;
            }

            if (!PhotonNetwork.InRoom)
            {
                ActionFeedback.NotifyWarning(actionName + " Failed", "You are not currently in a Photon room.");
                return false;
            }

            return true;
        }

        public static bool RequireMasterClient(string actionName)
        {
            if (!RequireRoom(actionName)) return false;
            if (PhotonNetwork.IsMasterClient) return true;

            ActionFeedback.NotifyWarning(actionName + " Failed", "Only the host can clear player objects safely.");
            return false;
        }

        /// <summary>
        /// The out value is set before the test, so on failure the caller still receives the null
        /// or destroyed reference.
        /// </summary>
        public static bool RequireLocalCharacter(string actionName, out Character local)
        {
            local = Character.localCharacter;
            if (local) return true;

            ActionFeedback.NotifyWarning(actionName + " Failed", "Local character was not found.");
            return false;
        }

        /// <summary>
        /// Rejects NaN and positive or negative infinity on any axis; for example (1, NaN, 0)
        /// returns false, while (0, 0, 0) returns true.
        /// </summary>
        public static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
    }
}
