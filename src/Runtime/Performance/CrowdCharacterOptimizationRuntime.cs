/*
 * Lowers skinning cost for other players' characters once more than one non-scoutmaster character
 * exists, and restores the renderers when that stops. Tick calls Refresh at most once per second
 * of unscaled time. Refresh either restores everything or, for each remote character's
 * SkinnedMeshRenderers, caps quality at Bone2 and turns off offscreen updates and skinned motion
 * vectors. A RendererState per renderer keeps original and applied values, so a restore changes
 * only settings still at the applied value. A cache per character rescans its hierarchy every 15
 * seconds. Any exception during Refresh restores all renderers and sets RagdollThrottlingActive to
 * false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Runtime.Performance
{
    internal static class CrowdCharacterOptimizationRuntime
    {
        /// <summary>
        /// The count must exceed this value and includes the local character. One character leaves
        /// everything untouched; the local character plus one remote player activates.
        /// </summary>
        private const int PlayerThreshold = 1;
        private const float RefreshInterval = 1f;
        /// <summary>
        /// Seconds between rescans of a character's renderers, so renderers added later are picked
        /// up within this time.
        /// </summary>
        private const float RendererHierarchyAuditInterval = 15f;

        /// <summary>
        /// Original values are captured once, when a renderer is first touched; the applied values
        /// are what this class last left on it.
        /// </summary>
        private sealed class RendererState
        {
            public readonly SkinnedMeshRenderer Renderer;
            public readonly SkinQuality OriginalQuality;
            public readonly bool OriginalUpdateWhenOffscreen;
            public readonly bool OriginalSkinnedMotionVectors;
            public SkinQuality AppliedQuality;
            public bool AppliedUpdateWhenOffscreen;
            public bool AppliedSkinnedMotionVectors;

            public RendererState(SkinnedMeshRenderer renderer)
            {
                Renderer = renderer;
                OriginalQuality = renderer.quality;
                OriginalUpdateWhenOffscreen = renderer.updateWhenOffscreen;
                OriginalSkinnedMotionVectors = renderer.skinnedMotionVectors;
                AppliedQuality = OriginalQuality;
                AppliedUpdateWhenOffscreen = OriginalUpdateWhenOffscreen;
                AppliedSkinnedMotionVectors = OriginalSkinnedMotionVectors;
            }
        }

        private sealed class CharacterRendererCache
        {
            public readonly Character Character;
            public float NextHierarchyAuditAt;
            public SkinnedMeshRenderer[] Renderers;
            public CharacterRendererCache(Character character) { Character = character; }
        }

        /// <summary>
        /// Keys are instance IDs. Each entry also keeps the object, so an ID that now belongs to a
        /// different object is detected.
        /// </summary>
        private static readonly Dictionary<int, RendererState> RendererStates = new Dictionary<int, RendererState>();
        private static readonly Dictionary<int, CharacterRendererCache> CharacterRenderers = new Dictionary<int, CharacterRendererCache>();
        /// <summary>
        /// Rebuilt on every apply pass. Anything tracked but missing from these sets is restored or
        /// dropped afterwards.
        /// </summary>
        private static readonly HashSet<int> SeenRendererIds = new HashSet<int>();
        private static readonly HashSet<int> SeenCharacterIds = new HashSet<int>();
        private static readonly List<int> RestoreIds = new List<int>();
        private static readonly List<int> RestoreCharacterIds = new List<int>();
        private static float _nextRefreshAt;
        private static bool _failureLogged;

        /// <summary>
        /// True only while the threshold is exceeded and the last refresh succeeded. Disable also
        /// sets it to false.
        /// </summary>
        public static bool RagdollThrottlingActive { get; private set; }

        /// <summary>
        /// Resetting the timer and refreshing at once applies the settings immediately instead of
        /// waiting for the next Tick.
        /// </summary>
        public static void Enable()
        {
            _nextRefreshAt = 0f;
            Refresh();
        }

        public static void Disable()
        {
            RagdollThrottlingActive = false;
            RestoreAllRenderers();
            _nextRefreshAt = 0f;
        }

        public static void Tick()
        {
            if (Time.unscaledTime < _nextRefreshAt) return;
            Refresh();
        }

        private static void Refresh()
        {
            // The next refresh is scheduled before any work, so a failing refresh is retried at
            // most once per interval.
            _nextRefreshAt = Time.unscaledTime + RefreshInterval;
            try
            {
                IList<Character> characters = Character.AllCharacters;
                bool activate = CountPlayerCharacters(characters) > PlayerThreshold;
                RagdollThrottlingActive = activate;
                if (!activate)
                {
                    RestoreAllRenderers();
                    return;
                }

                ApplyToRemoteCharacters(characters);
            }
            catch (System.Exception error)
            {
                RagdollThrottlingActive = false;
                RestoreAllRenderers();
                // Only the first failure is logged; later failures restore without logging.
                if (_failureLogged) return;
                _failureLogged = true;
                Plugin.Log?.LogWarning(
                    "[Automatic Crowd Optimization] Refresh failed safely; original renderer settings were restored. " +
                    error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// A null list counts as zero, which deactivates and restores.
        /// </summary>
        private static int CountPlayerCharacters(IList<Character> characters)
        {
            if (characters == null) return 0;
            int count = 0;
            foreach (Character character in characters)
            {
                if (!character || character.isScoutmaster) continue;
                count++;
            }
            return count;
        }

        private static void ApplyToRemoteCharacters(IList<Character> characters)
        {
            SeenRendererIds.Clear();
            SeenCharacterIds.Clear();
            float now = Time.unscaledTime;
            foreach (Character character in characters)
            {
                // Local and scoutmaster characters are never changed.
                if (!character || character.IsLocal || character.isScoutmaster) continue;
                int characterId = character.GetInstanceID();
                SeenCharacterIds.Add(characterId);
                // A new cache is made when the instance ID now belongs to a different character
                // object.
                if (!CharacterRenderers.TryGetValue(characterId, out CharacterRendererCache cache) || cache.Character != character)
                {
                    cache = new CharacterRendererCache(character);
                    CharacterRenderers[characterId] = cache;
                }

                // Inactive children are included. Between rescans the cached array is reused, and
                // destroyed renderers in it are skipped by ApplyRenderer.
                if (cache.Renderers == null || now >= cache.NextHierarchyAuditAt)
                {
                    cache.Renderers = character.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    cache.NextHierarchyAuditAt = now + RendererHierarchyAuditInterval;
                }
                foreach (SkinnedMeshRenderer renderer in cache.Renderers)
                    ApplyRenderer(renderer);
            }

            // Runs after the loop. Characters not seen in this pass lose their cache, and
            // renderers not seen are restored.
            PruneCharacterRendererCaches();
            RestoreRenderersNoLongerRemote();
        }

        private static void PruneCharacterRendererCaches()
        {
            RestoreCharacterIds.Clear();
            foreach (KeyValuePair<int, CharacterRendererCache> pair in CharacterRenderers)
            {
                if (!pair.Value.Character || !SeenCharacterIds.Contains(pair.Key)) RestoreCharacterIds.Add(pair.Key);
            }
            foreach (int id in RestoreCharacterIds) CharacterRenderers.Remove(id);
            RestoreCharacterIds.Clear();
        }

        private static void ApplyRenderer(SkinnedMeshRenderer renderer)
        {
            if (!renderer) return;
            int id = renderer.GetInstanceID();
            SeenRendererIds.Add(id);
            if (!RendererStates.TryGetValue(id, out RendererState state) || state.Renderer != renderer)
            {
                state = new RendererState(renderer);
                RendererStates[id] = state;
            }

            const SkinQuality recommendedQuality = SkinQuality.Bone2;
            // Auto and any quality above Bone2 become Bone2, while Bone1 and Bone2 stay. For
            // example, Bone4 becomes Bone2 and Bone1 stays Bone1.
            SkinQuality quality = renderer.quality > recommendedQuality ||
                                  renderer.quality == SkinQuality.Auto
                ? recommendedQuality
                : renderer.quality;
            if (renderer.quality != quality) renderer.quality = quality;
            if (renderer.updateWhenOffscreen) renderer.updateWhenOffscreen = false;
            if (renderer.skinnedMotionVectors) renderer.skinnedMotionVectors = false;
            // Recording what the renderer now holds lets RestoreRenderer tell this class's values
            // apart from later outside changes.
            state.AppliedQuality = renderer.quality;
            state.AppliedUpdateWhenOffscreen = renderer.updateWhenOffscreen;
            state.AppliedSkinnedMotionVectors = renderer.skinnedMotionVectors;
        }

        private static void RestoreRenderersNoLongerRemote()
        {
            RestoreIds.Clear();
            foreach (KeyValuePair<int, RendererState> pair in RendererStates)
            {
                // Destroyed renderers and renderers not seen in this pass are restored and
                // forgotten.
                if (!pair.Value.Renderer || !SeenRendererIds.Contains(pair.Key)) RestoreIds.Add(pair.Key);
            }
            foreach (int id in RestoreIds)
            {
                if (RendererStates.TryGetValue(id, out RendererState state)) RestoreRenderer(state);
                RendererStates.Remove(id);
            }
            RestoreIds.Clear();
        }

        /// <summary>
        /// Also empties every cache and scratch set, so the next activation captures fresh original
        /// values.
        /// </summary>
        private static void RestoreAllRenderers()
        {
            foreach (RendererState state in RendererStates.Values) RestoreRenderer(state);
            RendererStates.Clear();
            CharacterRenderers.Clear();
            SeenRendererIds.Clear(); SeenCharacterIds.Clear(); RestoreIds.Clear(); RestoreCharacterIds.Clear();
        }

        private static void RestoreRenderer(RendererState state)
        {
            SkinnedMeshRenderer renderer = state.Renderer;
            if (!renderer) return;
            // Preserve a consciously changed setting; restore only what this module set.
            if (renderer.quality == state.AppliedQuality) renderer.quality = state.OriginalQuality;
            if (renderer.updateWhenOffscreen == state.AppliedUpdateWhenOffscreen) renderer.updateWhenOffscreen = state.OriginalUpdateWhenOffscreen;
            if (renderer.skinnedMotionVectors == state.AppliedSkinnedMotionVectors) renderer.skinnedMotionVectors = state.OriginalSkinnedMotionVectors;
        }
    }
}
