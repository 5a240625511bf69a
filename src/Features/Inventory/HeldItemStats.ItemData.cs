/*
 * Small value types that carry the stat inputs and collect the results. StatsSource bundles the
 * item, cooking state and instance data that BuildRows reads. CookedStats models how a cook count
 * changes which actions run and the hunger, stamina and poison values. OrderedStatRows gathers
 * StatRow entries keyed by label without regard to case and returns them in a fixed display order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Inventory;

public partial class HeldItemStats
{
    /// <summary>
    /// Item is either the live held item or the slot's prefab; for the live item Cooking is None.
    /// </summary>
    private readonly struct StatsSource
    {
        public StatsSource(Item item, CookedStats cooking, ItemInstanceData data)
        {
            Item = item;
            Cooking = cooking;
            Data = data;
        }

        public Item Item { get; }
        public CookedStats Cooking { get; }
        public ItemInstanceData Data { get; }
    }

    /// <summary>
    /// The default instance, None, has no cooking component and a count of zero, so every method
    /// returns its input unchanged, Poison is 0 and Wrecked is false.
    /// </summary>
    private readonly struct CookedStats
    {
        public static readonly CookedStats None = default;

        private readonly int _timesCooked;
        private readonly bool _applyDefaults;
        private readonly bool _applyPoison;
        private readonly ItemCooking _cooking;

        private CookedStats(ItemCooking cooking, int timesCooked, bool wrecked, bool applyDefaults, bool applyPoison)
        {
            _cooking = cooking;
            _timesCooked = timesCooked;
            _applyDefaults = applyDefaults;
            _applyPoison = applyPoison;
            Wrecked = wrecked;
        }

        public bool Wrecked { get; }

        /// <summary>
        /// The count comes from the instance data, and a count of zero falls back to the prefab's
        /// preCooked value; a final count of zero or less means uncooked (None). Wrecked is set
        /// only when default cook behaviour applies and wreckWhenCooked is set.
        /// </summary>
        public static CookedStats Read(Item prefab, ItemInstanceData data)
        {
            var cooking = prefab ? prefab.GetComponent<ItemCooking>() : null;
            if (!cooking)
            {
                return None;
            }

            var timesCooked = 0;
            if (data != null && data.TryGetDataEntry<IntItemData>(DataEntryKey.CookedAmount, out var cookedData) && cookedData != null)
            {
                timesCooked = cookedData.Value;
            }
            if (timesCooked == 0)
            {
                timesCooked = cooking.preCooked;
            }
            if (timesCooked <= 0)
            {
                return None;
            }

            var appliesDefaults = !cooking.ignoreDefaultCookBehavior;
            return new CookedStats(
                cooking,
                timesCooked,
                appliesDefaults && cooking.wreckWhenCooked,
                appliesDefaults,
                !cooking.ignoreDefaultPoisonBehavior);
        }

        /// <summary>
        /// Starts from the behaviour's enabled flag, then applies each rule whose trigger count has
        /// been reached, in list order. A rule that lists this exact component sets it enabled
        /// (EnableScripts) or disabled (DisableScripts), so a later rule overrides an earlier one.
        /// </summary>
        public bool IsEnabled(Behaviour behaviour)
        {
            if (!behaviour)
            {
                return false;
            }

            var enabled = behaviour.enabled;
            if (!_cooking || _timesCooked <= 0 || _cooking.additionalCookingBehaviors == null)
            {
                return enabled;
            }

            foreach (var rule in _cooking.additionalCookingBehaviors)
            {
                if (rule == null || _timesCooked < rule.cookedAmountToTrigger)
                {
                    continue;
                }

                var ruleType = rule.GetType().Name;
                var scripts = ruleType switch
                {
                    "CookingBehavior_EnableScripts" => GetMemberValue(rule, "scriptsToEnable"),
                    "CookingBehavior_DisableScripts" => GetMemberValue(rule, "scriptsToDisable"),
                    _ => null,
                } as IEnumerable;

                if (scripts == null)
                {
                    continue;
                }

                foreach (var script in scripts)
                {
                    // Compared by reference, so only that same component instance matches.
                    if (!ReferenceEquals(script, behaviour))
                    {
                        continue;
                    }

                    enabled = string.Equals(ruleType, "CookingBehavior_EnableScripts", StringComparison.Ordinal);
                    break;
                }
            }

            return enabled;
        }

        /// <summary>
        /// Cooking doubles the restoration, then takes 0.05 off for each cook from the third on,
        /// never going below zero; e.g. 0.15 cooked 4 times gives 0.3 − 0.1 = 0.2.
        /// </summary>
        public float Hunger(float restorationAmount)
        {
            if (!_applyDefaults || _timesCooked <= 0)
            {
                return restorationAmount;
            }

            var value = restorationAmount * 2f;
            for (var cookedStep = 3; cookedStep <= _timesCooked; cookedStep++)
            {
                value = Mathf.Max(value - 0.05f, 0f);
            }
            return value;
        }

        /// <summary>
        /// After one or two cooks the amount is multiplied by 1.5 with a floor of 0.1, e.g. 0.2
        /// gives 0.3 and 0 gives 0.1; three or more cooks give 0.
        /// </summary>
        public float ExtraStamina(float amount)
        {
            if (!_applyDefaults || _timesCooked <= 0)
            {
                return amount;
            }
            if (_timesCooked >= 3)
            {
                return 0f;
            }
            return Mathf.Max(0.1f, amount * 1.5f);
        }

        /// <summary>
        /// 0.1 for each cook beyond the third when both the default cook and default poison
        /// behaviours apply, e.g. 5 cooks give 0.2; otherwise 0.
        /// </summary>
        public float Poison => !_applyDefaults || !_applyPoison
            ? 0f
            : Mathf.Max(0, _timesCooked - 3) * 0.1f;
    }

    private readonly struct StatRow
    {
        public StatRow(string label, string value, StatIcon icon)
        {
            Label = label;
            Value = value;
            Icon = icon;
        }

        public string Label { get; }
        public string Value { get; }
        public StatIcon Icon { get; }
    }

    /// <summary>
    /// Only labels listed in DisplayOrder are ever returned, so a row under any other label,
    /// including a label built from a status name, is dropped from the output.
    /// </summary>
    private sealed class OrderedStatRows
    {
        internal static readonly string[] DisplayOrder =
        {
            "Weight", "Uses", "Fuel", "Health", "Hunger", "Stamina", "Cold", "Injury", "Sleepy", "Drowsy Relief", "Drowsy Crash",
            "Heat", "Curse", "Spores", "Infinite Stamina", "Speed", "Move Speed", "Climb Speed", "Duration Buffer", "Wind Walk",
            "Shield", "Poison", "Thorns", "Crab", "Web", "Arrow", "Petrify", "Fly Trap", "Sunscreen", "No Hunger", "No Poison Heal",
            "Low Gravity", "Climb", "Double Jump", "Glowing", "Numb", "Blind", "Skeleton Form", "Effect Radius", "Affects",
            "Launch Force", "Light", "Light Range", "Light Color", "Backpack Fuel", "Recovery Radius", "Gloom Safe Radius",
            "Fog Dispel",
        };

        private readonly Dictionary<string, StatRow> _rows = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Values at or below 0.001 in size are skipped, so a zero never changes a row. If a row
        /// with this label exists and its text parses with the same suffix, the values sum, e.g.
        /// "+10%" plus 20 gives "+30%"; otherwise the new value replaces the row.
        /// </summary>
        public void AddNumeric(string label, float value, StatIcon icon, string suffix)
        {
            if (Mathf.Abs(value) <= 0.001f)
            {
                return;
            }

            if (_rows.TryGetValue(label, out var existing) && TryParseNumber(existing.Value, suffix, out var existingValue))
            {
                value += existingValue;
            }

            _rows[label] = new StatRow(label, FormatSigned(value) + suffix, icon);
        }

        /// <summary>
        /// A blank label or value is ignored; otherwise this replaces whatever row had the label,
        /// numeric rows included.
        /// </summary>
        public void SetText(string label, string value, StatIcon icon)
        {
            if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            _rows[label] = new StatRow(label, value, icon);
        }

        /// <summary>
        /// The output order follows DisplayOrder, not the order in which rows were added.
        /// </summary>
        public List<StatRow> ToList()
        {
            var rows = new List<StatRow>();
            foreach (var label in DisplayOrder)
            {
                if (_rows.TryGetValue(label, out var row))
                {
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
