/*
 * Harmony patches that trim per-frame work and skip vanilla methods when the objects they touch
 * are missing, mostly switched by MenuFeatures flags read on each call. Safeguard prefixes return
 * false to skip the original. Transpilers route Unity setter and SetActive calls through helpers
 * that write only on change, and they throw if the expected call count differs, so the patch fails
 * instead of applying in part. Other patches override the mob sleep distance for one call, silence
 * raven ambience, zero explosion point counts, pass deaths and revives to collider settings, and
 * reset extreme ragdoll velocities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TelvaRen.Patches.Performance
{
    [HarmonyPatch(typeof(Bodypart), nameof(Bodypart.AddMovementForce), new Type[] { typeof(float) })]
    internal static class RedundantBodypartMovementPatch
    {
        private static bool Prefix(Bodypart __instance, float movementForce, Character ___character, bool __runOriginal)
        {
            // If an earlier prefix has already chosen to skip the method, this one also returns
            // false and does no more work.
            if (!__runOriginal) return false;
            // With the option off, or with missing character data, the original always runs.
            if (!Features.MenuFeatures.FilterRedundantPhysics || __instance == null) return true;
            if (___character == null || ___character.data == null) return true;
            // The requested force is the scalar times the lerped input. With no input it is 50 ×
            // (0,0,0) = (0,0,0) for any force, so the call is skipped. A single component of 0.001
            // still lets the original run.
            Vector3 requested = movementForce * ___character.data.worldMovementInput_Lerp;
            // Only remove provably redundant forces. AddForce(0) has the same physical result but avoids a major Unity bridge boundary.
            return requested.x != 0f || requested.y != 0f || requested.z != 0f;
        }
    }

    [HarmonyPatch(typeof(Action_ShowBinocularOverlay), nameof(Action_ShowBinocularOverlay.TestLookAtSun))]
    internal static class BinocularStateSafeguardPatch
    {
        private static bool Prefix()
        {
            if (!Features.MenuFeatures.RuntimeStateSafeguards) return true;
            DayNightManager dayNight = DayNightManager.instance;
            // The sun test runs only when the map, the day-night manager with its sun, the main
            // camera and the achievement manager all exist. If any is missing, the vanilla call is
            // skipped for that call.
            return MapHandler.Instance != null && dayNight != null && dayNight.sun != null && MainCamera.instance != null && AchievementManager.Instance != null;
        }
    }

    [HarmonyPatch(typeof(GUIManager), "UpdateEmoteWheel")]
    internal static class EmoteWheelStateSafeguardPatch
    {
        private static bool Prefix()
        {
            if (!Features.MenuFeatures.RuntimeStateSafeguards) return true;
            Character character = Character.localCharacter;
            return character != null && character.data != null && character.refs != null && character.refs.stats != null && character.input != null;
        }
    }

    [HarmonyPatch(typeof(Peak.ItemOptimizationManager), nameof(Peak.ItemOptimizationManager.DeregisterItem))]
    internal static class ItemDeregisterStateSafeguardPatch
    {
        /// <summary>
        /// With safeguards on, null items never reach the manager; with them off, every call passes
        /// through.
        /// </summary>
        private static bool Prefix(Item item) => !Features.MenuFeatures.RuntimeStateSafeguards || item != null;
    }

    [HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.ConfigureIK))]
    internal static class ItemIkStateSafeguardPatch
    {
        private static bool Prefix(Character ___character)
        {
            if (!Features.MenuFeatures.RuntimeStateSafeguards) return true;
            // A character missing refs, data or its left IK target skips IK configuration
            // entirely. With no held item, the original still runs.
            if (___character == null || ___character.refs == null || ___character.data == null || ___character.refs.IKHandTargetLeft == null) return false;
            Item heldItem = ___character.data.currentItem;
            if (heldItem == null) return true;
            Transform itemTransform = heldItem.transform;
            // Vanilla reassigns every frame. If the current held item is newly spawned or not yet initialized, leave the previous target untouched.
            return itemTransform.Find("Hand_R") != null && itemTransform.Find("Hand_L") != null;
        }
    }

    [HarmonyPatch(typeof(IsLookedAt), "Update")]
    internal static class PlayerNameVisibilityOptimizationPatch
    {
        private static bool Prefix(IsLookedAt __instance)
        {
            if (!Features.MenuFeatures.RuntimeStateSafeguards) return true;
            // mouth may be null, so the character is resolved with a null check before the long
            // readiness test.
            Character character = __instance.mouth != null ? __instance.mouth.character : null;
            return character != null && character.data != null && character.refs?.afflictions != null && __instance.playerNamePos != null && GUIManager.instance != null && GUIManager.instance.playerNames != null && MainCamera.instance != null;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.UpdatePocketBehaviors))]
    internal static class PocketItemStateSafeguardPatch
    {
        private static bool Prefix(Character ___character)
        {
            if (!Features.MenuFeatures.RuntimeStateSafeguards) return true;
            return ___character != null && ___character.player != null && ___character.player.itemSlots != null;
        }
    }

    [HarmonyPatch(typeof(CharacterRopeHandling), nameof(CharacterRopeHandling.Climbing))]
    internal static class RopeClimbStateSafeguardPatch
    {
        private static bool Prefix(Character ___character)
        {
            if (!Features.MenuFeatures.RuntimeStateSafeguards) return true;
            if (___character == null || ___character.data == null) return false;
            Rope rope = ___character.data.heldRope;
            // With no held rope, or a rope without a photonView, the original runs unchanged. A
            // networked rope needs its climbing API and at least one segment, otherwise climbing
            // is skipped.
            if (rope == null || rope.photonView == null) return true;
            if (rope.climbingAPI == null) return false;
            List<Transform> segments = rope.GetRopeSegments();
            return segments != null && segments.Count > 0;
        }
    }

    [HarmonyPatch(typeof(UIPlayerNames), nameof(UIPlayerNames.UpdateName), new Type[] { typeof(int), typeof(Vector3), typeof(bool), typeof(int) })]
    internal static class PlayerNameUiWriteOptimizationPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo active = AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive));
            MethodInfo sprite = AccessTools.PropertySetter(typeof(Image), "sprite");
            MethodInfo alpha = AccessTools.PropertySetter(typeof(CanvasGroup), "alpha");
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Each call is matched against three setters. A callvirt leaves the target and the
                // value on the stack, so the static replacements take (target, value) in that
                // order.
                string replacement = instruction.Calls(active) ? nameof(SetActive) : instruction.Calls(sprite) ? nameof(SetSprite) : instruction.Calls(alpha) ? nameof(SetAlpha) : null;
                if (replacement != null)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PlayerNameUiWriteOptimizationPatch), replacement);
                    matches++;
                }
                yield return instruction;
            }
            // The method is an iterator, so this check runs only after Harmony has enumerated
            // every instruction. Exactly eight replacements across the three setters are expected,
            // and any other count throws so that the patch fails.
            if (matches != 8) throw new InvalidOperationException("Native player-name UI writes changed.");
        }

        private static void SetActive(GameObject target, bool value) { if (target.activeSelf != value) target.SetActive(value); }
        private static void SetSprite(Image target, Sprite value) { if (target.sprite != value) target.sprite = value; }
        // Mathf.Approximately treats near-equal floats as equal, so 0.5 and 0.5000001 skip the
        // write.
        private static void SetAlpha(CanvasGroup target, float value) { if (!Mathf.Approximately(target.alpha, value)) target.alpha = value; }
    }

    [HarmonyPatch(typeof(WindChillZone), "AddWindForceToItem")]
    internal static class WindItemPatch
    {
        /// <summary>
        /// While the option is on, every wind force on items is skipped.
        /// </summary>
        private static bool Prefix() => !Features.MenuFeatures.SkipItemWind;
    }

    [HarmonyPatch(typeof(WindChillZone), "AddWindForceToCharacter")]
    internal static class WindCharacterPatch
    {
        private static bool Prefix(Character character)
        {
            if (!Features.MenuFeatures.SkipRemoteCharacterWind || character == null) return true;
            // Only the local character keeps wind forces. A null character still falls through to
            // the original.
            return character.IsLocal;
        }
    }

    [HarmonyPatch]
    internal static class DeadScoutColliderOptimizationPatches
    {
        [HarmonyPatch(typeof(Character), "OnDestroy")]
        [HarmonyPrefix]
        private static void CharacterDestroyPrefix(Character __instance)
        {
            // Destruction goes through the same revive handling as a real revive, before the
            // character is torn down.
            Features.Performance.DeadScoutColliderOptimizationSettings.ApplyForRevive(__instance);
        }

        [HarmonyPatch(typeof(Character), "Start")]
        [HarmonyPostfix]
        private static void CharacterStartPostfix(Character __instance)
        {
            // A character that starts already dead gets the death settings at once, because no
            // death RPC will follow for it.
            if (__instance != null && __instance.data != null && __instance.data.dead)
            {
                Features.Performance.DeadScoutColliderOptimizationSettings.ApplyForDeath(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "RPCA_Die")]
        [HarmonyPostfix]
        private static void CharacterDiePostfix(Character __instance)
        {
            Features.Performance.DeadScoutColliderOptimizationSettings.ApplyForDeath(__instance);
            // The notification is given the current RPC sender context together with the
            // character.
            UI.CharacterEventNotifications.NotifyDied(__instance, Runtime.Network.RpcSenderContext.Current);
        }

        [HarmonyPatch(typeof(Character), "RPCA_SetDead")]
        [HarmonyPostfix]
        private static void CharacterSetDeadPostfix(Character __instance)
        {
            Features.Performance.DeadScoutColliderOptimizationSettings.ApplyForDeath(__instance);
        }

        [HarmonyPatch(typeof(Character), "SetDeadAfterReconnect")]
        [HarmonyPostfix]
        private static void CharacterSetDeadAfterReconnectPostfix(Character __instance)
        {
            Features.Performance.DeadScoutColliderOptimizationSettings.ApplyForDeath(__instance);
        }

        [HarmonyPatch(typeof(Character), "ReviveCharacter")]
        [HarmonyPrefix]
        private static void CharacterRevivePrefix(Character __instance)
        {
            // Revive hooks are prefixes, so the revive settings apply before the vanilla revive
            // code runs on the character.
            Features.Performance.DeadScoutColliderOptimizationSettings.ApplyForRevive(__instance);
            UI.CharacterEventNotifications.NotifyRevived(__instance, Runtime.Network.RpcSenderContext.Current);
        }

        [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
        [HarmonyPrefix]
        private static void CharacterReviveAtPositionPrefix(Character __instance)
        {
            Features.Performance.DeadScoutColliderOptimizationSettings.ApplyForRevive(__instance);
            UI.CharacterEventNotifications.NotifyRevived(__instance, Runtime.Network.RpcSenderContext.Current);
        }
    }

    [HarmonyPatch(typeof(Mob), nameof(Mob.TestSleepMode))]
    internal static class DistantMobSleepPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Mob __instance, out float __state)
        {
            // The original distance is saved first so the postfix can restore it, which keeps the
            // override to this one TestSleepMode call. Mathf.Max keeps the override at 1 or more,
            // so a configured 0.2 becomes 1.
            __state = __instance.sleepDistance;
            if (!Features.MenuFeatures.SleepDistantMobs) return;
            // Keep pathfinding and mob orders running while hiding distant meshes. Sleeping a mob freezes its AI order until something reactivates it.
            __instance.sleepDistance = Mathf.Max(1f, Features.Performance.EntityPerformanceSettings.MobSimulationDistance);
        }

        [HarmonyPostfix]
        private static void Postfix(Mob __instance, float __state)
        {
            // The restore also runs when the option is off, and then it writes back the unchanged
            // value.
            __instance.sleepDistance = __state;
        }
    }

    [HarmonyPatch(typeof(Peak.Island.RavenPerch), nameof(Peak.Island.RavenPerch.SpawnAmbienceRaven))]
    internal static class RavenAmbienceSpawnPerformancePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Peak.Island.RavenPerch __instance) => __instance == null || !Features.MenuFeatures.SleepDistantMobs;
    }

    [HarmonyPatch(typeof(Peak.Island.RavenPerch), nameof(Peak.Island.RavenPerch.OnLevelGenFinished))]
    internal static class RavenLevelGenPerformancePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Peak.Island.RavenPerch __instance)
        {
            if (__instance == null || !Features.MenuFeatures.SleepDistantMobs) return;
            // Both fields are looked up by name at runtime. If either is absent, the
            // null-conditional call skips it quietly.
            var preview = AccessTools.Field(typeof(Peak.Island.RavenPerch), "previewRaven")?.GetValue(__instance) as GameObject;
            if (preview != null) preview.SetActive(false);
            // Ambience only spawns a raven against the local player. Prevent the perch from calling that code at all while enabled.
            AccessTools.Field(typeof(Peak.Island.RavenPerch), "isAmbiencePerch")?.SetValue(__instance, false);
        }
    }

    [HarmonyPatch(typeof(ExplosionEffect), nameof(ExplosionEffect.Start))]
    internal static class ExplosionEffectStartPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ExplosionEffect __instance)
        {
            if (!Features.MenuFeatures.SkipExplosionPlume || __instance == null) return;
            // Both counts are zeroed before the original Start reads them.
            __instance.explosionPointCount = 0;
            __instance.subExplosionPointCount = 0;
        }
    }

    [HarmonyPatch(typeof(CenterOfMass), nameof(CenterOfMass.FixedUpdate), new Type[] { })]
    internal static class CenterOfMassPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var result = new List<CodeInstruction>(instructions);
            var center = AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.centerOfMass));
            var damping = AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.angularDamping));
            int centerReplacements = 0, dampingReplacements = 0;
            foreach (var instruction in result)
            {
                if (instruction.Calls(center))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(CenterOfMassPatch), nameof(SetCenter));
                    centerReplacements++;
                }
                else if (instruction.Calls(damping))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(CenterOfMassPatch), nameof(SetDamping));
                    dampingReplacements++;
                }
            }
            // FixedUpdate is expected to set centerOfMass twice and angularDamping once. Any other
            // count throws, so a changed method is never half-patched.
            if (centerReplacements != 2 || dampingReplacements != 1)
                throw new System.InvalidOperationException("Native center-of-mass setters changed.");
            return result;
        }

        private static void SetCenter(Rigidbody body, Vector3 value)
        {
            // With the option off, every write goes through. With it on, the setter runs only on
            // change, and Vector3.Equals is exact, so any difference still writes.
            if (!Features.MenuFeatures.OptimizedCenterOfMass || !body.centerOfMass.Equals(value)) body.centerOfMass = value;
        }
        private static void SetDamping(Rigidbody body, float value)
        {
            if (!Features.MenuFeatures.OptimizedCenterOfMass || !Mathf.Approximately(body.angularDamping, value)) body.angularDamping = value;
        }
    }

/// <summary>
/// Detects ragdoll parts whose velocity is at or above the limit, NaN or infinite, and zeroes the
/// linear and angular velocity of every part. It returns true only when such a reset happened.
/// </summary>
internal static class RagdollMagnitudeProtection
{
    private const float HighMagnitudeThreshold = 70f;
    /// <summary>
    /// Comparing squared magnitudes avoids a square root for each part. The limit is 70² = 4900, so
    /// (50,50,0) has a sqrMagnitude of 5000 and counts as extreme.
    /// </summary>
    private const float HighMagnitudeThresholdSqr = HighMagnitudeThreshold * HighMagnitudeThreshold;
    /// <summary>
    /// int.MinValue marks that nothing is cached yet, so the first call reads the scene name.
    /// </summary>
    private static int _cachedSceneHandle = int.MinValue;
    private static bool _cachedAirportScene;

    public static bool TryResetExtremeVelocity(CharacterRagdoll ragdoll, Character character)
    {
        if (!Features.MenuFeatures.ClampRemoteRagdollVelocity) return false;
        if (ragdoll == null || character == null || ragdoll.partList == null) return false;
        // Do not suppress native Peak motion during state changes that legitimately create high root velocity.
        if (IsVanillaHighVelocityTransition(character)) return false;
        // One part over the limit is enough to reset the whole ragdoll.
        if (!HasExtremeVelocity(ragdoll)) return false;
        ResetRagdollVelocity(ragdoll);
        return true;
    }

    private static bool IsVanillaHighVelocityTransition(Character character)
    {
        // Native condor drops and death state handling can spike root velocity.
        // Leave those transitions to the game.
        try
        {
            var data = character.data;
            // Dead characters, and characters carried by a condor, are left to the game.
            if (data != null && (data.dead || data.carrierCondor != null))
            {
                return true;
            }
        }
        catch { }

        // Loading/map lifecycle can temporarily explode ragdoll settle jitter.
        try { if (LoadingScreenHandler.loading) return true; } catch { }

        // Otherwise, a scene whose name contains "Airport" in any letter case is also left
        // untouched.
        return IsAirportScene();
    }

    private static bool IsAirportScene()
    {
        try
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            int handle = scene.handle;
            // The name is checked again only when the active scene handle changes, so repeated
            // calls in one scene reuse the cached result.
            if (handle == _cachedSceneHandle) return _cachedAirportScene;

            _cachedSceneHandle = handle;
            string name = scene.name;
            _cachedAirportScene = !string.IsNullOrEmpty(name) &&
                                   name.IndexOf("Airport", StringComparison.OrdinalIgnoreCase) >= 0;
            return _cachedAirportScene;
        }
        catch
        {
            // If reading the scene throws, it counts as not the airport, so the protection stays
            // active.
            return false;
        }
    }

    private static bool HasExtremeVelocity(CharacterRagdoll ragdoll)
    {
        foreach (var part in ragdoll.partList)
        {
            if (part == null) continue;
            var body = part.Rig;
            if (body == null) continue;
            var velocity = body.linearVelocity;
            // NaN and infinite components are caught here, because any comparison with NaN is
            // false and the squared-magnitude check would miss it.
            if (float.IsNaN(velocity.x) || float.IsNaN(velocity.y) || float.IsNaN(velocity.z)) return true;
            if (float.IsInfinity(velocity.x) || float.IsInfinity(velocity.y) || float.IsInfinity(velocity.z)) return true;
            if (velocity.sqrMagnitude >= HighMagnitudeThresholdSqr) return true;
        }
        return false;
    }

    private static void ResetRagdollVelocity(CharacterRagdoll ragdoll)
    {
        foreach (var part in ragdoll.partList)
        {
            // Null parts and parts without a rigidbody are skipped, as in the detection loop.
            if (part == null) continue;
            var body = part.Rig;
            if (body == null) continue;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }
}
}
