/*
 * Repairs the client's local fog origin after spawns and mirrors the master's fog arrival state.
 * On a non-master client, a postfix on each of the master's spawn RPCs schedules a coroutine. That
 * coroutine sets OrbFogHandler's origin to the spawn segment whenever the two differ, retrying
 * until the handler exists. A separate postfix on RPCA_SyncFog updates hasArrived from the size
 * and moving values the master sends.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.Features.Visuals;

namespace TelvaRen.Patches.Visuals
{
    using Player = Photon.Realtime.Player;

    internal static class FogSyncLocalRepair
    {
        /// <summary>
        /// Uses real-time waits, unaffected by time scale: 0.25 s, then up to 24 attempts 0.5 s
        /// apart, so a warning comes about 12.25 s after the spawn at the latest.
        /// </summary>
        private const float InitialRepairDelay = 0.25f;
        private const float RepairRetryInterval = 0.5f;
        private const int RepairRetryCount = 24;

        internal static void ScheduleAfterSpawn(
            CharacterSpawner spawner,
            Segment segment,
            PhotonMessageInfo info,
            string source)
        {
            // Only clients repair; the master already owns the fog state.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
                !spawner)
            {
                return;
            }

            Player sender = info.Sender;
            // Ignores spawn RPCs that were not sent by the master.
            if (sender == null || !sender.IsMasterClient)
                return;

            if (!TryGetSpawnFogOrigin(segment, out int originId))
                return;

            // The coroutine runs on the spawner, so it stops if the spawner is destroyed or
            // deactivated.
            spawner.StartCoroutine(RepairAfterSpawn(originId, source));
        }

        private static System.Collections.IEnumerator RepairAfterSpawn(
            int originId, string source)
        {
            yield return new WaitForSecondsRealtime(InitialRepairDelay);

            string lastError = null;
            for (int attempt = 0; attempt < RepairRetryCount; attempt++)
            {
                // Rechecked on every attempt because the client can leave the room or become
                // master while waiting.
                if (!PhotonNetwork.InRoom ||
                    PhotonNetwork.IsMasterClient)
                {
                    yield break;
                }

                OrbFogHandler handler = OrbFogHandler.Instance;
                if (handler)
                {
                    // Already correct, so the coroutine stops without logging.
                    if (handler.currentID == originId)
                        yield break;

                    try
                    {
                        handler.SetFogOrigin(originId);
                        Plugin.Log?.LogInfo(
                            "[Fog Sync] Repaired local fog origin after " +
                            source + ".");
                        yield break;
                    }
                    catch (System.Exception ex)
                    {
                        // Only the last error is kept for the final warning; an attempt with no
                        // handler also uses up a retry.
                        lastError = ex.GetBaseException().Message;
                    }
                }

                yield return new WaitForSecondsRealtime(
                    RepairRetryInterval);
            }

            Plugin.Log?.LogWarning(
                "[Fog Sync] Skipped local fog origin repair after " +
                source + ": " + (lastError ?? "OrbFogHandler was not ready."));
        }

        private static bool TryGetSpawnFogOrigin(
            Segment segment, out int originId)
        {
            // The segment's numeric value is the fog origin id; only 0 to 3 are accepted, so e.g.
            // a value of 5 returns false and nothing is scheduled.
            originId = (int)segment;
            return originId >= 0 &&
                originId < 4;
        }
    }

    // Mirror the master's fog arrival state on clients.
    [HarmonyPatch(typeof(OrbFogHandler), "RPCA_SyncFog")]
    internal static class FogSyncArrivalStatePatch
    {
        private const float ArrivedFogSize = 30.5f;

        private static void Postfix(OrbFogHandler __instance, float s, bool moving)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
                !__instance)
            {
                return;
            }

            // Moving clears hasArrived; once stopped, s = 20 sets it to true, while s = 40 leaves
            // it unchanged.
            if (moving)
            {
                __instance.hasArrived = false;
                return;
            }

            if (s <= ArrivedFogSize)
                __instance.hasArrived = true;
        }
    }

    /// <summary>
    /// Each of the three spawn postfixes only passes its RPC's segment argument and a label used in
    /// the log text.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.RPC_MiniRunPlayerSpawn))]
    internal static class FogSyncMiniRunSpawnPatch
    {
        private static void Postfix(
            CharacterSpawner __instance,
            Segment miniRunSegment,
            PhotonMessageInfo info)
        {
            FogSyncLocalRepair.ScheduleAfterSpawn(
                __instance,
                miniRunSegment,
                info,
                "mini-run spawn");
        }
    }

    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.RPC_NewPlayerSpawn))]
    internal static class FogSyncNewPlayerSpawnPatch
    {
        private static void Postfix(
            CharacterSpawner __instance,
            Segment currentMapStage,
            PhotonMessageInfo info)
        {
            FogSyncLocalRepair.ScheduleAfterSpawn(
                __instance,
                currentMapStage,
                info,
                "new player spawn");
        }
    }

    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.RPC_ReconnectingPlayerSpawn))]
    internal static class FogSyncReconnectSpawnPatch
    {
        private static void Postfix(
            CharacterSpawner __instance,
            Segment currentMapStage,
            PhotonMessageInfo info)
        {
            FogSyncLocalRepair.ScheduleAfterSpawn(
                __instance,
                currentMapStage,
                info,
                "reconnect spawn");
        }
    }
}
