/*
 * Tests the Items page: stat labels added to inventory slots for held items, and the item
 * directory built from item prefabs and stored in the spawn item cache file. Prefab and Data build
 * the prefabs and the per-slot item data, StandInGame.ShowInSlot puts them into slots, and
 * VersionLabel supplies the game version the cache is keyed on. Each test reruns itself in
 * isolation, so the cache folder starts empty unless the test writes a file there first.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace TelvaRen.Tests;

/// <summary>
/// The Items page: held item stats on the inventory slots and the item directory.
/// </summary>
public class ItemsTests
{
    /// <summary>
    /// A restore action is added only when hunger is above zero, so other items carry no food
    /// effect.
    /// </summary>
    private static Item Prefab(string prefab, string shown = null, int weight = 0, float hunger = 0f)
    {
        var item = StandInGame.AddItemPrefab(prefab, shown);
        item.carryWeight = weight;
        if (hunger > 0f) item.gameObject.AddComponent<Action_RestoreHunger>().restorationAmount = hunger;
        return item;
    }

    /// <summary>
    /// When a key repeats, the later pair overwrites the earlier one.
    /// </summary>
    private static ItemInstanceData Data(params (DataEntryKey key, DataEntryValue value)[] entries)
    {
        var data = new ItemInstanceData();
        foreach (var (key, value) in entries) data.data[key] = value;
        return data;
    }

    /// <summary>
    /// Includes inactive labels and drops destroyed ones through Unity's bool check, so a slot with
    /// its overlay turned off yields an empty array.
    /// </summary>
    private static string[] SlotTexts(InventoryItemUI ui) =>
        ui.GetComponentsInChildren<TextMeshProUGUI>(true).Where(text => text).Select(text => text.text).ToArray();

    /// <summary>
    /// A row drawn with this name, group rows with their colour dot before it.
    /// </summary>
    private static bool Shows(string name) => Game.Screen.Any(text => text == name || text.EndsWith("</color> " + name));

    private static void VersionLabel(string text)
    {
        var label = new GameObject("Version").AddComponent<VersionString>();
        // The text child has to exist before the text is set, because GetComponentInChildren reads
        // it from there.
        new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(label.transform, false);
        label.GetComponentInChildren<TextMeshProUGUI>(true).text = text;
        // The label is looked up at most once a second.
        Game.Frames(61);
    }

    [Fact]
    public void HeldItemStatsWriteWeightUsesFuelAndEffectsOnTheSlots()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        var lantern = Prefab("Lantern", weight: 4);
        lantern.gameObject.AddComponent<Lantern>().startingFuel = 30f;
        var rope = Prefab("RopeSpool");
        rope.totalUses = 3;
        var food = StandInGame.ShowInSlot(0, Prefab("TrailMix", "Trail Mix", 2, 0.3f), Data());
        var light = StandInGame.ShowInSlot(1, lantern, Data((DataEntryKey.Fuel, new FloatItemData { Value = 12.5f })));
        var spool = StandInGame.ShowInSlot(2, rope, Data((DataEntryKey.ItemUses, new OptionableIntItemData { HasData = true, Value = 2 })));

        Game.Go("Items", "Held Item Stats");
        Game.Frames(2);
        // Weight shows as 2.5% per unit (2 gives +5%, 4 gives +10%) and hunger 0.3 as -30%. Fuel
        // is the slot's 12.5 over the lantern's starting 30, and uses are the slot's 2 over
        // totalUses 3.
        Assert.Contains("+5%", SlotTexts(food));
        Assert.Contains("-30%", SlotTexts(food));
        Assert.Contains("+10%", SlotTexts(light));
        Assert.Contains("12.5/30.0", SlotTexts(light));
        Assert.Contains("2/3", SlotTexts(spool));

        // Enter turns the row off, and every slot label goes with it.
        Game.Press(KeyCode.Return);
        Assert.Empty(SlotTexts(food).Concat(SlotTexts(light)).Concat(SlotTexts(spool)));
    }

    /// <summary>
    /// Cooking doubles what food restores, then takes 0.05 off per cook past the second; the
    /// slot's own cook count wins over the prefab's, and a wrecked item shows no effects.
    /// </summary>
    [Theory]
    [InlineData(0, 0, false, "-30%")]
    [InlineData(0, 1, false, "-60%")]
    [InlineData(4, 1, false, "-50%")]
    [InlineData(1, 0, true, null)]
    public void CookingChangesTheEffectsShown(int cookedInSlot, int preCooked, bool wrecks, string hunger)
    {
        // The theory's arguments are passed along so that the isolated rerun checks the same case.
        if (Isolated.Outside(this, new object[] { cookedInSlot, preCooked, wrecks, hunger })) return;
        Game.Start();
        var food = Prefab("Marshmallow", weight: 2, hunger: 0.3f);
        var cooking = food.gameObject.AddComponent<ItemCooking>();
        cooking.preCooked = preCooked;
        cooking.wreckWhenCooked = wrecks;
        // With 4 cooks in the slot and 1 on the prefab, 0.3 doubles to 0.6 and loses 2 × 0.05 =
        // 0.1, which shows as -50%.
        var slot = StandInGame.ShowInSlot(0, food, Data((DataEntryKey.CookedAmount, new IntItemData { Value = cookedInSlot })));

        Game.Go("Items", "Held Item Stats");
        Game.Frames(2);
        Assert.Contains("+5%", SlotTexts(slot));
        // A wrecked item shows no negative percentage at all, while its weight label of +5% stays.
        if (hunger == null) Assert.DoesNotContain(SlotTexts(slot), text => text.EndsWith('%') && text.StartsWith('-'));
        else Assert.Contains(hunger, SlotTexts(slot));
    }

    [Fact]
    public void DirectoryGroupsTheItemsPerSlotSearchesAndShowsDetails()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        // The version is set before the page opens, so the cache is written for v1.0.a.
        VersionLabel("v1.0.a");
        Prefab("Rope", weight: 3);
        Prefab("TrailMix", "Trail Mix", hunger: 0.3f);
        Prefab("Bugle");

        Game.Go("Items", "Slot 1");
        // Only groups that hold items are listed; none of these prefabs is medicine.
        Assert.True(Shows("Climbing Gear"));
        Assert.True(Shows("Food & Drinks"));
        Assert.False(Shows("Medicine & Buffs"));
        Game.Go("Climbing Gear", "Rope");
        Game.Frames(12);
        Assert.Contains("ITEM INFORMATION", Game.Screen);
        Assert.True(Shows("Climbing Gear"));
        // Opening the directory writes the cache file with the prefab names.
        Assert.Contains("\"PrefabName\": \"Rope\"", File.ReadAllText(Game.DataFile("Cache", "spawn_item_cache.json")));

        Game.Press(KeyCode.Escape);
        Game.Go("All Items", "Search");
        Game.Type("trail");
        Game.Press(KeyCode.Return);
        Game.Frames(2);
        Assert.Contains("Trail Mix", Game.Screen);
        Assert.DoesNotContain("Bugle", Game.Screen);
    }

    /// <summary>
    /// The cache file is reused while it has the current format and the running game's version;
    /// otherwise the item database is read again and the file rewritten.
    /// </summary>
    [Theory]
    [InlineData(2, "v1.0.a", true)]
    [InlineData(2, "v0.9.a", false)]
    [InlineData(1, "v1.0.a", false)]
    public void TheCacheIsReusedOnlyForTheSameFormatAndGameVersion(int format, string gameVersion, bool reused)
    {
        if (Isolated.Outside(this, new object[] { format, gameVersion, reused })) return;
        Directory.CreateDirectory(Game.DataFile("Cache"));
        File.WriteAllText(Game.DataFile("Cache", "spawn_item_cache.json"),
            "{\"Version\":" + format + ",\"GameVersion\":\"" + gameVersion + "\",\"ItemCount\":1,\"Items\":[{\"DisplayName\":\"Old Rope\",\"PrefabName\":\"Rope\",\"GroupId\":\"Climbing\"}]}");
        Game.Start();
        VersionLabel("v1.0.a");
        Prefab("Compass");

        Game.Go("Items", "Slot 1", "All Items");
        // A reused cache shows its "Old Rope" name instead of the Compass prefab; a rejected cache
        // is rewritten, and the old name leaves the file.
        Assert.Equal(reused, Game.Screen.Contains("Old Rope"));
        Assert.Equal(!reused, Game.Screen.Contains("Compass"));
        Assert.Equal(reused, File.ReadAllText(Game.DataFile("Cache", "spawn_item_cache.json")).Contains("Old Rope"));
    }

    /// <summary>
    /// The first group rule that hits wins (a berry rope is food); search also matches the resource
    /// path; the backpack slot lists backpacks only.
    /// </summary>
    [Fact]
    public void GroupsFollowTheFirstMatchingRuleAndSearchCoversThePath()
    {
        if (Isolated.Outside(this)) return;
        Game.Start();
        VersionLabel("v1.0.a");
        Prefab("BerryRope", "Berry Rope");
        Prefab("Medkit");
        Prefab("Flare");
        var backpack = new GameObject("Backpack").AddComponent<Backpack>();
        // The backpack is registered under this path so that the path search and the backpack slot
        // can find it.
        StandInEngine.AddResource("0_Items/Backpack", backpack.gameObject);

        Game.Go("Items", "Slot 1");
        Assert.True(Shows("Food & Drinks"));
        Assert.True(Shows("Medicine & Buffs"));
        Assert.True(Shows("Light & Fire"));
        // BerryRope is grouped as food, so Climbing Gear has nothing in it and is not listed.
        Assert.False(Shows("Climbing Gear"));
        Game.Go("All Items", "Search");
        // The lowercase query matches Flare by its path, so the search covers the resource path
        // and ignores case.
        Game.Type("0_items/fl");
        Game.Press(KeyCode.Return);
        Game.Frames(2);
        Assert.Contains("Flare", Game.Screen);
        Assert.DoesNotContain("Medkit", Game.Screen);

        Game.Home();
        // The backpack slot lists the backpack and none of the other items.
        Game.Go("Items", "Slot 4 / Backpack", "All Items");
        Assert.Contains("Backpack", Game.Screen);
        Assert.DoesNotContain("Medkit", Game.Screen);
    }
}
