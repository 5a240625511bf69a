/*
 * Before ReconnectHandler.RegisterPlayer runs, reads its private reconnect-record and
 * achievement-progress dictionaries by reflection and brings them into step for the player's user
 * ID. Any failure is caught and reported once. Because the prefix returns void, registration
 * always continues afterwards.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Photon.Realtime;
using Zorro.Core;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch(typeof(ReconnectHandler), nameof(ReconnectHandler.RegisterPlayer))]
    internal static class ReconnectHandlerRegisterPlayerStabilityPatch
    {
        private static readonly FieldInfo ReconnectRecordsField =
            AccessTools.Field(typeof(ReconnectHandler), "_reconnectRecords");

        private static readonly FieldInfo AchievementProgressField =
            AccessTools.Field(typeof(ReconnectHandler), "_achievementProgress");

        /// <summary>
        /// Set after the first logged failure, so later failures produce no further warnings.
        /// </summary>
        private static bool _failureLogged;

        // Keeps the reconnect records and the achievement progress consistent:
        // a known record without progress gets new progress, progress without a
        // record is dropped. Existing progress is never overwritten.
        private static void Prefix(ReconnectHandler __instance, Player player)
        {
            if (!__instance || !player)
                return;

            try
            {
                string userId = Peak.Network.NetworkingUtilities.GetUserId(player);
                if (string.IsNullOrWhiteSpace(userId))
                    return;

                // Both fields are read as the non-generic IDictionary. A missing field, or a value
                // that is not a dictionary, yields null and the prefix returns.
                IDictionary records = ReconnectRecordsField?.GetValue(__instance)
                    as IDictionary;
                IDictionary achievements = AchievementProgressField?.GetValue(__instance)
                    as IDictionary;
                if (records == null || achievements == null)
                    return;

                bool hasRecord = records.Contains(userId);
                bool hasAchievement = achievements.Contains(userId);
                // Both present or both absent needs nothing. A record alone gets fresh progress,
                // and progress alone is removed.
                if (hasRecord == hasAchievement)
                    return;

                if (hasRecord)
                {
                    achievements[userId] = SerializableRunBasedValues.ConstructNew();
                }
                else
                {
                    achievements.Remove(userId);
                }
            }
            catch (Exception ex)
            {
                if (_failureLogged)
                    return;

                _failureLogged = true;
                Plugin.Log?.LogWarning(
                    "[Reconnect Stability] Could not reconcile PEAK's player records; registration will continue normally. " +
                    ex.GetBaseException().Message);
            }
        }
    }
}
