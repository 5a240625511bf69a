/*
 * Looks for remote players whose identity looks spoofed and reports each finding to
 * ProtectionRuntime.Handle under "name_spoof_detection". For each active remote player, at most
 * once per 15 seconds unless forced, it checks in turn: a UserId shared with another active
 * player; a Steam-style Photon UserId that differs from the platform UserID property; a nickname
 * equal, ignoring case, to another player's; and finally, in a coroutine, the Steam persona name
 * against the nickname. The first finding ends the check. OnRoomChanged resets the state and bumps
 * a version number so coroutines from the previous room stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using TelvaRen;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using static TelvaRen.Runtime.Player.SteamPlayerActions;
using TelvaRen.Features.Player;

namespace TelvaRen.Features.Self;

using Player = Photon.Realtime.Player;

internal static class NameSpoofProtectionRuntime
{
    /// <summary>
    /// LastCheck maps actor numbers to the Time.unscaledTime of their last check. PendingNameChecks
    /// holds players with a Steam-name coroutine running, so at most one runs per player.
    /// _roomVersion tells a coroutine whether the room changed since it started.
    /// </summary>
    private static readonly Dictionary<int, float> LastCheck = new();
    private static readonly HashSet<Player> PendingNameChecks = [];
    private const float CheckCooldown = 15f;
    private const int MaxCheckEntries = 256;
    private static int _roomVersion;

    /// <summary>
    /// Skips the local player; force bypasses the per-player cooldown.
    /// </summary>
    public static void CheckAll(bool force = false)
    {
        if (!PhotonNetwork.InRoom) return;
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            if (player is not null && !player.IsLocal)
                CheckPlayer(player, force);
        }
    }

    public static void CheckPlayer(Player? player, bool force = false)
    {
        if (!IsActiveRemotePlayer(player))
            return;

        int actor = player!.ActorNumber;
        float now = Time.unscaledTime;

        // Example: checked at t=100, a call at t=110 returns (10 < 15), and a call at t=116
        // proceeds. The time is stored before any check runs, so a check that finds nothing still
        // starts the cooldown.
        if (!force && LastCheck.TryGetValue(actor, out float previous)
            && now - previous < CheckCooldown)
        {
            return;
        }

        LastCheck[actor] = now;
        TrimChecks();

        Player[] roomPlayers = PhotonNetwork.PlayerList;

        // A blank UserId skips this check. Inactive candidates are ignored, so a player who left
        // but keeps a slot is not a conflict.
        if (!string.IsNullOrWhiteSpace(player.UserId))
        {
            foreach (Player candidate in roomPlayers)
            {
                if (candidate is null || candidate.IsInactive
                    || candidate.ActorNumber == player.ActorNumber
                    || string.IsNullOrWhiteSpace(candidate.UserId))
                {
                    continue;
                }

                if (string.Equals(
                    candidate.UserId,
                    player.UserId,
                    StringComparison.Ordinal))
                {
                    string duplicateUserIdDetail =
                        "duplicateUserId="
                        + player.UserId.Trim()
                        + " actor="
                        + player.ActorNumber.ToString(
                            CultureInfo.InvariantCulture)
                        + " conflictActor="
                        + candidate.ActorNumber.ToString(
                            CultureInfo.InvariantCulture);
                    ProtectionRuntime.Handle(
                        "name_spoof_detection",
                        "Duplicate User ID",
                        player,
                        null,
                        "duplicate_user_id",
                        duplicateUserIdDetail,
                        false,
                        false,
                        null,
                        null,
                        null);
                    return;
                }
            }
        }

        ExitGames.Client.Photon.Hashtable? properties = player.CustomProperties;
        // Applies only when PlatformFamily allows a Steam identity, both values parse as nonzero
        // unsigned decimals (NumberStyles.None rejects signs and whitespace), and the two differ.
        if (PlayerPlatform.AllowsSteamIdentity(properties?["PlatformFamily"])
            && ulong.TryParse(
                player.UserId,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out ulong photonSteamId)
            && photonSteamId != 0
            && ulong.TryParse(
                Convert.ToString(
                    properties?["UserID"],
                    CultureInfo.InvariantCulture),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out ulong platformSteamId)
            && platformSteamId != 0
            && photonSteamId != platformSteamId)
        {
            string detail = "photonUserId="
                + photonSteamId.ToString(CultureInfo.InvariantCulture)
                + " platformUserId="
                + platformSteamId.ToString(CultureInfo.InvariantCulture)
                + " actor="
                + player.ActorNumber.ToString(CultureInfo.InvariantCulture);
            ProtectionRuntime.Handle(
                "name_spoof_detection",
                "Identity Mismatch",
                player,
                null,
                "spoofed_photon_id",
                detail,
                false,
                false,
                null,
                null,
                null);
            return;
        }

        // An empty trimmed nickname skips both remaining checks, including the Steam-name
        // coroutine.
        string normalizedNickName = player.NickName?.Trim() ?? "";
        if (string.IsNullOrEmpty(normalizedNickName))
            return;

        foreach (Player candidate in roomPlayers)
        {
            if (candidate is null || candidate.IsInactive
                || candidate.ActorNumber == player.ActorNumber
                || string.IsNullOrWhiteSpace(candidate.NickName))
                continue;

            // Both names are trimmed and compared ignoring case, so " Bob" and "bob" conflict.
            if (string.Equals(
                normalizedNickName,
                candidate.NickName.Trim(),
                StringComparison.OrdinalIgnoreCase))
            {
                string duplicateDetail =
                    "duplicateName=\"" + normalizedNickName + "\""
                    + " actor="
                    + player.ActorNumber.ToString(CultureInfo.InvariantCulture)
                    + " conflictActor="
                    + candidate.ActorNumber.ToString(CultureInfo.InvariantCulture);
                ProtectionRuntime.Handle(
                    "name_spoof_detection",
                    "Duplicate NickName",
                    player,
                    null,
                    "duplicate_nick_name",
                    duplicateDetail,
                    false,
                    false,
                    null,
                    null,
                    null);
                return;
            }
        }

        // The coroutine needs Plugin.Instance to host it; a false result from Add means one is
        // already pending for this player.
        if (Plugin.Instance && PendingNameChecks.Add(player))
            Plugin.Instance.StartCoroutine(
                CheckSteamName(player, _roomVersion));
    }

    /// <summary>
    /// Clearing the state and bumping the version makes running coroutines exit at their next
    /// attempt and leaves the set alone in their finally blocks.
    /// </summary>
    public static void OnRoomChanged()
    {
        LastCheck.Clear();
        PendingNameChecks.Clear();
        _roomVersion++;
    }

    private static bool IsActiveRemotePlayer(Player? player)
    {
        try
        {
            // The player must still be the object the current room holds for that actor number;
            // any exception counts as not active.
            return player is not null
                && player.ActorNumber > 0
                && !player.IsLocal
                && !player.IsInactive
                && PhotonNetwork.CurrentRoom?.GetPlayer(player.ActorNumber, false)
                    == player;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each CheckPlayer adds at most one entry, so removing the oldest entry once brings 257 back
    /// to 256. The actor-number check relies on tracked actors always being positive.
    /// </summary>
    private static void TrimChecks()
    {
        if (LastCheck.Count <= MaxCheckEntries)
            return;

        // Keep a hard cap and evict the oldest entry.
        int oldestActor = 0;
        float oldest = float.MaxValue;
        foreach (KeyValuePair<int, float> entry in LastCheck)
        {
            if (entry.Value >= oldest)
                continue;
            oldest = entry.Value;
            oldestActor = entry.Key;
        }

        if (oldestActor > 0)
            LastCheck.Remove(oldestActor);
    }

    /// <summary>
    /// Requires a valid individual Steam account for the stored id. Up to 5 attempts, 1 second
    /// apart, each stopping if the room changed, the player is no longer active, or the stored id
    /// changed. A blank persona name waits and retries; the first non-blank name is compared and
    /// ends the coroutine, and 5 blank names end it with no report.
    /// </summary>
    private static IEnumerator CheckSteamName(Player player, int roomVersion)
    {
        try
        {
            ulong steamId =
                RecentPlayersStore.TryGetSteamId(player);
            CSteamID resolved = new(steamId);
            if (!resolved.IsValid()
                || resolved.GetEAccountType()
                    != EAccountType.k_EAccountTypeIndividual)
            {
                yield break;
            }

            // A small bounded retry covers the normal temporary callback state.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                if (roomVersion != _roomVersion || !IsActiveRemotePlayer(player)
                    || RecentPlayersStore.TryGetSteamId(player) != steamId)
                {
                    yield break;
                }

                string steamName = GetPersonaName(steamId);
                if (!string.IsNullOrWhiteSpace(steamName))
                {
                    // Both names go through the same normalization and sanitizing; if either ends
                    // up empty, nothing is reported.
                    string normalizedSteamName =
                        NetworkingUtilities.Sanitize(
                            RecentPlayersStore.NormalizeComparableName(steamName))
                        .Trim();
                    string normalizedNickName =
                        NetworkingUtilities.Sanitize(
                            RecentPlayersStore.NormalizeComparableName(player.NickName))
                        .Trim();
                    if (!string.IsNullOrEmpty(normalizedSteamName)
                        && !string.IsNullOrEmpty(normalizedNickName)
                        && !string.Equals(
                            normalizedSteamName,
                            normalizedNickName,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        string detail = "steamId="
                            + steamId.ToString(
                                CultureInfo.InvariantCulture)
                            + " steamName=\"" + normalizedSteamName + "\""
                            + " nickName=\"" + normalizedNickName + "\""
                            + " actor=" + player.ActorNumber.ToString(
                                CultureInfo.InvariantCulture);
                        ProtectionRuntime.Handle(
                            "name_spoof_detection",
                            "Steam Name Mismatch",
                            player,
                            null,
                            "steam_name_mismatch",
                            detail,
                            false,
                            false,
                            null,
                            null,
                            null);
                    }
                    yield break;
                }

                yield return new WaitForSecondsRealtime(1f);
            }
        }
        finally
        {
            // After a room change the set has already been cleared, and a newer check for the same
            // player must keep its entry, so removal happens only when the version still matches.
            if (roomVersion == _roomVersion)
                PendingNameChecks.Remove(player);
        }
    }
}
