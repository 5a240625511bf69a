/*
 * Draws stat rows into the game's inventory slot UI and removes them again. ApplyToAllInventoryUi
 * visits every slot and the temporary slot. ApplyToInventoryUi builds the rows and compares a text
 * signature with the one last drawn for that UI instance, and only on a change does it destroy the
 * old rows and create new ones. Each row is an icon object, cloned from the matching HUD icon when
 * it can be found or else a text glyph, with a value text child cloned from the slot's name text.
 * All created objects are named with UiPrefix, which is how cleanup finds them, and clearing a
 * UI's signature forces the next apply to redraw it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelvaRen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelvaRen.Features.Inventory;

public partial class HeldItemStats
{
    private const float UiIconSize = 32f;
    /// <summary>
    /// Also sets the vertical spacing between rows in CreateStatRow.
    /// </summary>
    private const float UiStatFontSize = 20f;
    private const float UiFallbackIconFontSize = 17f;

    /// <summary>
    /// Scene paths of HUD icons, looked up with GameObject.Find. Stamina and shield use paths
    /// outside the status layout group, and icons with no entry fall back to a text glyph.
    /// </summary>
    private static readonly Dictionary<StatIcon, string> HudIconPaths = new()
    {
        [StatIcon.Weight] = HudPath("Weight/Icon"),
        [StatIcon.Hunger] = HudPath("Hunger/Icon"),
        [StatIcon.Stamina] = BarGroupPath + "ExtraStaminaBar/Icon",
        [StatIcon.Cold] = HudPath("Cold/Icon"),
        [StatIcon.Injury] = HudPath("Injury/Icon"),
        [StatIcon.Sleepy] = HudPath("Sleepy/Icon"),
        [StatIcon.Heat] = HudPath("Heat/Icon"),
        [StatIcon.Curse] = HudPath("Curse/Icon"),
        [StatIcon.Spores] = HudPath("Spores/Icon"),
        [StatIcon.Shield] = BarGroupPath + "Bar/OutlineMask/Outline/ShieldIcon",
        [StatIcon.Poison] = HudPath("Poison/Icon"),
        [StatIcon.Thorns] = HudPath("Thorns/Icon"),
        [StatIcon.Crab] = HudPath("Crab/Icon"),
        [StatIcon.Web] = HudPath("Web/Icon"),
        [StatIcon.Arrow] = HudPath("Arrow/Icon"),
        [StatIcon.Petrify] = HudPath("Petrify/Icon"),
        [StatIcon.FlyTrap] = HudPath("FlyTrap/Icon"),
    };

    /// <summary>
    /// Maps an InventoryItemUI instance ID to the signature of the rows last drawn on it.
    /// </summary>
    private static readonly Dictionary<int, string> UiSignatures = new();

    private static void ApplyToAllInventoryUi()
    {
        var manager = GUIManager.instance;
        if (!manager)
        {
            return;
        }

        if (manager.items != null)
        {
            foreach (var item in manager.items)
            {
                ApplyToInventoryUi(item);
            }
        }

        // The backpack is not visited here; ApplyToInventoryUi would only clean it.
        ApplyToInventoryUi(manager.temporaryItem);
    }

    /// <summary>
    /// Cleans the known slots, the backpack included, then sweeps every loaded RectTransform for
    /// prefixed names. Resources.FindObjectsOfTypeAll also returns inactive objects, so rows under
    /// any parent are removed.
    /// </summary>
    private static void CleanupAllInventoryUi()
    {
        var manager = GUIManager.instance;
        if (manager)
        {
            if (manager.items != null)
            {
                foreach (var item in manager.items)
                {
                    CleanupInventoryUi(item);
                }
            }
            CleanupInventoryUi(manager.temporaryItem);
            CleanupInventoryUi(manager.backpack);
        }

        var rects = Resources.FindObjectsOfTypeAll<RectTransform>();
        foreach (var rect in rects)
        {
            if (rect && rect.gameObject.name.StartsWith(UiPrefix, StringComparison.Ordinal))
            {
                UnityEngine.Object.Destroy(rect.gameObject);
            }
        }
    }

    internal static void ApplyToInventoryUi(InventoryItemUI ui)
    {
        // If the feature is off, the UI is null or it is the backpack, any rows already drawn are
        // removed.
        if (!ui || !MenuFeatures.HeldItemStats || ui.isBackpack)
        {
            CleanupInventoryUi(ui);
            return;
        }

        var item = GetInventoryUiItem(ui);
        if (!item || !IsItemUiVisible(ui))
        {
            CleanupInventoryUi(ui);
            return;
        }

        // Rows come from the live held item when it owns this slot's data, and from the prefab
        // otherwise.
        var rows = BuildRows(ResolveStatsSource(ui, item));
        if (rows.Count == 0)
        {
            CleanupInventoryUi(ui);
            return;
        }

        var signature = BuildUiSignature(ui, item, rows);
        var uiId = ui.GetInstanceID();
        // An unchanged signature means the rows are already on screen, so a refresh tick creates
        // no new objects.
        if (UiSignatures.TryGetValue(uiId, out var previousSignature)
            && string.Equals(previousSignature, signature, StringComparison.Ordinal))
        {
            return;
        }

        // Cleanup also removes the stored signature, which is why it is stored again straight
        // after.
        CleanupInventoryUi(ui);
        UiSignatures[uiId] = signature;

        var parent = GetItemUiStatParent(ui);
        if (!parent)
        {
            return;
        }

        var index = 0;
        // Long lists are clamped rather than pushed off-screen; the overflow is simply hidden.
        const int maxVisibleRows = 14;
        // Rows arrive in DisplayOrder, so the first 14 in that order are the ones shown. index
        // counts the rows placed and sets each row's height.
        for (var i = 0; i < rows.Count && i < maxVisibleRows; i++)
        {
            var row = rows[i];
            CreateStatRow(ui, parent, row, ref index);
        }
    }

    /// <summary>
    /// The transform that stat rows are parented to: the fuel bar's container when there is one,
    /// otherwise the item UI itself.
    /// </summary>
    private static Transform GetItemUiStatParent(InventoryItemUI ui)
    {
        if (!ui)
        {
            return null;
        }
        if (ui.fuelBar && ui.fuelBar.transform.parent)
        {
            return ui.fuelBar.transform.parent;
        }
        return ui.transform;
    }

    private static bool IsItemUiVisible(InventoryItemUI ui)
    {
        if (!ui || !ui.gameObject.activeInHierarchy)
        {
            return false;
        }
        // With no name text the slot counts as visible when active; with one, the text component
        // must be enabled and its object active.
        return !ui.nameText || (ui.nameText.enabled && ui.nameText.gameObject.activeInHierarchy);
    }

    private static Item GetInventoryUiItem(InventoryItemUI ui)
    {
        if (!ui)
        {
            return null;
        }

        // Reads the private _itemPrefab member by reflection; anything other than a live Item
        // gives null.
        if (GetMemberValue(ui, "_itemPrefab") is Item prefab && prefab)
        {
            return prefab;
        }

        return null;
    }

    /// <summary>
    /// e.g. "12345|slot|Weight=+25%|Hunger=-30%". The item ID and slot kind are included so the
    /// same rows on another item or slot kind still trigger a redraw.
    /// </summary>
    private static string BuildUiSignature(InventoryItemUI ui, Item item, List<StatRow> rows)
    {
        var parts = new List<string>
        {
            item.GetInstanceID().ToString(CultureInfo.InvariantCulture),
            ui.isTemporarySlot ? "temp" : "slot",
        };
        parts.AddRange(rows.Select(t => t.Label + "=" + t.Value));
        return string.Join("|", parts);
    }

    private static void CreateStatRow(InventoryItemUI ui, Transform parent, StatRow row, ref int index)
    {
        var hudSource = GetHudIconObject(row.Icon);
        // Cloning the HUD icon keeps its sprite and colour; without one, a bare text object is
        // created for a glyph.
        var iconObject = hudSource
            ? UnityEngine.Object.Instantiate(hudSource, parent)
            : new GameObject(UiPrefix + SanitizeName(row.Label), typeof(RectTransform), typeof(TextMeshProUGUI));
        iconObject.transform.SetParent(parent, false);
        // The name is set again because Instantiate appends "(Clone)", and cleanup matches on the
        // prefix.
        iconObject.name = UiPrefix + SanitizeName(row.Label);
        iconObject.hideFlags = HideFlags.HideAndDontSave;
        iconObject.SetActive(true);
        // The HUD icon's own children are removed so that only its image is left before the value
        // text is added.
        StripClonedChildren(iconObject);

        var iconRect = iconObject.GetComponent<RectTransform>();
        if (iconRect)
        {
            iconRect.anchorMin = new Vector2(0.5f, 0.5f);
            iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(UiIconSize, UiIconSize);
            iconRect.localScale = new Vector3(0.66f, 0.66f, 0.66f);
            iconRect.localRotation = Quaternion.identity;
            // The height grows by UiStatFontSize per row: in a normal slot index 0 sits at (60,
            // 100) and index 1 at (60, 120), while the temporary slot starts at (20, 140).
            iconRect.localPosition = ui.isTemporarySlot
                ? new Vector3(UiStatFontSize, 120f + UiStatFontSize * (index + 1), 0f)
                : new Vector3(60f, 80f + UiStatFontSize * (index + 1), 0f);
        }

        // A cloned image is set up as a plain sprite; a created text object gets a glyph instead.
        var iconImage = iconObject.GetComponent<Image>();
        if (iconImage)
        {
            iconImage.raycastTarget = false;
            iconImage.type = Image.Type.Simple;
            iconImage.preserveAspect = true;
            iconImage.fillCenter = true;
        }
        else
        {
            ConfigureFallbackIcon(iconObject, row);
        }

        EnsureOutline(iconObject);
        // The value text is a child of the icon, so it moves and is destroyed with it.
        CreateStatText(ui, iconObject.transform, row);
        index++;
    }

    private static void StripClonedChildren(GameObject iconObject)
    {
        if (!iconObject)
        {
            return;
        }

        var transform = iconObject.transform;
        // Iterates backwards because DestroyImmediate removes each child at once and shifts the
        // indices.
        for (var i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i);
            if (child)
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Only objects with a TextMeshProUGUI get a glyph, which in practice is the object made when
    /// no HUD icon was found.
    /// </summary>
    private static void ConfigureFallbackIcon(GameObject iconObject, StatRow row)
    {
        var text = iconObject ? iconObject.GetComponent<TextMeshProUGUI>() : null;
        if (!text)
        {
            return;
        }

        text.text = GetFallbackIconText(row.Icon);
        text.enabled = true;
        text.gameObject.SetActive(true);
        text.enableAutoSizing = false;
        text.fontSize = UiFallbackIconFontSize;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.outlineWidth = 0.1f;
        text.raycastTarget = false;
        text.color = GetStatColor(row.Icon);
    }

    private static void CreateStatText(InventoryItemUI ui, Transform iconParent, StatRow row)
    {
        // Cloning the slot's name text carries over its font and material; without one, a plain
        // text object is created.
        var textObject = ui && ui.nameText
            ? UnityEngine.Object.Instantiate(ui.nameText.gameObject, iconParent)
            : new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(iconParent, false);
        textObject.name = "Text";
        textObject.hideFlags = HideFlags.HideAndDontSave;

        var textRect = textObject.GetComponent<RectTransform>();
        if (textRect)
        {
            textRect.localScale = Vector3.one;
            // Placed left of and below the icon and right-aligned, so the value ends near the
            // icon.
            textRect.localPosition = new Vector3(-75f, -25f, 0f);
            textRect.sizeDelta = new Vector2(180f, 40f);
        }

        var text = textObject.GetComponent<TextMeshProUGUI>();
        if (!text)
        {
            return;
        }

        text.text = row.Value;
        text.enabled = true;
        text.gameObject.SetActive(true);
        text.enableAutoSizing = false;
        text.fontSize = UiStatFontSize;
        text.fontSizeMin = UiStatFontSize;
        text.fontSizeMax = UiStatFontSize;
        text.alignment = TextAlignmentOptions.Right;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.outlineWidth = 0.1f;
        text.raycastTarget = false;
        text.color = GetStatColor(row.Icon);
    }

    /// <summary>
    /// Forgets the signature first so the next apply redraws, then destroys the prefixed children
    /// of the stat parent. Unity's Destroy takes effect at the end of the frame.
    /// </summary>
    internal static void CleanupInventoryUi(InventoryItemUI ui)
    {
        if (!ui)
        {
            return;
        }

        UiSignatures.Remove(ui.GetInstanceID());
        var parent = GetItemUiStatParent(ui);
        if (!parent)
        {
            return;
        }

        // Iterates backwards over the parent's children while destroying the matching ones.
        for (var i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i);
            if (child && child.gameObject.name.StartsWith(UiPrefix, StringComparison.Ordinal))
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
    }

    private static void EnsureOutline(GameObject gameObject)
    {
        // A cloned HUD icon may already carry an Outline, and no second one is added.
        if (!gameObject || gameObject.GetComponent<Outline>())
        {
            return;
        }

        var outline = gameObject.AddComponent<Outline>();
        outline.effectDistance = new Vector2(1.5f, -1.5f);
    }

    private static GameObject GetHudIconObject(StatIcon icon)
    {
        return HudIconPaths.TryGetValue(icon, out var path) ? GameObject.Find(path) : null;
    }

    /// <summary>
    /// Uses the live HUD icon's colour when it can be found, so text and glyph follow the HUD;
    /// otherwise a fixed fallback colour is used.
    /// </summary>
    private static Color GetStatColor(StatIcon icon)
    {
        var hudSource = GetHudIconObject(icon);
        var image = hudSource ? hudSource.GetComponent<Image>() : null;
        return image ? image.color : GetFallbackIconColor(icon);
    }

    private static Color GetFallbackIconColor(StatIcon icon) => icon switch
    {
        StatIcon.Hunger => new Color(0.96f, 0.55f, 0.28f, 1f),
        StatIcon.Stamina => new Color(0.35f, 0.75f, 1f, 1f),
        StatIcon.Cold => new Color(0.45f, 0.80f, 1f, 1f),
        StatIcon.Injury => new Color(1f, 0.20f, 0.20f, 1f),
        StatIcon.Sleepy => new Color(0.68f, 0.55f, 1f, 1f),
        StatIcon.Heat => new Color(1f, 0.45f, 0.18f, 1f),
        StatIcon.Curse => new Color(0.74f, 0.35f, 1f, 1f),
        StatIcon.Poison => new Color(0.35f, 1f, 0.40f, 1f),
        StatIcon.Thorns => new Color(0.65f, 0.94f, 0.28f, 1f),
        StatIcon.Spores => new Color(0.55f, 0.86f, 0.64f, 1f),
        StatIcon.Shield => new Color(0.75f, 0.85f, 1f, 1f),
        StatIcon.Weight => new Color(0.86f, 0.86f, 0.86f, 1f),
        StatIcon.Crab => new Color(1f, 0.5f, 0.35f, 1f),
        StatIcon.Web => new Color(0.9f, 0.9f, 0.95f, 1f),
        StatIcon.Arrow => new Color(0.85f, 0.7f, 0.45f, 1f),
        StatIcon.Petrify => new Color(0.62f, 0.62f, 0.66f, 1f),
        StatIcon.FlyTrap => new Color(0.5f, 0.85f, 0.4f, 1f),
        _ => Theme.Accent,
    };

    private static string GetFallbackIconText(StatIcon icon) => icon switch
    {
        StatIcon.Uses => "#",
        StatIcon.Fuel => "F",
        StatIcon.Tags => "T",
        StatIcon.Action => "*",
        StatIcon.Item => "I",
        _ => "•",
    };

    /// <summary>
    /// e.g. "Light Range" gives "Light_Range"; leading and trailing underscores are trimmed, and a
    /// blank value gives "Stat".
    /// </summary>
    private static string SanitizeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Stat";
        }

        return new string(value.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
    }
}
