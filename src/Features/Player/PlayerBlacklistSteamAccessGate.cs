/*
 * When the local player hosts a Photon room, intercepts the Steam lobby handler's room-ID send. If
 * the requester matches the blacklist, it sends a random room name instead and stops the real
 * send. The requester comes first from the sender of the lobby chat message being handled, which
 * the OnLobbyChat prefix records and its finalizer clears. Failing that, it comes from the
 * handler's private pending-request field, read by reflection. After a block, that field is reset
 * to its None value. Non-host, out-of-room and unmatched cases let the original method run
 * unchanged.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using Steamworks;
using Unity.Collections;
using TelvaRen.UI;
using TelvaRen.Runtime.Network;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace TelvaRen.Features.Player
{
    internal static class PlayerBlacklistSteamAccessGate
    {
        /// <summary>
        /// Private field on the handler that holds the pending requester, as an optional Steam ID;
        /// a null FieldInfo is tolerated by the null-conditional reads below.
        /// </summary>
        private static readonly FieldInfo CurrentRoomRequestField =
            AccessTools.Field(typeof(SteamLobbyHandler), "m_currentlyRequestingRoomID");

        /// <summary>
        /// Set only while one OnLobbyChat call runs, so a SendRoomID reached during that call can
        /// tie the request to its sender.
        /// </summary>
        private static CSteamID _currentLobbyChatSender = CSteamID.Nil;

        public static void NoteLobbyChatSender(LobbyChatMsg_t param)
        {
            // Reset before any early return, so an earlier message's sender can never carry over.
            _currentLobbyChatSender = CSteamID.Nil;
            if (!HostAuthority.IsLocalMaster() || !PhotonNetwork.InRoom)
                return;

            try
            {
                ulong raw = param.m_ulSteamIDUser;
                // Zero IDs and the host's own messages are ignored, so the host's own chat never
                // triggers a block.
                if (raw == 0UL || raw == SteamUser.GetSteamID().m_SteamID)
                    return;

                _currentLobbyChatSender = new CSteamID(raw);
            }
            catch
            {
                _currentLobbyChatSender = CSteamID.Nil;
            }
        }

        public static void ClearLobbyChatSender()
        {
            _currentLobbyChatSender = CSteamID.Nil;
        }

        public static bool BeforeSendRoomId(SteamLobbyHandler handler)
        {
            // Returning true lets Harmony run the original SendRoomID.
            if (handler == null ||
                !HostAuthority.IsLocalMaster() ||
                !PhotonNetwork.InRoom)
            {
                return true;
            }

            CSteamID requesterSteamId;
            // The chat sender wins, and the handler field is the fallback; with neither, the
            // normal send goes ahead.
            if (!TryGetCurrentLobbyChatSender(out requesterSteamId) &&
                !TryGetCurrentRoomRequester(handler, out requesterSteamId))
            {
                return true;
            }

            ulong steamId64 = requesterSteamId.m_SteamID;
            string steamName = SafePersonaName(requesterSteamId);
            RecentPlayerRecord blocked;
            // The match is made on both the 64-bit ID and the current persona name.
            if (!PlayerBlacklistStore.TryFindSteamLobbyMatch(steamId64, steamName, out blocked))
                return true;

            string fakeRoom = GenerateFakeRoomName();
            // Even if the fake send fails, returning false keeps the real room ID from being sent,
            // and the pending request is still cleared.
            if (!TrySendRoomId(handler, fakeRoom))
            {
                ClearCurrentRoomRequest(handler);
                Plugin.Log?.LogWarning(
                    $"[Blacklist Access Gate] Failed to send fake room ID for blocked Steam lobby requester {FormatSteamPlayer(requesterSteamId, steamName)}.");
                return false;
            }

            ClearCurrentRoomRequest(handler);
            string displayName = !string.IsNullOrWhiteSpace(blocked?.DisplayName)
                ? blocked.DisplayName
                : steamName;
            Plugin.Log?.LogWarning(
                $"[Blacklist Access Gate] Blocked room ID for blacklisted Steam lobby requester {FormatSteamPlayer(requesterSteamId, steamName)}; sent fake room {fakeRoom}.");
            NotificationSystem.Push(
                "Blacklist",
                $"{displayName} is blacklisted but trying to join us. Blocking their join...",
                NotificationKind.Warning);
            return false;
        }

        private static bool TryGetCurrentLobbyChatSender(out CSteamID requesterSteamId)
        {
            requesterSteamId = _currentLobbyChatSender;
            // Both Nil and a zero raw ID count as no sender.
            return requesterSteamId != CSteamID.Nil &&
                   requesterSteamId.m_SteamID != 0UL;
        }

        private static bool TryGetCurrentRoomRequester(
            SteamLobbyHandler handler,
            out CSteamID requesterSteamId)
        {
            requesterSteamId = CSteamID.Nil;
            try
            {
                object raw = CurrentRoomRequestField?.GetValue(handler);
                if (raw == null)
                    return false;

                // Fast path when the field's runtime type is Optionable<CSteamID>; only individual
                // user accounts are accepted.
                if (raw is Optionable<CSteamID> optional)
                {
                    if (optional.IsNone)
                        return false;

                    requesterSteamId = optional.Value;
                    return requesterSteamId != CSteamID.Nil &&
                           requesterSteamId.GetEAccountType() == EAccountType.k_EAccountTypeIndividual;
                }

                // Reflection fallback for other optional-like types that expose IsSome and Value;
                // each missing property or wrong type returns false.
                object isSome = raw.GetType()
                    .GetProperty(
                        "IsSome",
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.Instance)
                    ?.GetValue(raw, null);
                if (!(isSome is bool present) || !present)
                    return false;

                object value = raw.GetType()
                    .GetProperty(
                        "Value",
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.Instance)
                    ?.GetValue(raw, null);
                if (!(value is CSteamID candidate) ||
                    candidate == CSteamID.Nil ||
                    candidate.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    return false;
                }

                requesterSteamId = candidate;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    $"[Blacklist Access Gate] Failed to read room ID requester: {ex.Message}");
                return false;
            }
        }

        private static bool TrySendRoomId(SteamLobbyHandler handler, string roomName)
        {
            BinarySerializer serializer = null;
            bool allocated = false;
            try
            {
                serializer = new BinarySerializer(256, Allocator.Temp);
                allocated = true;
                // The message is a leading byte followed by the ASCII room name, sent as a lobby
                // chat message to the handler's lobby.
                serializer.WriteByte(2);
                serializer.WriteString(roomName, Encoding.ASCII);
                byte[] data = serializer.buffer.ToByteArray();
                return SteamMatchmaking.SendLobbyChatMsg(
                    handler.LobbySteamId,
                    data,
                    data.Length);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    $"[Blacklist Access Gate] Fake room send failed: {ex.Message}");
                return false;
            }
            finally
            {
                // The flag keeps Dispose off a serializer whose constructor threw.
                if (allocated)
                    serializer.Dispose();
            }
        }

        private static void ClearCurrentRoomRequest(SteamLobbyHandler handler)
        {
            try
            {
                Type fieldType = CurrentRoomRequestField?.FieldType;
                // Looks for a static None property and then a static None field; if neither
                // exists, the request is left as it was, and any error is swallowed.
                object none = fieldType?
                    .GetProperty(
                        "None",
                        BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null, null);
                none ??= fieldType?
                    .GetField(
                        "None",
                        BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null);
                if (none != null)
                    CurrentRoomRequestField.SetValue(handler, none);
            }
            catch
            {
            }
        }

        private static string GenerateFakeRoomName()
        {
            string hex = Guid.NewGuid().ToString("N");
            // Builds 32 hex characters from a GUID with positions 14 and 19 forced to 'f': 14
            // chars, 'f', chars 15 to 18, 'f', then chars 20 to 31.
            return hex.Substring(0, 14) + "f" +
                   hex.Substring(15, 4) + "f" +
                   hex.Substring(20);
        }

        private static string SafePersonaName(CSteamID steam)
        {
            try
            {
                string name = SteamFriends.GetFriendPersonaName(steam);
                // Blank names become empty, and others are trimmed, so a failed lookup reads the
                // same as an unknown name.
                return string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string FormatSteamPlayer(CSteamID steam, string name)
        {
            return FormatSteamPlayerId(steam.m_SteamID, name);
        }

        private static string FormatSteamPlayerId(ulong rawSteamId, string name)
        {
            // For example, a null name with ID 123 gives "unknown (123)"; invariant culture keeps
            // the digits free of locale formatting.
            string safeName = string.IsNullOrWhiteSpace(name) ? "unknown" : name.Trim();
            return safeName + " (" +
                   rawSteamId.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    [HarmonyPatch]
    internal static class PlayerBlacklistSteamAccessGatePatch
    {
        /// <summary>
        /// Harmony patches the private SendRoomID method, found by name.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(SteamLobbyHandler), "SendRoomID");
        }

        /// <summary>
        /// The bool that is returned decides whether the original SendRoomID runs.
        /// </summary>
        private static bool Prefix(SteamLobbyHandler __instance)
        {
            return PlayerBlacklistSteamAccessGate.BeforeSendRoomId(__instance);
        }
    }

    [HarmonyPatch]
    internal static class PlayerBlacklistSteamLobbyChatSenderPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(SteamLobbyHandler), "OnLobbyChat");
        }

        private static void Prefix(LobbyChatMsg_t param)
        {
            PlayerBlacklistSteamAccessGate.NoteLobbyChatSender(param);
        }

        /// <summary>
        /// A Harmony finalizer runs even when OnLobbyChat throws, so the recorded sender is always
        /// cleared.
        /// </summary>
        private static void Finalizer()
        {
            PlayerBlacklistSteamAccessGate.ClearLobbyChatSender();
        }
    }
}
