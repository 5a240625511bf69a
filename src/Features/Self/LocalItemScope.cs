/*
 * Tells whether an item belongs to the local player, either held or referenced by a local
 * inventory slot. Items whose scene is invalid or unloaded are rejected.
 */
namespace TelvaRen.Features.Self;

internal static class LocalItemScope
{
    public static bool IsLocalHeldOrSlotted(Item item)
    {
        if (!item || !item.gameObject.scene.IsValid() || !item.gameObject.scene.isLoaded) return false;

        Character? localCharacter = Character.localCharacter;
        Character? holder = item.trueHolderCharacter ? item.trueHolderCharacter : item.holderCharacter;
        // The true holder takes precedence over the holder, and when any holder exists the answer
        // depends only on whether it is the local character.
        if (holder) return localCharacter && holder == localCharacter;
        if (localCharacter && localCharacter!.data && localCharacter.data.currentItem == item) return true;

        global::Player? localPlayer = global::Player.localPlayer;
        if (!localPlayer || localPlayer!.itemSlots is null) return false;

        foreach (ItemSlot slot in localPlayer.itemSlots)
        {
            if (slot is null || !slot.prefab) continue;
            // A slot matches when its prefab is this same item or both share the same data object.
            if (slot.prefab == item || (slot.data is not null && item.data is not null && slot.data == item.data)) return true;
        }

        return false;
    }
}
