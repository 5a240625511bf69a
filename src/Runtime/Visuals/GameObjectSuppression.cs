/*
 * Hide records a target's active state at its first hide and adds the owner to that target's set.
 * ReleaseAll removes one owner everywhere and, for each object left with no owners, restores the
 * recorded state. PruneDestroyed only drops entries whose GameObject was destroyed, restoring
 * nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Runtime.Visuals;

// Ref-counted show/hide of vanilla scene objects. Multiple owners can suppress the same
// object without losing the hide when one releases.
internal static class GameObjectSuppression
{
    private static readonly Dictionary<GameObject, State> States = [];

    public static void Hide(GameObject? target, object owner)
    {
        if (!target || owner is null)
        {
            return;
        }

        // The original state is captured only at the first hide, so a second owner hiding an
        // already hidden object cannot record false as its state.
        if (!States.TryGetValue(target, out State? state))
        {
            state = new State(target.activeSelf);
            States.Add(target, state);
        }

        // Being a set, hiding twice with the same owner counts once, and one ReleaseAll undoes it.
        state.Owners.Add(owner);
        if (target.activeSelf)
        {
            target.SetActive(false);
        }
    }

    public static void ReleaseAll(object owner)
    {
        List<KeyValuePair<GameObject, State>> released = [];
        foreach (KeyValuePair<GameObject, State> pair in States)
        {
            // Destroyed objects are collected too, so they leave the table with nothing restored.
            // Collecting first and removing afterwards avoids changing the dictionary while it is
            // being enumerated.
            if (!pair.Key || (pair.Value.Owners.Remove(owner) &&
                pair.Value.Owners.Count == 0))
            {
                released.Add(pair);
            }
        }

        foreach (KeyValuePair<GameObject, State> entry in released)
        {
            States.Remove(entry.Key);
        }

        foreach (KeyValuePair<GameObject, State> entry in released)
        {
            // Example: owners A and B hide an active object. Releasing A leaves B, so it stays
            // hidden; releasing B then reactivates it.
            if (entry.Key && !States.ContainsKey(entry.Key) &&
                entry.Key.activeSelf != entry.Value.WasActive)
            {
                entry.Key.SetActive(entry.Value.WasActive);
            }
        }
    }

    public static void PruneDestroyed()
    {
        List<GameObject>? destroyed = null;
        foreach (GameObject key in States.Keys)
        {
            if (!key)
            {
                destroyed ??= [];
                destroyed.Add(key);
            }
        }

        if (destroyed is null)
        {
            return;
        }

        foreach (GameObject key in destroyed)
        {
            States.Remove(key);
        }
    }

    private sealed class State
    {
        public readonly HashSet<object> Owners;
        public readonly bool WasActive;

        public State(bool wasActive)
        {
            Owners = [];
            WasActive = wasActive;
        }
    }
}
