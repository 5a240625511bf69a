/*
 * Entry point of the feature. Enabling sets the menu flag, clears the signatures and draws rows at
 * once; disabling clears the signatures and removes every row. OnTick redraws at most once per
 * RefreshInterval of unscaled time. BuildRows assembles the weight, uses, fuel, component and
 * action rows for the StatsSource that ResolveStatsSource picks, preferring the local character's
 * held item when it owns the slot's data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TelvaRen.Core;
using UnityEngine;
using BF = System.Reflection.BindingFlags;

namespace TelvaRen.Features.Inventory;

/// <summary>
/// Shows compact stats directly on PEAK's item UI, above the sprite in the slot grid.
/// </summary>
public partial class HeldItemStats : Feature
{
    /// <summary>
    /// IgnoreCase lets a member name match whatever its case.
    /// </summary>
    private const BindingFlags ReflectionFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
    private const float PercentFactor = 100f;
    private const string UiPrefix = "TelvaRen_ItemStat_";
    private const float RefreshInterval = 0.35f;

    public HeldItemStats()
    {
        Name = "Held Item Stats";
        Description = "Adds compact item stat icons directly onto PEAK's inventory item UI.";
    }

    private static float _nextRefreshAt;

    protected override void OnEnable()
    {
        MenuFeatures.HeldItemStats = true;
        UiSignatures.Clear();
        _nextRefreshAt = 0f;
        ApplyToAllInventoryUi();
    }

    protected override void OnDisable()
    {
        MenuFeatures.HeldItemStats = false;
        UiSignatures.Clear();
        CleanupAllInventoryUi();
    }

    public override void OnTick()
    {
        if (Time.unscaledTime < _nextRefreshAt)
        {
            return;
        }

        // Uses unscaled time so refreshes keep running when the time scale is zero or changed.
        _nextRefreshAt = Time.unscaledTime + RefreshInterval;
        ApplyToAllInventoryUi();
    }

    private static FieldInfo _carryWeightField;
    private static bool _carryWeightFieldResolved;

    private static Item GetHeldItem()
    {
        var character = Character.localCharacter;
        if (!character || character.data == null)
        {
            return null;
        }
        return character.data.currentItem;
    }

    private static StatsSource ResolveStatsSource(InventoryItemUI ui, Item prefab)
    {
        var data = ui ? ui._itemData : null;
        var heldItem = GetHeldItem();
        // The live held item is read with no cooking adjustment; a prefab gets its cooking state
        // rebuilt from the instance data.
        if (heldItem && data != null && ReferenceEquals(heldItem.data, data))
        {
            return new StatsSource(heldItem, CookedStats.None, data);
        }
        return new StatsSource(prefab, CookedStats.Read(prefab, data), data);
    }

    private static List<StatRow> BuildRows(StatsSource source)
    {
        var rows = new OrderedStatRows();
        var item = source.Item;
        if (!item)
        {
            return rows.ToList();
        }

        // Carry weight is scaled by 100/40, e.g. 4 gives "+10%".
        rows.AddNumeric("Weight", GetItemCarryWeight(item) * PercentFactor / 40f, StatIcon.Weight, "%");
        AddUsesRow(rows, item, source.Data);
        AddFuelRow(rows, item, source.Data);
        AddComponentStats(rows, item, source.Data);
        // A wrecked item skips every action row, including the cooking-only stamina and poison
        // rows.
        if (!source.Cooking.Wrecked)
        {
            AddActionStats(rows, item, source.Cooking);
        }
        return rows.ToList();
    }

    private static float GetItemCarryWeight(Item item)
    {
        if (!item)
        {
            return 0f;
        }

        var ascentModifier = Mathf.RoundToInt(GetAscentsItemWeightModifier());
        // An ascent modifier that rounds to -1 gives a weight of 0, so no Weight row is added.
        if (ascentModifier == -1)
        {
            return 0f;
        }

        var field = ResolveCarryWeightField();
        if (field == null)
        {
            return GetFloat(item, "CarryWeight");
        }

        try
        {
            return Convert.ToSingle(field.GetValue(item), CultureInfo.InvariantCulture) + ascentModifier;
        }
        catch
        {
            return GetFloat(item, "CarryWeight");
        }
    }

    /// <summary>
    /// The lookup runs once, and its result is cached even when it is null.
    /// </summary>
    private static FieldInfo ResolveCarryWeightField()
    {
        if (_carryWeightFieldResolved)
        {
            return _carryWeightField;
        }
        _carryWeightFieldResolved = true;
        _carryWeightField = typeof(Item).GetField("carryWeight", BF.Instance | BF.Public | BF.NonPublic);
        return _carryWeightField;
    }

    private static float GetAscentsItemWeightModifier()
    {
        // Passing the Type makes GetMemberValue read the static member.
        return GetFloat(typeof(Ascents), "itemWeightModifier");
    }
}
