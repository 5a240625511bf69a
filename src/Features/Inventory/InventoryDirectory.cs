using System;
using System.Collections.Generic;
using System.Globalization;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Inventory;

/// <summary>
/// The Items page's item browser. "Items" lists the inventory slots 1 to 3 and the backpack slot;
/// each slot lists the item groups with their counts and a search box; each group lists the
/// catalogue entries of InventoryState that match it, and the selected item's details appear in
/// the side panel (ItemDetails). Item rows only show; nothing is given or spawned from here.
/// </summary>
public sealed class InventoryDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider
{
    private const string RootCategory = "Items";
    private const string SlotCategoryPrefix = "Items/";
    private static readonly int[] Slots = { 0, 1, 2, InventoryState.BackpackSlotId };

    /// <summary>
    /// One search row per slot, kept so the row being edited stays the same object between
    /// refreshes.
    /// </summary>
    private readonly Dictionary<int, ItemSearch> _searchRows = new();

    public InventoryDirectory()
    {
        Name = "Item Directory";
        Description = "Builds the item rows of the Items menu from the cached item catalogue.";
    }

    public IEnumerable<object> GetRows(string category)
    {
        if (string.Equals(category, RootCategory, StringComparison.Ordinal))
            return BuildRootRows();
        if (category == null || !category.StartsWith(SlotCategoryPrefix, StringComparison.Ordinal))
            return Array.Empty<object>();

        // "Items/Slot 2" is slot 1; "Items/Slot 2/Food & Drinks" is its Food group, named as
        // shown so the search lists it under that name.
        string remainder = category.Substring(SlotCategoryPrefix.Length);
        int separatorIndex = remainder.IndexOf('/');
        string slotName = separatorIndex < 0 ? remainder : remainder.Substring(0, separatorIndex);
        if (!TryGetSlot(slotName, out int slot))
            return Array.Empty<object>();

        InventoryState.RefreshItemsIfNeeded();
        return separatorIndex < 0
            ? BuildSlotRows(slot, category)
            : BuildGroupRows(slot, remainder.Substring(separatorIndex + 1));
    }

    public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
    {
        panel = null;
        if (selectedRow is not ItemRow row || category == null ||
            !category.StartsWith(SlotCategoryPrefix, StringComparison.Ordinal))
            return false;

        // The entry is looked up again by prefab name, so a rebuilt catalogue still finds it.
        Item item = InventoryState.FindEntryByPrefabName(row.PrefabName)?.ResolveItem();
        panel = item ? ItemDetails.BuildPanel(item) : null;
        return panel != null;
    }

    private static bool TryGetSlot(string categoryName, out int slot)
    {
        foreach (int candidate in Slots)
        {
            if (string.Equals(InventoryState.GetSlotCategoryName(candidate), categoryName, StringComparison.Ordinal))
            {
                slot = candidate;
                return true;
            }
        }

        slot = -1;
        return false;
    }

    private static IEnumerable<object> BuildRootRows()
    {
        // Opening the page checks the catalogue against the running game version at once.
        InventoryState.RefreshItems();
        var rows = new List<object>();
        string hint = InventoryState.CachePendingHint;
        if (InventoryState.CachedItemCount == 0)
        {
            string reason = !string.IsNullOrWhiteSpace(hint) ? hint
                : !string.IsNullOrWhiteSpace(InventoryState.LastRefreshBlockedReason) ? InventoryState.LastRefreshBlockedReason
                : "The item catalogue is empty.";
            rows.Add(new InfoFeature("Item Catalogue", "Unavailable", reason));
            return rows;
        }

        rows.Add(new InfoFeature(
            "Item Catalogue",
            InventoryState.CachedItemCount.ToString(CultureInfo.InvariantCulture) + " items",
            string.IsNullOrWhiteSpace(hint) ? "Cached for game " + InventoryState.CacheGameVersion + "." : hint));

        foreach (int slot in Slots)
        {
            int count = InventoryState.CountVisibleItems(slot, "All");
            rows.Add(new SubmenuFeature(
                InventoryState.GetSlotDisplayName(slot),
                SlotCategoryPrefix + InventoryState.GetSlotCategoryName(slot),
                "Browse the items for " + InventoryState.GetSlotDisplayName(slot) + " by group.",
                new List<MenuTag> { CountTag(count) }));
        }

        return rows;
    }

