/*
 * Repairs two kinds of local inventory state, each run as a coroutine on Plugin.Instance.
 * ScheduleLocalInventoryRepair runs one repair routine at a time; _inventoryRepairRoutine blocks
 * overlapping requests. That routine checks the temporary slot twice. If the slot is filled, the
 * item is dropped while the character is climbing and re-equipped otherwise; if the slot is empty
 * but still selected, the selection is cleared. SchedulePickupVisibilityFallback records a hidden
 * item in PendingPickupViews, waits 2 s, and shows the item again only if it still exists, still
 * has its network view and never reached the local inventory.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TelvaRen.Runtime.Player
{
    /// <summary>
    /// Repairs non-fatal local-scout inventory state left behind by network
    /// timing or climbing transitions. Deliberately does not overwrite remote
    /// character equipment visuals.
    /// </summary>
    internal static class InventoryStateCleanup
    {
        /// <summary>
        /// Slot id passed to EquipSlot and DropItemFromSlotRPC to address the temporary slot, and
        /// compared with the current selection.
        /// </summary>
        private const byte TemporarySlotId = 250;
        private const float PickupVisibilityFallbackSeconds = 2f;

        /// <summary>
        /// Keys of pickups whose fallback wait is still running; this keeps one item from having
        /// two waits at once.
        /// </summary>
        private static readonly HashSet<int> PendingPickupViews = new HashSet<int>();
        /// <summary>
        /// Set to null only as the last step of InventoryRepairRoutine, which lets scheduling start
        /// again.
        /// </summary>
        private static Coroutine _inventoryRepairRoutine;

        public static void ScheduleLocalInventoryRepair(Character character, string reason)
        {
            if (!Plugin.Instance || !IsLocalCharacter(character))
            {
                return;
            }

            // Coalesce bursts of requests rather than launching a new repair
            // coroutine for each one.
            if (_inventoryRepairRoutine != null)
            {
                return;
            }

            // Only the first request's reason reaches the logs of a coalesced run; a null reason
            // becomes "inventory".
            _inventoryRepairRoutine = Plugin.Instance.StartCoroutine(InventoryRepairRoutine(reason ?? "inventory"));
        }

        public static void SchedulePickupVisibilityFallback(Item item, Character interactor)
        {
            // Only items that are currently inactive, meaning hidden locally, qualify for the
            // fallback.
            if (!Plugin.Instance || !item || !IsLocalCharacter(interactor) || item.gameObject.activeSelf)
            {
                return;
            }

            PhotonView view = item.GetComponent<PhotonView>();
            // Uses the Unity instance ID when there is no PhotonView; both kinds of key share one
            // set.
            int key = view ? view.ViewID : item.GetInstanceID();
            if (!PendingPickupViews.Add(key))
            {
                return;
            }

            // Uses the itemID of isSecretlyOtherItemPrefab when it is set, so the count matches
            // how the slots' prefabs are compared.
            ushort itemId = item.isSecretlyOtherItemPrefab ? item.isSecretlyOtherItemPrefab.itemID : item.itemID;
            // Baseline taken now; later, a higher count is treated as the item having reached the
            // inventory.
            int startingInventoryCount = CountLocalInventoryItems(itemId);
            Plugin.Instance.StartCoroutine(PickupVisibilityRoutine(item, key, itemId, startingInventoryCount));
        }

        private static IEnumerator InventoryRepairRoutine(string reason)
        {
            // The first check runs one frame later and the second after 0.25 s of real time, so
            // state that settles late is caught too.
            yield return null;
            RepairLocalTemporarySlot(reason);
            yield return new WaitForSecondsRealtime(0.25f);
            RepairLocalTemporarySlot(reason);
            _inventoryRepairRoutine = null;
        }

        private static void RepairLocalTemporarySlot(string reason)
        {
            Character local = Character.localCharacter;
            if (!IsLocalCharacter(local) || !local.player || local.data == null)
            {
                return;
            }

            CharacterItems items = local.refs?.items;
            if (!items)
            {
                return;
            }

            ItemSlot tempSlot = local.player.tempFullSlot;
            bool hasTempItem = tempSlot != null && !tempSlot.IsEmpty();
            // True only when a slot is selected and that slot is the temporary one.
            bool selectedTemp = items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == TemporarySlotId;

            try
            {
                if (hasTempItem)
                {
                    // While the character climbs, a filled temporary slot is dropped instead of
                    // equipped.
                    if (local.data.isClimbingAnything)
                    {
                        DropTemporarySlot(local, items);
                        return;
                    }

                    // Re-equips when another slot is selected, or when the temporary slot is
                    // selected but no current item is held.
                    if (!selectedTemp || !local.data.currentItem)
                    {
                        items.EquipSlot(Optionable<byte>.Some(TemporarySlotId));
                        Plugin.Log?.LogInfo("[Inventory Cleanup] Re-equipped the temporary item slot after " + reason + ".");
                    }
                }
                else if (selectedTemp)
                {
                    // The temporary slot is empty but still selected, so the selection is cleared
                    // to None.
                    items.EquipSlot(Optionable<byte>.None);
                    Plugin.Log?.LogInfo("[Inventory Cleanup] Cleared a stale temporary item selection after " + reason + ".");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Inventory Cleanup] Temporary slot repair failed after " + reason + ": " + ex.Message);
            }
        }

        private static void DropTemporarySlot(Character local, CharacterItems items)
        {
            PhotonView view = local.refs?.view;
            if (!view)
            {
                return;
            }

            Vector3 forward = local.transform ? local.transform.forward : Vector3.forward;
            // Drop point is 0.6 units behind the character's center; world forward is used if the
            // transform is missing.
            Vector3 position = local.Center - forward * 0.6f;
            // Sent to all clients with the slot id and the drop position.
            view.RPC("DropItemFromSlotRPC", RpcTarget.All, TemporarySlotId, position);
            Plugin.Log?.LogInfo("[Inventory Cleanup] Dropped a temporary slot item that was accepted while climbing.");
        }

        private static IEnumerator PickupVisibilityRoutine(Item item, int key, ushort itemId, int startingInventoryCount)
        {
            yield return new WaitForSecondsRealtime(PickupVisibilityFallbackSeconds);
            // The key is removed before the checks, so a later call for the same item can schedule
            // again even if this run exits early.
            PendingPickupViews.Remove(key);

            if (!item || !item.gameObject || item.gameObject.activeSelf)
            {
                yield break;
            }

            PhotonView view = item.GetComponent<PhotonView>();
            // In a room, a view ID that no longer resolves means the item is treated as gone and
            // left hidden.
            if (view && PhotonNetwork.InRoom && PhotonNetwork.GetPhotonView(view.ViewID) == null)
            {
                yield break;
            }

            // Example: baseline 1 and now 2, so the item arrived in the inventory and stays
            // hidden.
            if (CountLocalInventoryItems(itemId) > startingInventoryCount)
            {
                yield break;
            }

            try
            {
                item.gameObject.SetActive(true);
                // After reactivation, the item is made non-kinematic over the network at its
                // current position and rotation.
                item.SetKinematicNetworked(false, item.transform.position, item.transform.rotation);
                Plugin.Log?.LogInfo("[Inventory Cleanup] Re-shown a locally hidden pickup after no accept/deny response arrived.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Inventory Cleanup] Pickup visibility fallback failed: " + ex.Message);
            }
        }

        private static int CountLocalInventoryItems(ushort itemId)
        {
            Character local = Character.localCharacter;
            global::Player player = local ? local.player : null;
            if (!player)
            {
                return 0;
            }

            int count = 0;
            if (player.itemSlots != null)
            {
                for (int i = 0; i < player.itemSlots.Length; i++)
                {
                    // Each slot adds at most 1. For example, two matching item slots plus a
                    // matching backpack slot give 3.
                    count += SlotHasItem(player.itemSlots[i], itemId) ? 1 : 0;
                }
            }

            count += SlotHasItem(player.backpackSlot, itemId) ? 1 : 0;
            count += SlotHasItem(player.tempFullSlot, itemId) ? 1 : 0;
            return count;
        }

        private static bool SlotHasItem(ItemSlot slot, ushort itemId)
        {
            // A slot matches only if it is non-null, not empty, and has a prefab with the same
            // itemID.
            return slot != null && !slot.IsEmpty() && slot.prefab && slot.prefab.itemID == itemId;
        }

        private static bool IsLocalCharacter(Character character)
        {
            if (!character)
            {
                return false;
            }
            // Accepts the local character reference, or any character whose PhotonView is owned by
            // this client.
            if (character == Character.localCharacter)
            {
                return true;
            }

            PhotonView view = character.refs?.view;
            return view && view.IsMine;
        }
    }
}
