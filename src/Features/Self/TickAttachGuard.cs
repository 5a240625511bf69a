/*
 * Checks a tick attach attempt on the local player's character whose bug PhotonView is owned by
 * another actor, and reports it through ProtectionRuntime.Handle under force_action_rpc. Each bug
 * instance is reported once; repeat attempts only check whether BlockEvent is on and learn mode is
 * off. The set of reported bug ids is cleared once it passes 64 entries, keeping only the newest.
 */
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;

namespace TelvaRen.Features.Self
{
    internal static class TickAttachGuard
    {
        private const int MaxTrackedBugs = 64;
        private static readonly HashSet<int> ReportedBugs = new HashSet<int>();
        public static bool ShouldBlock(Bugfix bug, int targetID)
        {
            if (!bug || targetID <= 0) return false;
            PhotonView targetView = PhotonView.Find(targetID);
            Character target = targetView ? targetView.GetComponent<Character>() : null;
            // Only attempts on the local character by a positive, non-local owner actor are
            // examined; every other case lets the attach run.
            if (!target || !target.IsLocal) return false;
            PhotonView bugView = bug.GetComponent<PhotonView>();
            if (!bugView) return false;
            int claimedActor = bugView.OwnerActorNr;
            if (claimedActor <= 0) return false;
            Photon.Realtime.Player local = PhotonNetwork.LocalPlayer;
            if (local != null && claimedActor == local.ActorNumber) return false;
            int bugId = bug.GetInstanceID();
            if (!ReportedBugs.Add(bugId))
                return IsProtectionBlocking();
            if (ReportedBugs.Count > MaxTrackedBugs)
            {
                ReportedBugs.Clear();
                ReportedBugs.Add(bugId);
            }
            string details = "tickOwnerActor=" +
                claimedActor.ToString(CultureInfo.InvariantCulture) +
                " target=localScout";
            return ProtectionRuntime.Handle("force_action_rpc", "Tick Attach",
                bugView.Owner, targetView, "AttachBug", details, true, true);
        }

        private static bool IsProtectionBlocking()
        {
            return ProtectionSettings.GetOption("force_action_rpc", ProtectionOption.BlockEvent)
                && !MenuFeatures.ProtectionLearnMode;
        }
    }
}