    private IEnumerable<object> BuildSlotRows(int slot, string category)
    {
        var rows = new List<object> { GetSearchRow(slot), new SeparatorFeature() };
        foreach (InventoryState.ItemGroup group in InventoryState.ItemGroups)
        {
            int count = InventoryState.CountVisibleItems(slot, group.Id);
            // Groups with nothing to show are left out, but "All" always stays.
            if (count == 0 && group.Id != "All")
                continue;
            rows.Add(new SubmenuFeature(
                group.Name,
                category + "/" + group.Name,
                group.Description,
                new List<MenuTag> { CountTag(count) },
                group.Id == "All" ? null : InventoryState.GetGroupColor(group.Id)));
        }

        return rows;
    }

    private IEnumerable<object> BuildGroupRows(int slot, string groupName)
    {
        string groupId = null;
        foreach (InventoryState.ItemGroup group in InventoryState.ItemGroups)
            if (string.Equals(group.Name, groupName, StringComparison.Ordinal))
                groupId = group.Id;
        if (groupId == null)
            return Array.Empty<object>();

        var rows = new List<object> { GetSearchRow(slot), new SeparatorFeature() };
        foreach (InventoryState.ItemEntry entry in InventoryState.ItemEntries)
        {
            if (entry == null || !InventoryState.MatchesSearch(slot, entry) ||
                !(groupId == "All" || string.Equals(entry.GroupId, groupId, StringComparison.Ordinal)))
                continue;
            // The backpack slot only takes backpacks, as CountVisibleItems counts them.
            if (slot == InventoryState.BackpackSlotId && entry.ResolveItem() is not Backpack)
                continue;
            rows.Add(new ItemRow(entry));
        }

        if (rows.Count == 2)
        {
            rows.Add(new InfoFeature("Items", "None", string.IsNullOrWhiteSpace(InventoryState.SearchText[slot])
                ? "No item of this group fits this slot."
                : "No item matched the current search."));
        }

        return rows;
    }

    private ItemSearch GetSearchRow(int slot)
    {
        if (!_searchRows.TryGetValue(slot, out ItemSearch row))
            _searchRows[slot] = row = new ItemSearch(slot);
        return row;
    }

    private static MenuTag CountTag(int count) =>
        new(count.ToString(CultureInfo.InvariantCulture), new Color(0.48f, 0.50f, 0.55f, 1f));

    /// <summary>
    /// Writes the slot's search text, which every group of that slot filters by.
    /// </summary>
    private sealed class ItemSearch : TextFeature, ITransientFeature
    {
        private readonly int _slot;

        public ItemSearch(int slot)
        {
            _slot = slot;
            Name = "Search";
            Description = "Filter the items of " + InventoryState.GetSlotDisplayName(slot) + " by name, prefab, or resource path.";
            EmptyDisplayText = "All items";
            MaxLength = 64;
            Value = InventoryState.SearchText[slot];
        }

        public override bool RefreshRowsWhileEditing => true;

        protected override void OnTextChanged(string newValue) => InventoryState.SetSearchText(_slot, newValue);
    }

    /// <summary>
    /// One catalogue entry, tagged with its group. It only selects; the side panel shows it.
    /// </summary>
    private sealed class ItemRow : InfoFeature, IMenuTagProvider
    {
        public ItemRow(InventoryState.ItemEntry entry)
            : base(entry.DisplayName, entry.PrefabName, entry.GroupName + " | " + entry.ResourcePath)
        {
            PrefabName = entry.PrefabName;
            string tag = entry.Item ? InventoryState.GetItemGroupTag(entry.Item) : InventoryState.GetGroupTag(entry.GroupId);
            Tags = new List<MenuTag> { new(tag, InventoryState.GetGroupColor(entry.GroupId)) };
        }

        public string PrefabName { get; }
        public List<MenuTag> Tags { get; }
    }
}
