/*
 * Turns off ragdoll collision on dead characters that are not the scoutmaster, and restores it on
 * revive or when RestoreModifiedCharacters runs. A dictionary keyed by instance ID records each
 * character whose colliders were suppressed, so a character is processed once and the restore step
 * knows what to undo. ApplyToExistingCharacters and ApplyForDeath add entries through
 * DisableCollision. ApplyForRevive and RestoreModifiedCharacters undo them through
 * CharacterColliderSuppression.
 */
using System.Collections.Generic;
using TelvaRen.Runtime.Self;
using UnityEngine;

namespace TelvaRen.Features.Performance
{
    internal static class DeadScoutColliderOptimizationSettings
    {
        /// <summary>
        /// An entry is added only after SetCollision has succeeded, and the instance-ID key keeps
        /// each character to at most one entry.
        /// </summary>
        private static readonly Dictionary<int, Character> ModifiedCharacters = new Dictionary<int, Character>();
        /// <summary>
        /// Scratch list shared by all calls and emptied after each use, so it holds no collider
        /// references between calls.
        /// </summary>
        private static readonly List<Collider> ColliderBuffer = new List<Collider>();

        public static void ApplyToExistingCharacters()
        {
            if (Character.AllCharacters == null)
                return;

            foreach (Character character in Character.AllCharacters)
            {
                if (IsTargetDeadCharacter(character))
                    DisableCollision(character);
            }
        }

        public static void RestoreModifiedCharacters()
        {
            // Suppression is released for every tracked character before the map is cleared, so no
            // character is left suppressed without an entry.
            foreach (Character character in ModifiedCharacters.Values)
                CharacterColliderSuppression.ReleaseAll(character);

            ModifiedCharacters.Clear();
        }

        public static void ApplyForDeath(Character character)
        {
            // Death events are ignored while the option flag is off, but ApplyToExistingCharacters
            // does not check this flag.
            if (!MenuFeatures.DeadScoutColliderOptimization)
                return;

            if (!IsTargetDeadCharacter(character))
                return;

            DisableCollision(character);
        }

        public static void ApplyForRevive(Character character)
        {
            if (character == null)
                return;

            int id = character.GetInstanceID();
            // Only characters that this class suppressed are restored.
            if (!ModifiedCharacters.ContainsKey(id))
                return;

            SetCollision(character, true);
            ModifiedCharacters.Remove(id);
        }

        private static void DisableCollision(Character character)
        {
            if (character == null)
                return;

            int id = character.GetInstanceID();
            if (ModifiedCharacters.ContainsKey(id))
                return;

            // If the ragdoll is missing or the collider scan failed, nothing is recorded, so a
            // later death or apply call can try again.
            if (!SetCollision(character, false))
                return;

            ModifiedCharacters[id] = character;
        }

        private static bool IsTargetDeadCharacter(Character character)
        {
            if (!character || !character.data || !character.data.dead)
                return false;

            // Dead scouts are targeted; the scoutmaster is left alone.
            return !character.isScoutmaster;
        }

        /// <summary>
        /// Returns true when collision was re-enabled or the collider scan finished. It returns
        /// false when the ragdoll is missing or the scan threw, and in both of those cases nothing
        /// is left suppressed.
        /// </summary>
        private static bool SetCollision(Character character, bool enabled)
        {
            if (enabled)
            {
                CharacterColliderSuppression.ReleaseAll(character);
                return true;
            }

            // The ragdoll may not be wired up yet; bail out instead of throwing.
            if (!character || character.refs?.ragdoll == null)
                return false;

            try
            {
                ColliderBuffer.Clear();
                // The true argument also collects colliders on inactive children.
                character.refs.ragdoll.GetComponentsInChildren(true, ColliderBuffer);

                foreach (Collider collider in ColliderBuffer)
                {
                    if (!collider || collider.isTrigger)
                        continue;

                    // Suppression is applied only to solid colliders that map back to this same
                    // character, so parts with another owner or no owner are skipped.
                    if (CharacterRagdoll.TryGetCharacterFromCollider(collider, out Character owner)
                        && owner == character)
                        CharacterColliderSuppression.Acquire(collider, character);
                }

                return true;
            }
            catch
            {
                // Make sure we don't leave a half-suppressed character state behind.
                CharacterColliderSuppression.ReleaseAll(character);
                return false;
            }
            finally
            {
                ColliderBuffer.Clear();
            }
        }
    }
}
