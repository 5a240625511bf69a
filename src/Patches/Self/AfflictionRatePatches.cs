/*
 * Harmony prefixes multiply the amount passed to the game's status add and subtract calls, and to
 * its stamina add and use calls, before the game applies it. Only the local character is affected.
 * Add calls count as charge (true) and subtract or use calls count as drain (false), and
 * AfflictionRateSettings supplies the multiplier for each status name and direction. When a helper
 * returns false, the amount is left unchanged, and every prefix is void, so the original method
 * always runs.
 */
using HarmonyLib;
using UnityEngine;
using TelvaRen.Features;
using TelvaRen.Features.Self;

namespace TelvaRen.Patches.Self
{
    internal static class AfflictionRateState
    {
        /// <summary>
        /// Skips changes that arrive over RPC so they are not scaled a second time, and skips NaN
        /// or infinite amounts; the status key is the enum member's name, e.g. a multiplier of 0.5
        /// turns an AddStatus amount of 0.2 into 0.1.
        /// </summary>
        public static bool TryScale(
            CharacterAfflictions? afflictions,
            CharacterAfflictions.STATUSTYPE statusType,
            bool fromRPC,
            bool charge,
            ref float amount)
        {
            if (fromRPC || afflictions == null || !float.IsFinite(amount))
                return false;
            if (!AfflictionRateSettings.AnyEnabled)
                return false;

            Character? character = afflictions.character;
            // Unity's overloaded bool conversion also rejects characters that have been destroyed
            // but are not yet null.
            if (!character || !character.IsLocal)
                return false;

            if (!AfflictionRateSettings.TryGetEffective(
                    statusType.ToString(), charge, out float multiplier))
                return false;

            amount *= multiplier;
            return true;
        }

        /// <summary>
        /// Scale a local character's stamina change with the stamina multiplier.
        /// </summary>
        public static bool TryScaleStamina(
            Character? character, bool charge, ref float amount)
        {
            if (!character || !character.IsLocal || !float.IsFinite(amount))
                return false;
            if (!AfflictionRateSettings.AnyEnabled)
                return false;
            // Stamina uses the fixed key "Stamina" through TryGetOwn, whereas statuses go through
            // TryGetEffective.
            if (!AfflictionRateSettings.TryGetOwn("Stamina", charge, out float multiplier))
                return false;

            amount *= multiplier;
            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    internal static class AfflictionChargeRatePatch
    {
        /// <summary>
        /// Harmony binds parameters by name, so these must match the original method; ref lets the
        /// scaled value reach the original.
        /// </summary>
        private static void Prefix(
            CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType,
            ref float amount,
            bool fromRPC)
        {
            AfflictionRateState.TryScale(__instance, statusType, fromRPC, true, ref amount);
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
    internal static class AfflictionDrainRatePatch
    {
        private static void Prefix(
            CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType,
            ref float amount,
            bool fromRPC)
        {
            AfflictionRateState.TryScale(__instance, statusType, fromRPC, false, ref amount);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddStamina))]
    internal static class StaminaChargeRatePatch
    {
        private static void Prefix(Character __instance, ref float add)
        {
            AfflictionRateState.TryScaleStamina(__instance, true, ref add);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    internal static class StaminaDrainRatePatch
    {
        private static void Prefix(Character __instance, ref float usage)
        {
            AfflictionRateState.TryScaleStamina(__instance, false, ref usage);
        }
    }
}
