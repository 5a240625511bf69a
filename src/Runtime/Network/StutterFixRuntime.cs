using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TelvaRen.Features;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TelvaRen.Runtime.Network;

using Player = Photon.Realtime.Player;

/// <summary>
/// Makes late-join convergence idempotent: spawn only missing entities, let the native registry add
/// only missing owners, and accept at most one cancellable wake-up spawn per spawner and room.
/// </summary>
internal static class StutterFixRuntime
{
    private static Room? _room;
    private static int _generation;

    internal static bool Enabled
    {
        get => MenuFeatures.StutterFix;
        set => MenuFeatures.StutterFix = value;
    }

    internal static void SetEnabled(bool enabled)
    {
        if (Enabled == enabled) return;
        Enabled = enabled;
        if (enabled) ObserveRoom();
    }

    private static void ObserveRoom()
    {
        // A new room object bumps the generation, so spawn wrappers started in the old room stop
        // at their next check. It also replaces the flight table, so a Running flag left from the
        // old room cannot block the first spawn here.
        if (ReferenceEquals(_room, PhotonNetwork.CurrentRoom)) return;
        _generation++;
        _room = PhotonNetwork.CurrentRoom;
        _spawns = new ConditionalWeakTable<CharacterSpawner, SpawnFlight>();
    }

    internal static void Tick()
    {
        if (!Enabled) return;
        ObserveRoom();
    }

    internal static bool RegisterCharacter(
        Dictionary<Player, CharacterData> registry,
        Player? owner,
        CharacterData data)
    {
        // When disabled, the first registration per owner wins and later ones are refused.
        if (!Enabled) return registry.TryAdd(owner!, data);
        if (owner == null || !data) return false;

        PhotonView? view = data.GetComponentInParent<PhotonView>();
        if (!view || view.IsRoomView) return false;

        Character? character = data.GetComponent<Character>();
        if (character && (character.isBot || character.isZombie || character.isScoutmaster ||
            character.GetComponent<MushroomZombie>() || character.GetComponent<Scoutmaster>()))
            return false;
        if (registry.TryGetValue(owner, out CharacterData existing))
        {
            // The same instance registered again counts as no change.
            if (ReferenceEquals(existing, data)) return false;
            // Crossplay notifications may replay; keep mute/block state attached to the player.
            if (existing is not null)
            {
                data.isMuted = existing.isMuted;
                data.isBlocked = existing.isBlocked;
            }
        }
        registry[owner] = data;
        return true;
    }

    internal static bool RemoveCharacter(
        Dictionary<Player, CharacterData> registry,
        Player? owner,
        CharacterData data)
    {
        // Removes only the exact registered instance, so removing a replaced character cannot drop
        // the one that succeeded it.
        return registry != null && owner != null &&
            registry.TryGetValue(owner, out CharacterData existing) &&
            ReferenceEquals(existing, data) && registry.Remove(owner);
    }

    internal static Coroutine? StartSpawn(CharacterSpawner spawner, IEnumerator routine)
    {
        ObserveRoom();
        SpawnFlight flight = _spawns.GetValue(spawner, _ => new SpawnFlight());
        // This check comes before the Enabled test, so a flight started while enabled still
        // rejects duplicates after the feature is turned off. The rejected routine is disposed so
        // its own finally blocks run.
        if (flight.Running)
        {
            if (routine is IDisposable cancellable) cancellable.Dispose();
            return null;
        }
        if (!Enabled) return spawner.StartCoroutine(routine);

        flight.Running = true;
        try { return spawner.StartCoroutine(RunSpawn(spawner, routine, _room!, _generation, flight)); }
        catch
        {
            flight.Running = false;
            if (routine is IDisposable disposable) disposable.Dispose();
            throw;
        }
    }

    private static bool IsCurrentSpawn(CharacterSpawner spawner, Room room, int generation) =>
        spawner && spawner.isActiveAndEnabled && room != null && ReferenceEquals(room, PhotonNetwork.CurrentRoom) &&
        generation == _generation;

    // Flight state is held until the wrapped spawn routine reaches its finally block.
    private static ConditionalWeakTable<CharacterSpawner, SpawnFlight> _spawns = new();
    private sealed class SpawnFlight { internal bool Running; }

    private static IEnumerator RunSpawn(
        CharacterSpawner spawner,
        IEnumerator routine,
        Room room,
        int generation,
        SpawnFlight flight)
    {
        try
        {
            float deadline = Time.realtimeSinceStartup + 120f;
            // Waits at most 120 seconds of real time while the scene is not ready. Turning the
            // feature off ends the wait and lets the routine run at once.
            while (Enabled && IsCurrentSpawn(spawner, room, generation) &&
                   (!GameHandler.Initialized || !GameHandler.IsInMultiplayerScene ||
                    (GameHandler.IsInGameplayScene && !GameHandler.IsOnIslandAndInitialized)))
            {
                if (Time.realtimeSinceStartup >= deadline)
                {
                    Plugin.Log?.LogWarning(
                        "[Crossplay Network Fix] Scene initialization timed out; releasing spawn for the host's next retry.");
                    yield break;
                }
                yield return null;
            }
            // Re-checked before every step, so a room change or a disabled spawner stops the
            // wrapped routine partway through.
            while (IsCurrentSpawn(spawner, room, generation) && routine.MoveNext())
                yield return routine.Current;
        }
        finally
        {
            flight.Running = false;
            if (routine is IDisposable disposable) disposable.Dispose();
        }
    }
    // Voice handlers between their Start and their OnDisable/OnDestroy; a wait for a handler that
    // left this set ends without running the check.
    private static readonly HashSet<CharacterVoiceHandler> VoiceHandlers = new();
    private static readonly MethodInfo CheckCommunicationWithUser =
        AccessTools.Method(typeof(CharacterVoiceHandler), "CheckCommunicationWithUser");

    internal static void RegisterVoiceHandler(CharacterVoiceHandler handler)
    {
        if (handler) VoiceHandlers.Add(handler);
    }

    internal static void ForgetVoiceHandler(CharacterVoiceHandler handler) => VoiceHandlers.Remove(handler);

    /// <summary>
    /// Stands in for the game's AsyncCheckCommunicationWithUser: waits a frame at a time until the
    /// player's user ID (what the check reads) has arrived, then runs the game's own check once.
    /// The wait ends without a check when the handler is disabled or destroyed, the room changes,
    /// the player has left, or 30 seconds of real time pass.
    /// </summary>
    internal static IEnumerator WaitForVoiceData(CharacterVoiceHandler handler, Player p)
    {
        Room? room = PhotonNetwork.CurrentRoom;
        float deadline = Time.realtimeSinceStartup + 30f;
        while (p != null && string.IsNullOrEmpty(p.UserId))
        {
            if (!IsCurrentVoiceCheck(handler, p, room) || Time.realtimeSinceStartup >= deadline) yield break;
            yield return null;
        }
        if (p != null && IsCurrentVoiceCheck(handler, p, room))
            CheckCommunicationWithUser.Invoke(handler, new object[] { p });
    }

    private static bool IsCurrentVoiceCheck(CharacterVoiceHandler handler, Player p, Room? room) =>
        handler && VoiceHandlers.Contains(handler) && ReferenceEquals(room, PhotonNetwork.CurrentRoom) &&
        (room == null || ReferenceEquals(room.GetPlayer(p.ActorNumber), p));
}
