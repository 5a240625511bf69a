/*
 * Watches every mushroom zombie in a Photon room and decides whether its network owner is still
 * there. Each zombie gets a record keyed by its Unity instance ID. The first update only registers
 * it, and later updates check it once per interval. A zombie whose view is ours or whose
 * controller is still active is shown again if it was hidden. Otherwise the master client destroys
 * it over the network, and any other client hides it locally. Records are pruned only after they
 * pile up.
 */
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Runtime.Network;

// Cada cliente vigia os zumbis periodicamente: se o dono do PhotonView saiu da
// sala, o master destrói o zumbi órfão e os demais clientes apenas escondem o
// visual (renderers) localmente. Quando o estado volta a bater, restaura.
using System;
using System.Collections.Generic;

internal static class ZombieStateSync
{
    /// <summary>
    /// Measured with unscaledTime, so the interval runs the same when the game's time scale is
    /// slowed or zero.
    /// </summary>
    private const float CheckIntervalSeconds = 2f;

    /// <summary>
    /// LocallyHidden lets hide and restore run only once per change of state.
    /// </summary>
    private sealed class ZombieWatch
    {
        public bool LocallyHidden;
        public float NextCheckAt;
    }

    /// <summary>
    /// Entries are not removed when a zombie is destroyed; only PruneWatches drops them.
    /// </summary>
    private static readonly Dictionary<int, ZombieWatch> Watches = new Dictionary<int, ZombieWatch>();

    public static void OnZombieUpdate(MushroomZombie zombie)
    {
        if (!zombie || !PhotonNetwork.InRoom)
        {
            return;
        }

        int id = zombie.GetInstanceID();

        if (!Watches.TryGetValue(id, out ZombieWatch watch))
        {
            // Registration returns without checking. A zombie first seen at t=10 is first checked
            // at t≥12.
            watch = new ZombieWatch { NextCheckAt = UnityEngine.Time.unscaledTime + CheckIntervalSeconds };
            Watches[id] = watch;
            return;
        }

        // Checa apenas a cada CheckIntervalSeconds, não em todo frame.
        if (UnityEngine.Time.unscaledTime < watch.NextCheckAt)
        {
            return;
        }

        // Rescheduled before pruning, so the entry being checked is never stale and cannot be
        // pruned here.
        watch.NextCheckAt = UnityEngine.Time.unscaledTime + CheckIntervalSeconds;
        PruneWatches();

        PhotonView photonView = zombie.GetComponent<PhotonView>();
        if (!photonView)
        {
            return;
        }

        // A view this client owns is treated as healthy.
        if (photonView.IsMine)
        {
            RestoreIfHidden(zombie, watch);
            return;
        }

        if (IsOwnerValid(photonView))
        {
            RestoreIfHidden(zombie, watch);
            return;
        }

        // The master destroys the zombie and does not mark it hidden.
        if (PhotonNetwork.IsMasterClient)
        {
            DestroyOrphanedZombie(zombie, photonView);
            return;
        }

        HideStaleZombie(zombie, watch);
    }

    // O controlador do PhotonView ainda está ativo na sala?
    private static bool IsOwnerValid(PhotonView view)
    {
        try
        {
            // Controller rather than owner is checked, and an inactive one counts as gone.
            Photon.Realtime.Player owner = view.Controller;
            if (owner == null || owner.IsInactive)
            {
                return false;
            }

            // Looks the player up again by ActorNumber in the current room. With no room this
            // yields null, which returns false.
            Photon.Realtime.Player current =
                PhotonNetwork.CurrentRoom?.GetPlayer(owner.ActorNumber);
            return current != null && !current.IsInactive;
        }
        catch
        {
            // Any exception counts as an orphaned owner.
            return false;
        }
    }

    private static void DestroyOrphanedZombie(MushroomZombie zombie, PhotonView view)
    {
        try
        {
            if (TelvaRen.Features.Spawn.SpawnFeatureHelpers.TryDestroyNetworkObject(view))
            {
                Plugin.Log?.LogInfo("[Zombie Sync] Master destroyed an orphaned zombie whose owner left the room.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[Zombie Sync] Failed destroying orphaned zombie: " + ex.Message);
        }
    }

    // Apenas o visual: esconde os renderers e pausa os animators do zumbi órfão.
    private static void HideStaleZombie(MushroomZombie zombie, ZombieWatch watch)
    {
        if (watch.LocallyHidden)
        {
            return;
        }

        try
        {
            // Passing true also covers inactive children.
            foreach (Renderer renderer in zombie.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer)
                {
                    renderer.enabled = false;
                }
            }

            foreach (Animator animator in zombie.GetComponentsInChildren<Animator>(true))
            {
                if (animator)
                {
                    animator.speed = 0f;
                }
            }

            // Set only after both loops finish. An exception leaves it false, so the next check
            // tries again.
            watch.LocallyHidden = true;
            Plugin.Log?.LogInfo("[Zombie Sync] Hid a stale orphaned zombie locally (owner gone, no updates arriving).");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[Zombie Sync] Failed hiding stale zombie: " + ex.Message);
        }
    }

    // Reverte HideStaleZombie quando o estado volta a bater.
    private static void RestoreIfHidden(MushroomZombie zombie, ZombieWatch watch)
    {
        if (!watch.LocallyHidden)
        {
            return;
        }

        try
        {
            foreach (Renderer renderer in zombie.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer)
                {
                    renderer.enabled = true;
                }
            }

            foreach (Animator animator in zombie.GetComponentsInChildren<Animator>(true))
            {
                if (animator)
                {
                    // Speed is reset to 1, not to whatever it was before hiding.
                    animator.speed = 1f;
                }
            }
        }
        catch
        {
        }

        // Cleared even if restoring threw, so a failed restore is not retried.
        watch.LocallyHidden = false;
    }

    private static void PruneWatches()
    {
        // Nothing is pruned until at least 64 zombies are tracked.
        if (Watches.Count < 64)
        {
            return;
        }

        List<int> remove = null;
        foreach (KeyValuePair<int, ZombieWatch> pair in Watches)
        {
            // An entry is dropped once it is 30 s past its due check. For example, NextCheckAt 100
            // is removed after 130. Keys are collected first because the dictionary cannot change
            // during enumeration.
            if (UnityEngine.Time.unscaledTime > pair.Value.NextCheckAt + 30f)
            {
                (remove ?? (remove = new List<int>())).Add(pair.Key);
            }
        }

        if (remove == null)
        {
            return;
        }

        foreach (int id in remove)
        {
            Watches.Remove(id);
        }
    }
}
