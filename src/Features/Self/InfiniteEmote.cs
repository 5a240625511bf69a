/*
 * Makes emotes loop. On the local character, each animator clip whose name starts with the emote
 * prefix is cloned with Loop wrap mode and swapped in through an AnimatorOverrideController. The
 * PlayEmote postfix sets LoopCurrentEmote, and the patched Update reads GetEmoteTimeout, which
 * returns infinity instead of the 2-second default while looping. Enabling and disabling only
 * toggle the menu flag and the loop state.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using TelvaRen.Core;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self
{
    public sealed class InfiniteEmote : TelvaRen.Core.Feature
    {
        internal const float DefaultEmoteTimeout = 2f;
        private const string EmotePrefix = "A_Scout_Emote_";

        internal static bool LoopCurrentEmote;
        private static Animator _patchedAnimator;
        private static AnimatorOverrideController _overrideController;
        private static readonly List<AnimationClip> ClonedClips = new List<AnimationClip>();

        public InfiniteEmote()
        {
            Name = "Infinite Emote";
            Description = "Loops all emotes until you move.";
        }

        protected override void OnEnable()
        {
            MenuFeatures.InfiniteEmote = true;
        }

        protected override void OnDisable()
        {
            MenuFeatures.InfiniteEmote = false;
            LoopCurrentEmote = false;
        }

        internal static void ApplyLoopingAnimations(Character character)
        {
            if (!character || !character.IsLocal)
                return;

            Animator animator = character.refs.animator;
            if (!animator)
                return;

            // Already installed on this animator and still assigned, so nothing is rebuilt.
            if (_patchedAnimator == animator &&
                _overrideController &&
                animator.runtimeAnimatorController == _overrideController)
            {
                return;
            }

            // Destroys the previous clones and controller before new ones are built, so switching
            // animators does not keep them alive.
            CleanupOldOverride();

            RuntimeAnimatorController original = animator.runtimeAnimatorController;
            if (!original)
                return;

            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            foreach (AnimationClip clip in original.animationClips)
            {
                // Uses an ordinal prefix match; clips that do not match keep their originals.
                if (!clip || !clip.name.StartsWith(EmotePrefix, StringComparison.Ordinal))
                    continue;

                var loopedClip = UnityEngine.Object.Instantiate(clip);
                loopedClip.name = clip.name + "_Infinite";
                loopedClip.wrapMode = WrapMode.Loop;

                ClonedClips.Add(loopedClip);
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, loopedClip));

                Debug.Log($"Infinite Emote: found emote '{clip.name}'.");
            }

            if (overrides.Count == 0)
            {
                Debug.LogWarning("Infinite Emote: no emote animation clips were found.");
                CleanupOldOverride();
                return;
            }

            // Wraps the original controller so its states stay the same and only the listed clips
            // are replaced.
            var overrideController = new AnimatorOverrideController(original);
            overrideController.ApplyOverrides(overrides);

            _patchedAnimator = animator;
            _overrideController = overrideController;
            animator.runtimeAnimatorController = overrideController;

            Debug.Log(
                $"Infinite Emote: installed {overrides.Count} looping emote overrides.");
        }

        private static void CleanupOldOverride()
        {
            foreach (AnimationClip clip in ClonedClips)
            {
                if (clip)
                    UnityEngine.Object.Destroy(clip);
            }
            ClonedClips.Clear();

            // The old controller is destroyed only when its animator is gone or now uses a
            // different controller.
            if (_overrideController &&
                (!_patchedAnimator ||
                 _patchedAnimator.runtimeAnimatorController != _overrideController))
            {
                UnityEngine.Object.Destroy(_overrideController);
            }

            _patchedAnimator = null;
            _overrideController = null;
        }

        /// <summary>
        /// Infinity means the elapsed time in the patched Update never reaches the timeout. If any
        /// condition fails, the 2-second default is returned.
        /// </summary>
        internal static float GetEmoteTimeout(Character character)
        {
            return MenuFeatures.InfiniteEmote &&
                   LoopCurrentEmote &&
                   character &&
                   character.IsLocal
                ? float.PositiveInfinity
                : DefaultEmoteTimeout;
        }
    }
}
