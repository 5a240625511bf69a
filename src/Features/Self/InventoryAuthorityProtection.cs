/*
 * Decides whether an incoming SyncInventoryRPC from a remote player is a forged inventory and
 * should be blocked. The public ShouldBlock checks the method name, argument shape and sender. The
 * sender must be the master client or an actor whose character attribution IncomingRpcGuard
 * defers. The private overload then applies the rules, and denials go through
 * NetworkProtectionDecision.Deny. A broadcast passes only when the sender's character is within 4
 * units and the payload differs from the target's current inventory by a backpack swap alone.
 * Swaps are matched through a shared table of recently released backpacks that Reset clears.
 */
using TelvaRen.Runtime.Network;
using ExitGames.Client.Photon;
using Photon.Pun;
using Zorro.Core.Serizalization;

namespace TelvaRen.Features.Self;

internal static class InventoryAuthorityProtection
{
    /// <summary>
    /// Keyed by backpack GUID, with the item id and an expiry in unscaled seconds, and held to at
    /// most 128 entries.
    /// </summary>
    private static readonly Dictionary<Guid, (ushort Id, float Until)> ReleasedBackpacks = new();

    public static void Reset() => ReleasedBackpacks.Clear();

    public static bool ShouldBlock(string method, object?[] args, Photon.Realtime.Player? sender, PhotonView view)
        => method == "SyncInventoryRPC"
            && view
            && args is { Length: 2 }
            && args[0] is byte[] slots
            && args[1] is bool
            && sender is { IsLocal: false } s
            && (PhotonNetwork.MasterClient?.ActorNumber == s.ActorNumber
                || IncomingRpcGuard.ShouldDeferMissingCharacterAttribution(s.ActorNumber))
            && ShouldBlock(s, view, slots, (bool)args[1]!);

    private static bool ShouldBlock(
        Photon.Realtime.Player sender, PhotonView view, byte[] payload, bool isBroadcast)
    {
        // A non-broadcast sync is blocked only when the local client is not master; on the master
        // it is allowed.
        if (!isBroadcast)
            return !PhotonNetwork.IsMasterClient && Deny(sender, view, "non-host inventory broadcast", confirmed: true);

        global::Player? player = view.GetComponent<global::Player>() ?? view.GetComponent<Character>()?.player;
        Character? senderCharacter = PlayerHandler.GetPlayerCharacter(sender);

        // If the target player or either character cannot be found, the sync is allowed, not
        // denied.
        if (!player || !player!.character || !senderCharacter)
            return false;

        // sqrMagnitude <= 16 means the two character centres are at most 4 units apart.
        if ((player.character.Center - senderCharacter!.Center).sqrMagnitude <= 16f
            && IsBackpackSwap(player, payload))
            return false;

        return Deny(
            sender, view, "forced inventory has no join or backpack-swap source", confirmed: false);
    }

    private static bool Deny(Photon.Realtime.Player sender, PhotonView view, string detail, bool confirmed = true)
        => NetworkProtectionDecision.Deny(
            "inventory_authority", "Forged Inventory", sender, view, "SyncInventoryRPC", detail, confirmed, true);

    private static bool IsBackpackSwap(global::Player player, byte[] payload)
    {
        // Serializes the target's current slots into the same signature form as the claim, using
        // the same slot count. Main items must then match one for one in order, or this is not a
        // swap.
        if (!SyncPayloadValidation.InventorySignature(
                IBinarySerializable.ToManagedArray(new InventorySyncData(
                    player.itemSlots, player.backpackSlot, player.tempFullSlot)),
                player.itemSlots.Length,
                out SyncPayloadValidation.InventoryIdentity local)
            || !SyncPayloadValidation.InventorySignature(
                payload, player.itemSlots.Length, out SyncPayloadValidation.InventoryIdentity claim)
            || local.MainItems.Count != claim.MainItems.Count)
            return false;

        for (int i = 0; i < local.MainItems.Count; i++)
        {
            var (localId, localGuid) = local.MainItems[i];
            var (id, guid) = claim.MainItems[i];
            if (localId != id || localGuid != guid)
                return false;
        }

        var (localBackpackId, localBackpackGuid) = local.Backpack;
        var (backpackId, backpackGuid) = claim.Backpack;
        if (localBackpackId == backpackId && localBackpackGuid == backpackGuid) return true;

        float now = UnityEngine.Time.unscaledTime;
        // A claim whose backpack id is ushort.MaxValue, against a local one that is not, records
        // the released backpack for 3 seconds. For example, local id 12 at time 50 stores GUID ->
        // (12, 53).
        if (claim.Backpack.Item1 == ushort.MaxValue && local.Backpack.Item1 != ushort.MaxValue)
        {
            // Pruning runs only when the table is full; if it is still full, the swap is refused.
            if (ReleasedBackpacks.Count >= 128) Prune(now);
            if (ReleasedBackpacks.Count >= 128) return false;

            ReleasedBackpacks[local.Backpack.Item2]
                = (local.Backpack.Item1, now + 3f);
            return true;
        }

        // The matching half: local id is ushort.MaxValue and the claim names a GUID released with
        // the same id and not yet expired. Removing the entry lets each release be matched once.
        if (local.Backpack.Item1 != ushort.MaxValue
            || !ReleasedBackpacks.TryGetValue(claim.Backpack.Item2, out var released)
            || released.Id != claim.Backpack.Item1
            || now > released.Until)
            return false;

        ReleasedBackpacks.Remove(claim.Backpack.Item2);
        return true;
    }

    /// <summary>
    /// Expired keys are collected first because removing from a Dictionary while enumerating it
    /// throws.
    /// </summary>
    private static void Prune(float now)
    {
        var expired = new List<Guid>();
        foreach (var (id, entry) in ReleasedBackpacks)
            if (now > entry.Until) expired.Add(id);
        foreach (Guid id in expired) ReleasedBackpacks.Remove(id);
    }
}
