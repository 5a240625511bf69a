/*
 * Counts holds on colliders. Each collider stays disabled while at least one owner holds it and
 * gets its first-seen enabled state back when the last owner releases it. Acquire records that
 * state on the first hold and adds the owner. Release and ReleaseAll remove owners and call
 * ApplyReleasedState, which re-enables the collider only when no owners remain and it was enabled
 * to begin with. If changing the state throws, the collider goes into Pending, and Tick retries it
 * every half second. Destroyed colliders are dropped in Release, in ReleaseAll, and by a prune
 * pass inside Acquire that runs at most every two seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Runtime.Self
{
    internal static class CharacterColliderSuppression
    {
        private static float _nextPruneAt;
        private static float _nextRetryAt;
        private static bool _failureLogged;
        private static readonly Dictionary<Collider, Suppression> States =
            new Dictionary<Collider, Suppression>();
        /// <summary>
        /// Shared scratch list. ReleaseAll calls Release while Scratch is filled, but Release and
        /// ApplyReleasedState never touch Scratch.
        /// </summary>
        private static readonly List<Collider> Scratch = new List<Collider>();
        private static readonly HashSet<Collider> Pending = new HashSet<Collider>();

        private sealed class Suppression
        {
            public readonly bool OriginalEnabled;
            /// <summary>
            /// Owners are a set, so the same owner acquiring twice counts once and one Release
            /// frees it.
            /// </summary>
            public readonly HashSet<object> Owners;

            public Suppression(bool originalEnabled)
            {
                OriginalEnabled = originalEnabled;
                Owners = new HashSet<object>();
            }
        }

        public static void Acquire(Collider collider, object owner)
        {
            // A destroyed collider or a null owner is ignored.
            if (!collider || owner == null)
                return;

            PruneDestroyed();
            // OriginalEnabled is taken only on the first hold, so a collider this class already
            // disabled is not later mistaken for one that started disabled.
            if (!States.TryGetValue(collider, out Suppression state))
            {
                state = new Suppression(collider.enabled);
                States.Add(collider, state);
            }

            state.Owners.Add(owner);
            if (collider.enabled)
                collider.enabled = false;
            // A new hold cancels any pending retry, since the collider must now stay disabled.
            Pending.Remove(collider);
        }

        public static void Release(Collider collider, object owner)
        {
            // ReferenceEquals lets a destroyed collider, which Unity reports as null, still reach
            // the cleanup below. Unknown colliders and owners that never acquired it are ignored.
            if (ReferenceEquals(collider, null) || owner == null ||
                !States.TryGetValue(collider, out Suppression state) ||
                !state.Owners.Contains(owner))
                return;
            if (!collider)
            {
                States.Remove(collider);
                Pending.Remove(collider);
                return;
            }

            state.Owners.Remove(owner);
            ApplyReleasedState(collider, state);
        }

        public static void ReleaseAll(object owner)
        {
            Scratch.Clear();
            foreach (KeyValuePair<Collider, Suppression> pair in States)
            {
                // Destroyed colliders are collected whatever their owners and are simply
                // forgotten.
                if (!pair.Key || pair.Value.Owners.Contains(owner))
                    Scratch.Add(pair.Key);
            }

            foreach (Collider collider in Scratch)
            {
                if (!collider)
                {
                    States.Remove(collider);
                    Pending.Remove(collider);
                    continue;
                }

                Release(collider, owner);
            }
            Scratch.Clear();
        }

        public static void Tick()
        {
            // Retries run at most every 0.5 s of unscaled time, and only while something is
            // pending.
            if (Pending.Count == 0 || Time.unscaledTime < _nextRetryAt) return;
            _nextRetryAt = Time.unscaledTime + 0.5f;
            Scratch.Clear();
            // Pending is copied first because ApplyReleasedState removes entries from it.
            Scratch.AddRange(Pending);
            foreach (Collider collider in Scratch)
            {
                if (States.TryGetValue(collider, out Suppression state))
                    ApplyReleasedState(collider, state);
            }
            Scratch.Clear();
        }

        private static void ApplyReleasedState(Collider collider, Suppression state)
        {
            try
            {
                if (collider)
                {
                    // The collider stays disabled while any owner remains. One that was disabled
                    // before its first Acquire stays disabled after the last Release.
                    bool enabled = state.Owners.Count == 0 && state.OriginalEnabled;
                    if (collider.enabled != enabled)
                        collider.enabled = enabled;
                }

                // Entries that still have owners are kept.
                if (!collider || state.Owners.Count == 0)
                    States.Remove(collider);
                Pending.Remove(collider);
            }
            catch (System.Exception error)
            {
                // The collider stays tracked for Tick to retry; only the first failure is logged.
                Pending.Add(collider);
                if (_failureLogged) return;
                _failureLogged = true;
                Plugin.Log?.LogWarning(
                    "[Character Collision] Restoration deferred: " +
                    error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Runs at most every 2 seconds, so frequent Acquire calls do not scan the whole table each
        /// time.
        /// </summary>
        private static void PruneDestroyed()
        {
            float now = Time.unscaledTime;
            if (now < _nextPruneAt) return;
            _nextPruneAt = now + 2f;
            Scratch.Clear();
            foreach (Collider collider in States.Keys)
            {
                if (!collider) Scratch.Add(collider);
            }
            foreach (Collider collider in Scratch)
            {
                States.Remove(collider);
                Pending.Remove(collider);
            }
            Scratch.Clear();
        }
    }
}
