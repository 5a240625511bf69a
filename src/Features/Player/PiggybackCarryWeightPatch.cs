/*
 * Harmony postfix on CharacterAfflictions.UpdateWeight that, while the carrier has a carried
 * player, rewrites the carrier's Weight status so the fixed carried amount becomes 8 units plus
 * the CarryWeight of every item the carried player holds. ComputeCarriedLoadUnits counts the
 * carried player's item slots, temporary slot and, if the feature option allows, backpack
 * contents, and the postfix scales that total by WeightPerUnit. Any exception is handed to
 * PiggybackCarryPatchSafety.Disable under the same label that IsDisabled checks on entry.
 */
using TelvaRen.UI.Menu;
using HarmonyLib;
using System;
using UnityEngine;

namespace TelvaRen.Features.Player
{
    // Replaces the flat weight added for a carried player with one that also
    // counts the items the carried player holds.
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight", new Type[0])]
    internal static class PiggybackCarryWeightPatch
    {
        /// <summary>
        /// Weight status per carry unit; the flat amount removed below is VanillaCarriedFlatUnits
        /// of these, 8 × 0.025 = 0.2.
        /// </summary>
        private const float WeightPerUnit = 0.025f;
        private const int VanillaCarriedFlatUnits = 8;

        private static void Postfix(CharacterAfflictions __instance)
        {
            if (PiggybackCarryPatchSafety.IsDisabled(
                    "CharacterAfflictions.UpdateWeight carry adjustment"))
                return;
            try
            {
                var feature = AccurateCarryWeight.Instance;
                // Unity's bool check on __instance also treats a destroyed component as missing.
                if (feature == null || !feature.Enabled || !__instance) return;

                var carrier = __instance.character;
                var carried = carrier && carrier.data != null
                    ? carrier.data.carriedPlayer
                    : null;
                // With nobody carried, the game's own weight value is left unchanged.
                if (!carried) return;

                float effective = __instance.GetCurrentStatus(
                    CharacterAfflictions.STATUSTYPE.Weight);
                // Removes the flat 0.2 so only the carrier's own weight remains, clamped at zero
                // so a low reading never goes negative. Example: a reading of 0.5, with a carried
                // player holding items of CarryWeight 3 and 5, gives 0.3 + 0.025 × 16 = 0.7.
                float natural = Mathf.Max(0f, effective - 0.2f);
                int carriedUnits = ComputeCarriedLoadUnits(
                    carried,
                    feature.IncludeBackpackContents);
                // The flat units are added back through the count, so a carried player with empty
                // hands leaves the value where it was unless the clamp applied.
                __instance.SetStatus(
                    CharacterAfflictions.STATUSTYPE.Weight,
                    natural + WeightPerUnit * carriedUnits,
                    true);
            }
            catch (Exception ex)
            {
                // The failure is passed with the same label string that IsDisabled is given at the
                // top of the method.
                PiggybackCarryPatchSafety.Disable(
                    "CharacterAfflictions.UpdateWeight carry adjustment",
                    ex);
            }
        }

        private static int ComputeCarriedLoadUnits(
            Character carried,
            bool includeBackpackContents)
        {
            // Starts at the flat 8 units so a carried player holding nothing weighs what the
            // subtracted 0.2 did.
            int units = VanillaCarriedFlatUnits;
            var player = carried ? carried.player : null;
            if (!player) return units;

            var itemSlots = player.itemSlots;
            if (itemSlots != null)
            {
                for (int i = 0; i < itemSlots.Length; i++)
                {
                    var slot = itemSlots[i];
                    // Empty slots and slots without a prefab add nothing.
                    if (slot?.prefab)
                        units += slot.prefab.CarryWeight;
                }
            }

            // The temporary slot's item also counts as held.
            var tempSlot = player.tempFullSlot;
            if (tempSlot?.prefab)
                units += tempSlot.prefab.CarryWeight;

            // Backpack contents count only when the feature's IncludeBackpackContents option is
            // on.
            if (!includeBackpackContents) return units;
            var backpackSlot = player.backpackSlot;
            // Any missing link, from an empty backpack slot to absent backpack data or slots,
            // leaves the total at the held items.
            if (backpackSlot == null || backpackSlot.IsEmpty()
                || backpackSlot.data == null
                || !backpackSlot.data.TryGetDataEntry(
                    DataEntryKey.BackpackData,
                    out BackpackData backpack)
                || backpack?.itemSlots == null)
            {
                return units;
            }

            for (int i = 0; i < backpack.itemSlots.Length; i++)
            {
                var slot = backpack.itemSlots[i];
                if (slot != null && !slot.IsEmpty() && slot.prefab)
                    units += slot.prefab.CarryWeight;
            }

            return units;
        }
    }
}
