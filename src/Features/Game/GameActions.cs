using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TelvaRen.Features.Actions;
using UnityEngine;
using Zorro.Core.Serizalization;

namespace TelvaRen.Features.Game;

/// <summary>
/// Small wrappers over the game's own objects that several features share.
/// </summary>
public static class GameActions
{
    /// <summary>
    /// The game keeps its item prefabs under this Resources folder.
    /// </summary>
    private const string ItemResourceFolder = "0_Items";

    public static string GetItemResourcePath(string name) => ItemResourceFolder + "/" + name;

    public static IReadOnlyList<Item> FindItemPrefabs() =>
        Resources.LoadAll<GameObject>(ItemResourceFolder)
            .Select(prefab => prefab ? prefab.GetComponent<Item>() : null)
            .Where(item => item)
            .ToList();

    public static Item LoadItemPrefab(string prefabName)
    {
        if (string.IsNullOrWhiteSpace(prefabName))
            return null;
        var prefab = Resources.Load<GameObject>(GetItemResourcePath(prefabName.Trim()));
        return prefab ? prefab.GetComponent<Item>() : null;
    }

    /// <summary>
    /// The name the game shows for the item, or its prefab name when it has none.
    /// </summary>
    public static string GetItemName(Item item)
    {
        if (!item)
            return string.Empty;
        var shown = item.UIData?.itemName;
        return string.IsNullOrWhiteSpace(shown) ? item.name : shown.Trim();
    }

    /// <summary>
    /// How long a warp sent by WarpCharacter counts as pending when the character's own warp
    /// never reports back.
    /// </summary>
    private const float TeleportPendingSeconds = 3f;

    /// <summary>
    /// Characters warped by WarpCharacter, with the unscaled time their warp stops counting as
    /// pending. StabilizeCharacterAfterTeleport clears an entry once the warp has run.
    /// </summary>
    private static readonly Dictionary<Character, float> PendingTeleports = new();

    /// <summary>
    /// Every live character of the scene (players and their ghosts' bodies alike).
    /// </summary>
    public static IReadOnlyList<Character> GetCharacters() =>
        Character.AllCharacters.Where(character => character).ToList();

    /// <summary>
    /// Sends the game's own warp RPC on the character's view to everyone, as the host's warps
    /// elsewhere do. False when the character, its view or the position is unusable or the RPC
    /// could not be sent.
    /// </summary>
    public static bool WarpCharacter(Character character, Vector3 position)
    {
        if (!character || !ActionRequirements.IsFinite(position))
            return false;
        PhotonView view = character.refs?.view;
        if (!view || !ActionRpc.Try(view, RpcTarget.All, "WarpPlayerRPC", position, false))
            return false;
        PendingTeleports[character] = Time.unscaledTime + TeleportPendingSeconds;
        return true;
    }

    /// <summary>
    /// True from a WarpCharacter call until the warp has run on the character (or timed out).
    /// </summary>
    public static bool IsTeleportPending(Character character)
    {
        if (!character || !PendingTeleports.TryGetValue(character, out float until))
            return false;
        if (Time.unscaledTime < until)
            return true;
        PendingTeleports.Remove(character);
        return false;
    }

    /// <summary>
    /// Runs after a warp or a revive at a position: the ragdoll keeps no speed from where it was,
    /// and the warp no longer counts as pending.
    /// </summary>
    public static void StabilizeCharacterAfterTeleport(Character character)
    {
        if (!character)
            return;
        PendingTeleports.Remove(character);
        var parts = character.refs?.ragdoll?.partList;
        if (parts == null)
            return;
        foreach (Bodypart part in parts)
        {
            if (!part || !part.Rig)
                continue;
            part.Rig.linearVelocity = Vector3.zero;
            part.Rig.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Sends the local player's inventory to the others again through the game's own sync RPC.
    /// </summary>
    public static void SyncLocalInventory()
    {
        Character local = Character.localCharacter;
        global::Player player = local ? local.player : null;
        PhotonView view = player ? player.GetComponent<PhotonView>() : null;
        if (!view)
            return;
        byte[] payload = IBinarySerializable.ToManagedArray(
            new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
        view.RPC("SyncInventoryRPC", RpcTarget.Others, payload, false);
    }
}
