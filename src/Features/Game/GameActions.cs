using System.Collections.Generic;
using System.Linq;
using UnityEngine;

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
}
