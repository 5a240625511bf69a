/*
 * Schedules inventory follow-up work through InventoryStateCleanup after item interactions,
 * accepted pickups and inventory syncs. These patches only schedule the work;
 * InventoryStateCleanup does it.
 */
using HarmonyLib;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch(typeof(Item), nameof(Item.Interact))]
    internal static class InventoryStateCleanupItemInteractPatch
    {
        private static void Postfix(Item __instance, Character interactor)
        {
            Runtime.Player.InventoryStateCleanup.SchedulePickupVisibilityFallback(
                __instance,
                interactor);
        }
    }

    /// <summary>
    /// Patched by method name as a string. ___character is Harmony's injection of the instance's
    /// character field.
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
    internal static class InventoryStateCleanupPickupAcceptedPatch
    {
        private static void Postfix(Character ___character, byte slotID)
        {
            // Only pickups into the temporary or backpack slot schedule a repair; every other slot
            // ID passes through untouched.
            if (slotID == Features.Inventory.InventoryState.TempSlotId || slotID == Features.Inventory.InventoryState.BackpackSlotId)
            {
                Runtime.Player.InventoryStateCleanup.ScheduleLocalInventoryRepair(
                    ___character,
                    "pickup accepted");
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SyncInventoryRPC))]
    internal static class InventoryStateCleanupSyncInventoryPatch
    {
        private static void Postfix(Player __instance)
        {
            // A destroyed or missing Player makes Unity's bool check fail, and null is then passed
            // on rather than the call being skipped.
            Runtime.Player.InventoryStateCleanup.ScheduleLocalInventoryRepair(
                __instance ? __instance.character : null,
                "inventory sync");
        }
    }
}
