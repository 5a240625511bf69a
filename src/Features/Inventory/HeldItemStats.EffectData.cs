/*
 * Turns an item's actions, afflictions and attached components into labelled stat rows held in an
 * OrderedStatRows. AddActionStats walks the actions from GetItemActions and skips any that a
 * cooking rule disables. It then routes each action by its runtime type name to a row builder, and
 * every affliction object passes through AddAfflictionStats, which can recurse into nested
 * afflictions. Members are read by reflection through GetFloat, GetBool and GetMemberValue, so a
 * missing member reads as zero or false and its numeric row then drops out. Numeric rows with the
 * same label sum while text rows overwrite, so the order of calls decides which text is kept.
 * After the loop, rows are added for the effect of cooking alone and for skeleton curse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Peak;
using Peak.Afflictions;
using UnityEngine;

namespace TelvaRen.Features.Inventory;

public partial class HeldItemStats
{
    /// <summary>
    /// Adds a row for every active action on the item. Cooking changes the hunger and stamina
    /// values and adds poison. The three locals below carry state across the loop so that the
    /// closing fallback rows are added only when no action already covered them.
    /// </summary>
    private static void AddActionStats(OrderedStatRows rows, Item item, CookedStats cooking)
    {
        // Set when an extra-stamina action adds its row, so the cooking-only stamina row at the
        // end is not summed on top of it.
        var sawStaminaBonus = false;
        // Set by AddModifyStatusRow when a poison change has already folded in cooked poison, so
        // the fallback poison row is skipped.
        var sawPoisonModifier = false;
        var becomeSkeletonAction = item.GetComponent<Action_BecomeSkeleton>();
        // Sum of curse changeAmount from ModifyStatus entries when the item also has a
        // become-skeleton action; it is shown as a single negated Curse row after the loop.
        var curseWhileSkeleton = 0f;

        foreach (var rawAction in GetItemActions(item))
        {
            // Behaviour actions are filtered through cooking.IsEnabled, which applies the
            // cook-count enable and disable rules and returns false for a destroyed behaviour.
            // Serialized actions that are not Behaviours pass straight through.
            if (rawAction == null || rawAction is Behaviour behaviour && !cooking.IsEnabled(behaviour))
            {
                continue;
            }

            var typeName = rawAction.GetType().Name;
            // Matched by type before the name switch. The amulet adds its affliction rows and a
            // petrify row, and the petrify value is floored after scaling, e.g. 0.125 becomes 12.5
            // and is floored to 12, shown as "+12%".
            if (rawAction is Action_SuperJumpAmulet superJump)
            {
                AddAfflictionStats(rows, superJump.affliction);
                var amuletPetrify = Mathf.Floor(superJump.petrifyPerUse * PercentFactor);
                rows.AddNumeric("Petrify", amuletPetrify, StatIcon.Petrify, "%");
                continue;
            }

            // Matched on the simple type name, so each member is read by reflection, and a type
            // whose name is not listed adds nothing here.
            switch (typeName)
            {
                case "Action_RestoreHunger":
                    // Restoration is shown negated. Uncooked, 0.15 reads "-15%"; cooked once,
                    // Hunger doubles it to 0.3, which reads "-30%".
                    rows.AddNumeric("Hunger", -cooking.Hunger(GetFloat(rawAction, "restorationAmount")) * PercentFactor, StatIcon.Hunger, "%");
                    break;
                case "Action_GiveExtraStamina":
                    sawStaminaBonus = true;
                    rows.AddNumeric("Stamina", cooking.ExtraStamina(GetFloat(rawAction, "amount")) * PercentFactor, StatIcon.Stamina, "%");
                    break;
                case "Action_InflictPoison":
                    // The total poison is the per-second rate times the duration, e.g. 0.02 × 10 =
                    // 0.2, shown as "+20%".
                    rows.AddNumeric("Poison", GetFloat(rawAction, "poisonPerSecond") * GetFloat(rawAction, "inflictionTime") * PercentFactor, StatIcon.Poison, "%");
                    break;
                case "Action_AddOrRemoveThorns":
                    // Scaled by 100/20, so each thorn reads as 5%; e.g. 2 thorns give "+10%".
                    rows.AddNumeric("Thorns", GetFloat(rawAction, "thornCount") * PercentFactor / 20f, StatIcon.Thorns, "%");
                    break;
                case "Action_ModifyStatus":
                    // Only when the item also has the skeleton action and the status index is
                    // Curse is the change accumulated instead of getting its own row.
                    if (becomeSkeletonAction && GetStatusIndex(GetMemberValue(rawAction, "statusType")) == (int)CharacterAfflictions.STATUSTYPE.Curse)
                    {
                        // The entry counts unless it is flagged ifSkeleton while the local
                        // character is currently a skeleton.
                        if (!GetBool(rawAction, "ifSkeleton") || !IsLocalSkeleton())
                        {
                            curseWhileSkeleton += GetFloat(rawAction, "changeAmount");
                        }
                    }
                    else
                    {
                        // The flag is passed by ref so that a poison entry folds cooked poison in
                        // once and the fallback poison row is suppressed.
                        AddModifyStatusRow(rows, rawAction, cooking, ref sawPoisonModifier);
                    }
                    break;
                case "Action_ClearAllStatus":
                    AddClearedStatusRows(rows, rawAction);
                    break;
                case "Action_HealingGem":
                    AddHealingGemStats(rows, rawAction);
                    break;
                case "Action_Die":
                    // SetText replaces any Health row written earlier.
                    rows.SetText("Health", "-100% (instant death)", StatIcon.Injury);
                    break;
                case "Action_Numb":
                    // numbAmount is shown as seconds; a value of zero or less shows "-".
                    rows.SetText("Numb", FormatDuration(GetFloat(rawAction, "numbAmount")), StatIcon.Action);
                    break;
                case "Action_BecomeSkeleton":
                    // The text depends on the local character's current skeleton state, so it can
                    // change from one refresh to the next.
                    rows.SetText("Skeleton Form", IsLocalSkeleton() ? "Return to scout" : "Become skeleton", StatIcon.Action);
                    break;
                case "Action_ApplyAffliction":
                case "Action_ApplyMassAffliction":
                    AddAfflictionStats(rows, GetMemberValue(rawAction, "affliction"));
                    // Both type names share the affliction handling; only the mass variant adds
                    // the radius and target rows.
                    if (typeName == "Action_ApplyMassAffliction")
                    {
                        var radius = GetFloat(rawAction, "radius");
                        // A radius at or below 0.001 is treated as absent and adds no row.
                        if (radius > 0.001f)
                        {
                            rows.SetText("Effect Radius", radius.ToString("F1", CultureInfo.InvariantCulture) + " m", StatIcon.Action);
                        }
                        if (GetBool(rawAction, "ignoreCaster"))
                        {
                            rows.SetText("Affects", "Other scouts", StatIcon.Action);
                        }
                    }
                    // Null or any value that is not IEnumerable is skipped; null elements are
                    // dropped inside AddAfflictionStats.
                    if (GetMemberValue(rawAction, "extraAfflictions") is IEnumerable afflictions)
                    {
                        foreach (var extraAffliction in afflictions)
                        {
                            AddAfflictionStats(rows, extraAffliction);
                        }
                    }
                    break;
                case "Action_RaycastDart":
                    // Each on-hit affliction of the dart is listed like an applied one.
                    if (GetMemberValue(rawAction, "afflictionsOnHit") is IEnumerable dartAfflictions)
                    {
                        foreach (var dartAffliction in dartAfflictions)
                        {
                            AddAfflictionStats(rows, dartAffliction);
                        }
                    }
                    break;
            }
        }

        // With no stamina action, the effect of cooking alone is still shown: ExtraStamina(0)
        // returns 0.1 after one or two cooks (shown as "+10%") and 0 otherwise, which AddNumeric
        // drops.
        if (!sawStaminaBonus)
        {
            rows.AddNumeric("Stamina", cooking.ExtraStamina(0f) * PercentFactor, StatIcon.Stamina, "%");
        }
        // Cooking adds 0.1 poison for each cook beyond the third, e.g. 5 cooks give 0.2, shown as
        // "+20%"; when uncooked the value is 0 and no row is added.
        if (!sawPoisonModifier)
        {
            rows.AddNumeric("Poison", cooking.Poison * PercentFactor, StatIcon.Poison, "%");
        }
        // Negated in the same way as curse in AddModifyStatusRow; a zero total adds no row.
        if (becomeSkeletonAction)
        {
            rows.AddNumeric("Curse", -curseWhileSkeleton * PercentFactor, StatIcon.Curse, "%");
        }
        if (item.GetComponent<BingBongShieldWhileHolding>())
        {
            // Holding this item writes an "Infinite" shield, which replaces any timed Shield row
            // written earlier.
            rows.SetText("Shield", "Infinite", StatIcon.Shield);
        }
    }

    /// <summary>
    /// Adds the healing and invincibility affliction rows, then estimates petrify from the local
    /// character's current heal potential. That estimate needs a local character and a positive
    /// maxHealing.
    /// </summary>
    private static void AddHealingGemStats(OrderedStatRows rows, object action)
    {
        var healing = GetMemberValue(action, "healingAffliction");
        AddAfflictionStats(rows, healing);
        AddAfflictionStats(rows, GetMemberValue(action, "invincibilityAffliction"));

        var character = Character.localCharacter;
        var maximumHealing = GetFloat(healing, "maxHealing");
        if (!character || maximumHealing <= 0f)
        {
            return;
        }

        try
        {
            // The potential depends on the character's current statuses. It is scaled by the ratio
            // and clamped, e.g. 0.6 × 0.5 = 0.3 clamped to [0.1, 0.25] gives 0.25, shown as
            // "+25%". An exception here drops only the petrify row.
            var convertedPotentialHeal = Affliction_HealAll.GetTotalPotentialHeal(character, maximumHealing);
            var petrify = Mathf.Clamp(
                convertedPotentialHeal * GetFloat(action, "healingToPetrifyRatio"),
                GetFloat(action, "minPetrify"),
                GetFloat(action, "maxPetrify"));
            rows.AddNumeric("Petrify", petrify * PercentFactor, StatIcon.Petrify, "%");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows remaining and total uses from the instance data. A per-item ItemUses entry that holds
    /// data wins; otherwise rope ammo is used, and its limit comes from RopeShooter.startAmmo when
    /// that component is present.
    /// </summary>
    private static void AddUsesRow(OrderedStatRows rows, Item item, ItemInstanceData data)
    {
        if (data == null)
        {
            return;
        }

        // totalUses is read by reflection and rounded. A missing member gives 0, which suppresses
        // the row unless a rope shooter supplies the limit.
        var limit = Mathf.RoundToInt(GetFloat(item, "totalUses"));
        int remaining;
        if (data.TryGetDataEntry<OptionableIntItemData>(DataEntryKey.ItemUses, out var backpackData) && backpackData != null && backpackData.HasData)
        {
            remaining = backpackData.Value;
        }
        else if (data.TryGetDataEntry<IntItemData>(DataEntryKey.RopeAmmo, out var ropeData) && ropeData != null)
        {
            remaining = ropeData.Value;
            var shooter = item.GetComponent<RopeShooter>();
            if (shooter)
            {
                limit = shooter.startAmmo;
            }
        }
        else
        {
            return;
        }

        // A negative count or a limit of zero or less adds no row; otherwise, e.g. 2 remaining of
        // 3 shows "2/3".
        if (remaining < 0 || limit <= 0)
        {
            return;
        }

        rows.SetText("Uses", remaining.ToString(CultureInfo.InvariantCulture) + "/" + limit.ToString(CultureInfo.InvariantCulture), StatIcon.Uses);
    }

    /// <summary>
    /// Shows the current fuel, plus a maximum taken from the first child behaviour, inactive ones
    /// included, that exposes a positive startingFuel, maxFuel or fuelCapacity.
    /// </summary>
    private static void AddFuelRow(OrderedStatRows rows, Item item, ItemInstanceData data)
    {
        if (data == null || !data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out var fuelData) || fuelData == null)
        {
            return;
        }

        var current = fuelData.Value;
        var maximum = 0f;
        // Each component tries the three names in that order, and the first positive value ends
        // the search. If none qualifies, maximum stays at or below the threshold and only the
        // current value is shown.
        foreach (var source in item.GetComponentsInChildren<MonoBehaviour>(true))
        {
            maximum = GetFloat(source, "startingFuel");
            if (maximum <= 0.001f)
            {
                maximum = GetFloat(source, "maxFuel");
            }
            if (maximum <= 0.001f)
            {
                maximum = GetFloat(source, "fuelCapacity");
            }
            if (maximum > 0.001f)
            {
                break;
            }
        }

        // e.g. a current value of 42.5 with a maximum of 100 shows "42.5/100.0".
        var value = current.ToString("F1", CultureInfo.InvariantCulture);
        if (maximum > 0.001f)
        {
            value += "/" + maximum.ToString("F1", CultureInfo.InvariantCulture);
        }
        rows.SetText("Fuel", value, StatIcon.Fuel);
    }

    /// <summary>
    /// Adds rows for lantern light, lantern-driven backpack fuel, status fields and two components
    /// looked up by type name. It reads the components only and does not depend on cooking.
    /// </summary>
    private static void AddComponentStats(OrderedStatRows rows, Item item, ItemInstanceData data)
    {
        var lantern = item.GetComponent<Lantern>();
        if (lantern)
        {
            var light = lantern.lanternLight;
            var intensity = lantern.lightIntensity;
            if (light)
            {
                rows.SetText("Light", intensity.ToString("F1", CultureInfo.InvariantCulture) + " intensity", StatIcon.Action);
                rows.SetText("Light Range", light.range.ToString("F1", CultureInfo.InvariantCulture) + " m", StatIcon.Action);
                rows.SetText("Light Color", "#" + ColorUtility.ToHtmlStringRGB(light.color), StatIcon.Action);
            }
            // Backpack fuel is the base amount plus the instance fuel times the multiplier,
            // rounded, e.g. 10 + round(2.5 × 2) = 15.
            if (item.overrideJetpackFuel)
            {
                var bonusFuel = 0f;
                if (data != null && data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out var fuelData) && fuelData != null)
                {
                    bonusFuel = fuelData.Value;
                }
                var jetpackFuel = item.overrideJetpackFuelAmount + Mathf.RoundToInt(bonusFuel * item.overrideJetpackFuelPerFuelMult);
                rows.SetText("Backpack Fuel", jetpackFuel.ToString(CultureInfo.InvariantCulture), StatIcon.Fuel);
            }
        }

        // Inactive children are included but disabled fields are skipped. AddNumeric sums rates
        // under the same label, so two fields that affect the same status show one combined rate.
        foreach (var statusField in item.GetComponentsInChildren<StatusFieldBase>(true))
        {
            if (!statusField || !statusField.enabled)
            {
                continue;
            }
            var fieldRadius = GetFloat(statusField, "radius");
            if (fieldRadius > 0.001f)
            {
                rows.SetText("Recovery Radius", fieldRadius.ToString("F1", CultureInfo.InvariantCulture) + " m", StatIcon.Action);
            }
            // The rate per second is scaled to a percent, e.g. 0.01 shows "+1%/sec".
            AddStatusRate(rows, statusField.statusType, statusField.statusAmountPerSecond);
            if (statusField.additionalStatuses != null)
            {
                foreach (var additional in statusField.additionalStatuses)
                {
                    // Each additional status is listed with the main field's
                    // statusAmountPerSecond.
                    AddStatusRate(rows, additional.statusType, statusField.statusAmountPerSecond);
                }
            }
        }

        // These components are looked up by type name.
        var gloomSafeZone = item.GetComponent("GloomSafeZone");
        // GetComponent by name returns null when the component is absent; GetFloat on null gives
        // 0, so no row is added.
        var gloomRadius = GetFloat(gloomSafeZone, "statusProtectionRadius");
        if (gloomRadius > 0.001f)
        {
            rows.SetText("Gloom Safe Radius", gloomRadius.ToString("F1", CultureInfo.InvariantCulture) + " m", StatIcon.Shield);
        }

        var fogDispel = item.GetComponent("DispelFogField");
        var innerRadius = GetFloat(fogDispel, "innerRadius");
        var outerRadius = GetFloat(fogDispel, "outerRadius");
        // Either radius being positive shows the range, e.g. "2.0–8.0 m".
        if (innerRadius > 0.001f || outerRadius > 0.001f)
        {
            rows.SetText("Fog Dispel", innerRadius.ToString("F1", CultureInfo.InvariantCulture) + "–" + outerRadius.ToString("F1", CultureInfo.InvariantCulture) + " m", StatIcon.Action);
        }
    }

    /// <summary>
    /// Because of the "%/sec" suffix, the value sums only with an existing same-label row that also
    /// ends in "%/sec"; otherwise it replaces that row.
    /// </summary>
    private static void AddStatusRate(OrderedStatRows rows, CharacterAfflictions.STATUSTYPE status, float rate)
    {
        var icon = GetStatusIcon(status);
        rows.AddNumeric(GetStatusLabel(status, icon), rate * PercentFactor, icon, "%/sec");
    }

    private static void AddClearedStatusRows(OrderedStatRows rows, object action)
    {
        // Weight, petrify, arrows and thorns are never cleared; curse is excluded unless the action says otherwise.
        var excluded = new HashSet<int>
        {
            (int)CharacterAfflictions.STATUSTYPE.Weight,
            (int)CharacterAfflictions.STATUSTYPE.Petrify,
            (int)CharacterAfflictions.STATUSTYPE.Arrow,
            (int)CharacterAfflictions.STATUSTYPE.Thorns,
        };
        // A missing or non-bool excludeCurse counts as excluding curse; only an explicit false
        // lets curse be listed as cured.
        if (!TryGetBool(action, "excludeCurse", out var excludeCurse) || excludeCurse)
        {
            excluded.Add((int)CharacterAfflictions.STATUSTYPE.Curse);
        }
        if (GetMemberValue(action, "otherExclusions") is IEnumerable otherExclusions)
        {
            foreach (var exclusion in otherExclusions)
            {
                // Each extra exclusion is turned into its enum index, and values that cannot
                // convert (-1) are ignored.
                var exclusionIndex = GetStatusIndex(exclusion);
                if (exclusionIndex >= 0)
                {
                    excluded.Add(exclusionIndex);
                }
            }
        }

        // Walks every enum value. SetText replaces any earlier row with the same label, so a cured
        // status overwrites a numeric row for it.
        foreach (CharacterAfflictions.STATUSTYPE status in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            if (!excluded.Contains((int)status))
            {
                var icon = GetStatusIcon(status);
                rows.SetText(GetStatusLabel(status, icon), "Cured", icon);
            }
        }
    }

    /// <summary>
    /// Lists each item action once: the serialized item actions first, then the action components
    /// found in the item's children.
    /// </summary>
    private static IEnumerable<object> GetItemActions(Item item)
    {
        if (!item)
        {
            yield break;
        }

        // Holds Unity instance IDs, so a component that is both serialized in itemActions and
        // found among the children is yielded once. Plain non-Unity objects are not deduplicated.
        var seen = new HashSet<int>();
        if (GetMemberValue(item, "itemActions") is IEnumerable serializedActions)
        {
            foreach (var action in serializedActions)
            {
                if (action != null && (action is not UnityEngine.Object objectValue || seen.Add(objectValue.GetInstanceID())))
                {
                    yield return action;
                }
            }
        }

        // Inactive children are searched too; their enabled state is checked later by
        // AddActionStats.
        foreach (var action in item.GetComponentsInChildren<ItemActionBase>(true))
        {
            if (action && seen.Add(action.GetInstanceID()))
            {
                yield return action;
            }
        }
    }

    /// <summary>
    /// Adds one signed status change row. Entries flagged ifSkeleton count only while the local
    /// character is a skeleton.
    /// </summary>
    private static void AddModifyStatusRow(OrderedStatRows rows, object action, CookedStats cooking, ref bool sawPoisonModifier)
    {
        if (GetBool(action, "ifSkeleton") && !IsLocalSkeleton())
        {
            return;
        }
        var statusValue = GetMemberValue(action, "statusType");
        var icon = GetStatusIcon(statusValue);
        var amount = GetFloat(action, "changeAmount");
        if (GetStatusIndex(statusValue) == (int)CharacterAfflictions.STATUSTYPE.Poison)
        {
            sawPoisonModifier = true;
            // Cooked poison is merged into the poison change so that one Poison row shows both,
            // e.g. a change of 0.1 plus 0.2 cooked poison gives "+30%".
            amount += cooking.Poison;
        }
        var displayAmount = amount * PercentFactor;
        // Curse values are shown with their sign flipped.
        if (icon == StatIcon.Curse)
        {
            displayAmount = -displayAmount;
        }
        rows.AddNumeric(GetStatusLabel(statusValue, icon), displayAmount, icon, "%");
    }

    /// <summary>
    /// Maps an affliction object by its type name to rows and reads totalTime as the duration. Null
    /// is ignored, and a type that is not listed adds nothing.
    /// </summary>
    private static void AddAfflictionStats(OrderedStatRows rows, object affliction)
    {
        if (affliction == null)
        {
            return;
        }

        var typeName = affliction.GetType().Name;
        var duration = GetFloat(affliction, "totalTime");
        switch (typeName)
        {
            // Closed-form effects use the current item/affliction numbers only; no timer simulation.
            case "Affliction_InfiniteStamina":
                rows.SetText("Infinite Stamina", FormatDuration(duration, false), StatIcon.Stamina);
                // Recurses into the nested drowsy affliction; a null value ends the recursion at
                // the null check.
                AddAfflictionStats(rows, GetMemberValue(affliction, "drowsyAffliction"));
                break;
            case "Affliction_FasterBoi":
                var speed = GetFloat(affliction, "moveSpeedMod") * PercentFactor;
                var climbSpeed = GetFloat(affliction, "climbSpeedMod") * PercentFactor;
                var drowsyCrash = GetFloat(affliction, "drowsyOnEnd") * PercentFactor;
                var speedBuffer = GetFloat(affliction, "climbDelay");
                // The multiplier is rebuilt from the percent, e.g. moveSpeedMod 0.25 with 8
                // seconds gives "1.25× (+25%) for 8.0 sec".
                rows.SetText("Move Speed", (1f + speed / PercentFactor).ToString("0.0#", CultureInfo.InvariantCulture) + "× (" + FormatSigned(speed) + "%) for " + FormatDuration(duration), StatIcon.Stamina);
                rows.SetText("Climb Speed", (1f + climbSpeed / PercentFactor).ToString("0.0#", CultureInfo.InvariantCulture) + "× (" + FormatSigned(climbSpeed) + "%) for " + FormatDuration(duration), StatIcon.Stamina);
                // This text is fixed and is not read from the affliction.
                rows.SetText("Drowsy Relief", "-50% on use, then -100%/sec", StatIcon.Sleepy);
                // The crash and buffer rows appear only when their values are positive.
                if (drowsyCrash > 0.001f)
                {
                    rows.SetText("Drowsy Crash", FormatSigned(drowsyCrash) + "% when effect ends", StatIcon.Sleepy);
                }
                if (speedBuffer > 0.001f)
                {
                    rows.SetText("Duration Buffer", "Up to " + FormatDuration(speedBuffer), StatIcon.Action);
                }
                break;
            case "Affliction_MassSuperJump":
                var windDuration = GetFloat(affliction, "lowGravTime");
                rows.SetText("Wind Walk", "Low gravity for " + FormatDuration(windDuration), StatIcon.Action);
                rows.SetText("Effect Radius", GetFloat(affliction, "radius").ToString("F1", CultureInfo.InvariantCulture) + " m", StatIcon.Action);
                rows.SetText("Launch Force", GetFloat(affliction, "forceAmt").ToString("F0", CultureInfo.InvariantCulture) + " for " + FormatDuration(GetFloat(affliction, "forceTime")), StatIcon.Action);
                break;
            case "Affliction_AddBonusStamina":
                rows.AddNumeric("Stamina", GetFloat(affliction, "staminaAmount") * PercentFactor, StatIcon.Stamina, "%");
                break;
            case "Affliction_Exhaustion":
                rows.AddNumeric("Sleepy", GetFloat(affliction, "drainAmount") * PercentFactor, StatIcon.Sleepy, "%");
                break;
            case "Affliction_AdjustDrowsyOverTime":
                // Over-time afflictions are shown as totals, e.g. 0.05 per second for 10 seconds
                // gives "+50%".
                rows.AddNumeric("Sleepy", GetFloat(affliction, "statusPerSecond") * duration * PercentFactor, StatIcon.Sleepy, "%");
                break;
            case "Affliction_AdjustColdOverTime":
                rows.AddNumeric("Cold", GetFloat(affliction, "statusPerSecond") * duration * PercentFactor, StatIcon.Cold, "%");
                break;
            case "Affliction_PoisonOverTime":
                rows.AddNumeric("Poison", GetFloat(affliction, "statusPerSecond") * duration * PercentFactor, StatIcon.Poison, "%");
                break;
            case "Affliction_ZombieBite":
                rows.AddNumeric("Poison", GetFloat(affliction, "statusPerSecond") * duration * PercentFactor, StatIcon.Poison, "%");
                break;
            case "Affliction_AdjustStatusOverTime":
            case "Affliction_AdjustStatus":
                var statusValue = GetMemberValue(affliction, "statusType");
                var icon = GetStatusIcon(statusValue);
                var percent = GetFloat(affliction, "statusAmount") * PercentFactor;
                // statusAmount is used first; when it is about zero, per-second times duration is
                // used instead.
                if (Mathf.Approximately(percent, 0f))
                {
                    percent = GetFloat(affliction, "statusPerSecond") * duration * PercentFactor;
                }
                rows.AddNumeric(GetStatusLabel(statusValue, icon), percent, icon, "%");
                break;
            case "Affliction_Invincibility":
                // Both shield afflictions write the same "Shield" label, so the one processed
                // later is the one shown.
                rows.SetText("Shield", FormatDuration(duration), StatIcon.Shield);
                break;
            case "Affliction_BingBongShield":
                rows.SetText("Shield", FormatDuration(duration), StatIcon.Shield);
                break;
            case "Affliction_ClearAllStatus":
                AddClearedAfflictionRows(rows, affliction);
                break;
            case "Affliction_HealAll":
                // Nothing is shown when maxHealing is at or below 0.001.
                AddHealAllRows(rows, GetFloat(affliction, "maxHealing"));
                break;
            case "Affliction_Sunscreen":
                rows.SetText("Sunscreen", FormatDuration(duration), StatIcon.Heat);
                break;
            case "Affliction_NoHunger":
                rows.SetText("No Hunger", FormatDuration(duration), StatIcon.Hunger);
                break;
            case "Affliction_LowGravity":
                rows.SetText("Low Gravity", FormatDuration(duration), StatIcon.Action);
                break;
            case "Affliction_ClimbingChalk":
                rows.SetText("Climb", FormatDuration(duration), StatIcon.Stamina);
                break;
            case "Affliction_Numb":
                rows.SetText("Numb", FormatDuration(duration), StatIcon.Action);
                break;
            case "Affliction_Blind":
                rows.SetText("Blind", FormatDuration(duration), StatIcon.Action);
                break;
            case "Affliction_Glowing":
                rows.SetText("Glowing", FormatDuration(duration), StatIcon.Action);
                break;
            case "Affliction_PreventPoisonHealing":
                rows.SetText("No Poison Heal", FormatDuration(duration), StatIcon.Poison);
                break;
            case "Affliction_DoubleJumpAmulet":
                rows.SetText("Double Jump", "On", StatIcon.Action);
                break;
            case "Affliction_RadiateInfiniteStam":
                rows.SetText("Infinite Stamina", FormatDuration(duration, false), StatIcon.Stamina);
                break;
        }
    }

    /// <summary>
    /// Like AddClearedStatusRows, except that curse and petrify default to not cured and the
    /// exclusions come from IsCurableStatus.
    /// </summary>
    private static void AddClearedAfflictionRows(OrderedStatRows rows, object affliction)
    {
        // Curse is only cured when the affliction explicitly does not exclude it; petrify only when included.
        var curseCured = TryGetBool(affliction, "excludeCurse", out var excludeCurse) && !excludeCurse;
        // A missing or non-bool includePetrify reads as false.
        var petrifyRemoved = GetBool(affliction, "includePetrify");
        foreach (CharacterAfflictions.STATUSTYPE status in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            if (!IsCurableStatus(status, curseCured, petrifyRemoved))
            {
                continue;
            }
            var icon = GetStatusIcon(status);
            rows.SetText(GetStatusLabel(status, icon), "Cured", icon);
        }
    }

    /// <summary>
    /// A fixed table of statuses that a clear never removes; any other enum value counts as
    /// curable.
    /// </summary>
    private static bool IsCurableStatus(CharacterAfflictions.STATUSTYPE status,
        bool curesCurse, bool curesPetrify)
    {
        return status switch
        {
            CharacterAfflictions.STATUSTYPE.Weight => false,
            CharacterAfflictions.STATUSTYPE.Thorns => false,
            CharacterAfflictions.STATUSTYPE.Arrow => false,
            CharacterAfflictions.STATUSTYPE.Yeti => false,
            CharacterAfflictions.STATUSTYPE.Curse => curesCurse,
            CharacterAfflictions.STATUSTYPE.Petrify => curesPetrify,
            _ => true,
        };
    }

    /// <summary>
    /// Lists the statuses a heal-all reduces, each by up to the maximum healing.
    /// </summary>
    private static void AddHealAllRows(OrderedStatRows rows, float maxHealing)
    {
        if (maxHealing <= 0.001f)
        {
            return;
        }
        // e.g. maxHealing 0.5 gives "-50% max", which is written on each of the six statuses
        // below.
        var value = "-" + Mathf.Round(maxHealing * PercentFactor).ToString(CultureInfo.InvariantCulture) + "% max";
        foreach (var status in new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Spores,
                 CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Cold,
                 CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Drowsy })
        {
            var icon = GetStatusIcon(status);
            rows.SetText(GetStatusLabel(status, icon), value, icon);
        }
    }

    /// <summary>
    /// Builds a comma-joined list of up to three distinct serialized action names, with a trailing
    /// "Action" removed without regard to case, e.g. HealAction and EatAction give "Heal, Eat". It
    /// returns an empty string when itemActions cannot be read.
    /// </summary>
    private static string GetActionNames(Item item)
    {
        if (!(GetMemberValue(item, "itemActions") is IEnumerable actions))
        {
            return string.Empty;
        }

        var names = new List<string>();
        foreach (var action in actions)
        {
            if (action == null)
            {
                continue;
            }
            var name = action.GetType().Name;
            if (name.EndsWith("Action", StringComparison.OrdinalIgnoreCase))
            {
                // A type named just "Action" becomes empty and is skipped by the check below.
                name = name.Substring(0, name.Length - "Action".Length);
            }
            if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name))
            {
                names.Add(name);
            }
            // The loop stops after the third distinct name.
            if (names.Count >= 3)
            {
                break;
            }
        }
        return string.Join(", ", names);
    }

}
