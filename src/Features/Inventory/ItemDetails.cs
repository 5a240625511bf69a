/*
 * Builds an item-information side panel and caches it per item, reading most item data by
 * reflection so that a missing member yields null or 0 instead of an error. BuildPanel adds rows
 * in a fixed order: name, category, type, effects, use prompt, selected item members, prefab, and
 * then selected UI-data members. Effects come from the item's actions and the afflictions they
 * apply. AddRow drops repeated names case-insensitively and counts rows past the cap, which are
 * summarized in a final "More Attributes" row. The static cache is cleared whenever
 * InventoryState.Version changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TelvaRen.Core;
using TelvaRen.Features.Game;
using UnityEngine;

namespace TelvaRen.Features.Inventory
{
    internal static class ItemDetails
    {
        /// <summary>
        /// Maps each item instance to its built panel; entries are only valid for the version held
        /// in _panelCacheVersion.
        /// </summary>
        private static readonly Dictionary<Item, MenuSidePanel> PanelCache = new Dictionary<Item, MenuSidePanel>();
        /// <summary>
        /// Starts at -1 so the first BuildPanel call sees a mismatch and clears the cache, unless
        /// Version itself is -1.
        /// </summary>
        private static int _panelCacheVersion = -1;

        /// <summary>
        /// AddRow stops at 23 rows, leaving the 24th slot for the "More Attributes" summary row.
        /// </summary>
        private const int MaxPanelRows = 24;
        /// <summary>
        /// IgnoreCase lets "carryWeight" and "CarryWeight" resolve to the same member, and
        /// NonPublic allows private fields to be read.
        /// </summary>
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;

        private static readonly string[] KnownItemMembers =
        {
            "itemID", "CarryWeight", "carryWeight", "mass", "totalUses",
            "itemTags", "canUseOnFriend", "showUseProgress", "blockInteraction",
            "offsetLuggageSpawn", "throwForceMultiplier", "packLayer",
            "centerOfMass"
        };

        private static readonly string[] KnownUiMembers =
        {
            "itemName", "icon", "altIcon", "hasAltIcon", "hasColorBlindIcon",
            "hasMainInteract", "mainInteractPrompt", "hasSecondInteract",
            "secondaryInteractPrompt", "hasScrollingInteract", "scrollInteractPrompt",
            "canDrop", "canPocket", "canBackpack", "canThrow", "isShootable",
            "hideFuel", "iconPositionOffset", "iconRotationOffset", "iconScaleOffset"
        };

        public static MenuSidePanel BuildPanel(Item item)
        {
            // A null or destroyed item returns null, so callers must handle a missing panel.
            if (!item) return null;

            // A version change discards every cached panel, so the next request for any item
            // rebuilds from current data.
            if (_panelCacheVersion != InventoryState.Version)
            {
                PanelCache.Clear();
                _panelCacheVersion = InventoryState.Version;
            }

            MenuSidePanel cached;
            // The same panel instance is returned on each hit until the version changes.
            if (PanelCache.TryGetValue(item, out cached))
                return cached;

            Texture texture = GetPreviewTexture(item);
            List<InfoFeature> rows = new List<InfoFeature>();
            // Case-insensitive, so "Mass" and "mass" collapse into one row; the first row added
            // keeps the name, which is why the order of the calls below matters.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int hiddenCount = 0;

            AddRow(rows, seen, "Name", GameActions.GetItemName(item), ref hiddenCount);
            AddRow(rows, seen, "Category", InventoryState.GetItemGroupName(item), ref hiddenCount);
            AddRow(rows, seen, "Type", item.GetType().Name, ref hiddenCount);
            AddEffectRows(rows, seen, item, ref hiddenCount);
            AddRow(rows, seen, "Use", GetUsePrompt(item), ref hiddenCount);

            // Names resolve case-insensitively through reflection, and each label is reformatted,
            // e.g. "CarryWeight" becomes "Carry Weight".
            AddKnownMembers(rows, seen, item, string.Empty, new[] { "itemID", "CarryWeight", "mass", "totalUses", "itemTags" }, ref hiddenCount);

            AddRow(rows, seen, "Prefab", item.name, ref hiddenCount);

            // Runs only while a regular row can still be added; when the panel is already full, UI
            // members are skipped entirely and are not counted in hiddenCount.
            if (rows.Count < MaxPanelRows - 1)
            {
                object uiData = GetMemberValue(item, "UIData");
                // The prefix flows into the label: "UI canDrop" is formatted as "UI can Drop". A
                // missing UIData gives null, which AddKnownMembers ignores.
                AddKnownMembers(rows, seen, uiData, "UI ", new[] { "canDrop", "canPocket", "canBackpack", "canThrow" }, ref hiddenCount);
            }

            // If five unique rows overflowed the cap, this adds "More Attributes" with the value
            // "+5". AddRow never exceeds 23 rows, so there is always room here.
            if (hiddenCount > 0 && rows.Count < MaxPanelRows)
                rows.Add(new InfoFeature("More Attributes", "+" + hiddenCount.ToString(CultureInfo.InvariantCulture), string.Empty));

            MenuSidePanel built = new MenuSidePanel(
                "ITEM INFORMATION",
                GameActions.GetItemName(item),
                rows,
                texture,
                null,
                false,
                true,
                true,
                null,
                null);

            // A panel is cached even when the texture lookup returned null.
            PanelCache[item] = built;
            return built;
        }

        /// <summary>
        /// An effect's label and value, gathered into a list first so that an empty list can become
        /// a single "None" row.
        /// </summary>
        private readonly struct ItemEffectInfo
        {
            public readonly string Name;
            public readonly string Value;

            public ItemEffectInfo(string name, string value)
            {
                Name = name;
                Value = value;
            }
        }

        /// <summary>
        /// Effects pass through AddRow, so two effects with the same label, such as two "Bonus
        /// Stamina" entries, keep only the first.
        /// </summary>
        private static void AddEffectRows(List<InfoFeature> rows, HashSet<string> seen, Item item, ref int hiddenCount)
        {
            List<ItemEffectInfo> effects = BuildEffects(item);
            if (effects.Count == 0)
            {
                AddRow(rows, seen, "Effects", "None", ref hiddenCount);
                return;
            }

            for (int i = 0; i < effects.Count; i++)
                AddRow(rows, seen, effects[i].Name, effects[i].Value, ref hiddenCount);
        }

        /// <summary>
        /// Accepts any enumerable "itemActions" member; if it is missing or not enumerable, the
        /// list is empty.
        /// </summary>
        private static List<ItemEffectInfo> BuildEffects(Item item)
        {
            List<ItemEffectInfo> effects = new List<ItemEffectInfo>();
            IEnumerable actions = GetMemberValue(item, "itemActions") as IEnumerable;
            if (actions == null)
                return effects;

            foreach (object action in actions)
                AddActionEffects(effects, action);

            return effects;
        }

        /// <summary>
        /// Dispatches on the runtime type's simple name; type names not listed add nothing.
        /// Example: an Action_RestoreHunger with restorationAmount 0.4 adds "Hunger" with "+0.4".
        /// </summary>
        private static void AddActionEffects(List<ItemEffectInfo> effects, object action)
        {
            if (action == null)
                return;

            string actionType = action.GetType().Name;
            switch (actionType)
            {
                case "Action_RestoreHunger":
                    AddEffect(effects, "Hunger", FormatSigned(GetFloat(action, "restorationAmount")));
                    break;
                case "Action_GiveExtraStamina":
                    AddEffect(effects, "Bonus Stamina", FormatSigned(GetFloat(action, "amount")));
                    break;
                case "Action_ApplyInfiniteStamina":
                    // buffTime 5 gives "5.0s ∞", and a zero buffTime gives "- ∞".
                    AddEffect(effects, "Infinite Stamina", FormatDuration(GetFloat(action, "buffTime")) + " ∞");
                    // Drowsiness is listed only when it is above 0.001.
                    AddPositiveEffect(effects, "Drowsy", GetFloat(action, "drowsyAmount"));
                    break;
                case "Action_ModifyStatus":
                    // The label comes from statusType's ToString split into words; a null status
                    // is labelled "Status".
                    AddEffect(effects, FormatStatusName(GetMemberValue(action, "statusType")), FormatSigned(GetFloat(action, "changeAmount")));
                    break;
                case "Action_ClearAllStatus":
                    AddEffect(effects, "Clear Status", "All");
                    break;
                case "Action_RandomMushroomEffect":
                    AddEffect(effects, "Random Effect", "Mushroom");
                    break;
                case "Action_MoraleBoost":
                    AddEffect(effects, "Morale", "Boost");
                    break;
                case "Action_ApplySuperJump":
                    AddEffect(effects, "Jump", "Boost");
                    break;
                case "Action_ApplyAntigrav":
                    AddEffect(effects, "Low Gravity", "Boost");
                    break;
                case "Action_ApplyAffliction":
                case "Action_ApplyMassAffliction":
                    // Both action types share this path: the main affliction first, then each
                    // entry of extraAfflictions if it is enumerable.
                    AddAfflictionEffects(effects, GetMemberValue(action, "affliction"));
                    IEnumerable extras = GetMemberValue(action, "extraAfflictions") as IEnumerable;
                    if (extras != null)
                    {
                        foreach (object affliction in extras)
                            AddAfflictionEffects(effects, affliction);
                    }
                    break;
            }
        }

        /// <summary>
        /// Loops instead of recursing. Only Affliction_InfiniteStamina continues, by replacing the
        /// affliction with its drowsyAffliction. Every other case returns after one step, and a
        /// null affliction ends the chain.
        /// </summary>
        private static void AddAfflictionEffects(List<ItemEffectInfo> effects, object affliction)
        {
            while (true)
            {
                if (affliction == null)
                    return;

                string afflictionType = affliction.GetType().Name;
                // Read before the switch; a missing totalTime is 0, which formats as "-" or as an
                // empty suffix.
                float duration = GetFloat(affliction, "totalTime");
                switch (afflictionType)
                {
                    case "Affliction_AddBonusStamina":
                        // staminaAmount 0.5 with totalTime 10 gives "+0.5 / 10.0s"; with totalTime
                        // 0 it gives just "+0.5".
                        AddEffect(effects, "Bonus Stamina", FormatSigned(GetFloat(affliction, "staminaAmount")) + FormatDurationSuffix(duration));
                        return;
                    case "Affliction_ClimbingChalk":
                        AddTimedMultiplier(effects, "Climb", duration, GetFloat(affliction, "climbStaminaMultiplier"));
                        return;
                    case "Affliction_AdjustStatus":
                    case "Affliction_AdjustStatusOverTime":
                        AddEffect(effects, FormatStatusName(GetMemberValue(affliction, "statusType")), FormatSigned(GetFloat(affliction, "statusAmount")) + FormatDurationSuffix(duration));
                        return;
                    case "Affliction_NoHunger":
                        AddEffect(effects, "No Hunger", FormatDuration(duration));
                        return;
                    case "Affliction_LowGravity":
                        AddEffect(effects, "Low Gravity", FormatDuration(duration));
                        return;
                    case "Affliction_Invincibility":
                        AddEffect(effects, "Invincibility", FormatDuration(duration));
                        return;
                    case "Affliction_Sunscreen":
                        AddEffect(effects, "Sunscreen", FormatDuration(duration));
                        return;
                    case "Affliction_Numb":
                    case "Affliction_Blind":
                        // The prefix is stripped for the label, e.g. "Affliction_Numb" becomes
                        // "Numb".
                        AddEffect(effects, FormatAfflictionName(afflictionType), FormatDuration(duration));
                        return;
                    case "Affliction_FasterBoi":
                        // Each multiplier gets its own row; near-zero multipliers are dropped, and
                        // a multiplier of about 1 shows only the duration.
                        AddTimedMultiplier(effects, "Run", duration, GetFloat(affliction, "moveSpeedMod"));
                        AddTimedMultiplier(effects, "Climb", duration, GetFloat(affliction, "climbSpeedMod"));
                        AddPositiveEffect(effects, "Drowsy", GetFloat(affliction, "drowsyOnEnd"));
                        return;
                    case "Affliction_InfiniteStamina":
                        AddEffect(effects, "Infinite Stamina", FormatDuration(duration) + " ∞");
                        // No return here: the loop goes round again with the drowsy affliction,
                        // which is usually handled by a later case or ends on null.
                        affliction = GetMemberValue(affliction, "drowsyAffliction");
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// A multiplier within 0.001 of zero adds nothing. Otherwise 8 seconds at 1.5 gives "8.0s
        /// x1.5", and 8 seconds at 1.0 gives "8.0s".
        /// </summary>
        private static void AddTimedMultiplier(List<ItemEffectInfo> effects, string name, float duration, float multiplier)
        {
            if (Mathf.Abs(multiplier) <= 0.001f)
                return;

            string value = FormatDuration(duration);
            if (!Mathf.Approximately(multiplier, 1f))
                value += " x" + multiplier.ToString("F1", CultureInfo.InvariantCulture);
            AddEffect(effects, name, value);
        }

        /// <summary>
        /// Only amounts strictly above 0.001 are shown, so negative or zero amounts produce no row.
        /// </summary>
        private static void AddPositiveEffect(List<ItemEffectInfo> effects, string name, float amount)
        {
            if (amount <= 0.001f)
                return;
            AddEffect(effects, name, FormatSigned(amount));
        }

        /// <summary>
        /// Effects without a name are dropped, and an empty value is shown as "-".
        /// </summary>
        private static void AddEffect(List<ItemEffectInfo> effects, string name, string value)
        {
            if (string.IsNullOrEmpty(name))
                return;
            if (string.IsNullOrEmpty(value))
                value = "-";
            effects.Add(new ItemEffectInfo(name, value));
        }

        /// <summary>
        /// Reading from a null UIData yields null prompts, so the result is "-". Whitespace-only
        /// prompts count as missing, and two present prompts are joined as "A / B".
        /// </summary>
        private static string GetUsePrompt(Item item)
        {
            object ui = GetMemberValue(item, "UIData");
            string main = GetMemberValue(ui, "mainInteractPrompt") as string;
            string secondary = GetMemberValue(ui, "secondaryInteractPrompt") as string;

            if (!string.IsNullOrWhiteSpace(main) && !string.IsNullOrWhiteSpace(secondary))
                return main + " / " + secondary;
            if (!string.IsNullOrWhiteSpace(main))
                return main;
            return string.IsNullOrWhiteSpace(secondary) ? "-" : secondary;
        }

        /// <summary>
        /// A missing or null member gives 0. Float, double and int are unboxed directly, and other
        /// values go through Convert with the invariant culture; a failed conversion, such as a
        /// non-numeric string, also gives 0.
        /// </summary>
        private static float GetFloat(object target, string name)
        {
            object value = GetMemberValue(target, name);
            if (value == null)
                return 0f;
            if (value is float f) return f;
            if (value is double d) return (float)d;
            if (value is int i) return i;
            try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); }
            catch { return 0f; }
        }

        /// <summary>
        /// Values within ±0.001 print "0", positive values get a "+", and negative values keep
        /// their own sign: 3 becomes "+3.0" and -2 becomes "-2.0".
        /// </summary>
        private static string FormatSigned(float value)
        {
            if (Mathf.Abs(value) <= 0.001f)
                return "0";
            return (value > 0f ? "+" : string.Empty) + value.ToString("F1", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Zero, negative or tiny durations print "-", and 12 prints "12.0s".
        /// </summary>
        private static string FormatDuration(float seconds)
        {
            if (seconds <= 0.001f)
                return "-";
            return seconds.ToString("F1", CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// Gives " / 12.0s" for 12 seconds, and an empty string whenever FormatDuration would
        /// return "-".
        /// </summary>
        private static string FormatDurationSuffix(float seconds)
        {
            string formatted = FormatDuration(seconds);
            return formatted == "-" ? string.Empty : " / " + formatted;
        }

        private static string FormatStatusName(object status)
        {
            if (status == null)
                return "Status";
            string value = status.ToString();
            return string.IsNullOrEmpty(value) ? "Status" : FormatMemberName(value);
        }

        /// <summary>
        /// The prefix is stripped with an ordinal comparison before formatting; an empty type name
        /// falls back to "Effect".
        /// </summary>
        private static string FormatAfflictionName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return "Effect";
            if (typeName.StartsWith("Affliction_", StringComparison.Ordinal))
                typeName = typeName.Substring("Affliction_".Length);
            return FormatMemberName(typeName);
        }

        /// <summary>
        /// A row is added only for names that resolve to a field or property. A member that
        /// resolves but holds null still gets a row showing "-".
        /// </summary>
        private static void AddKnownMembers(List<InfoFeature> rows, HashSet<string> seen, object target, string prefix, string[] names, ref int hiddenCount)
        {
            if (target == null || names == null) return;

            for (int i = 0; i < names.Length; i++)
            {
                object val;
                if (!TryGetMemberValue(target, names[i], out val))
                    continue;
                AddRow(rows, seen, FormatMemberName(prefix + names[i]), FormatValue(val), ref hiddenCount);
            }
        }

        /// <summary>
        /// Lists every instance field and property that passes the skip and displayable checks,
        /// sorted case-insensitively by name. Indexers and members whose getters throw are skipped,
        /// not propagated.
        /// </summary>
        private static void AddSimpleMembers(List<InfoFeature> rows, HashSet<string> seen, object target, string prefix, ref int hiddenCount)
        {
            if (target == null) return;

            MemberInfo[] members = target.GetType().GetMembers(MemberFlags);
            Array.Sort(members, (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            for (int i = 0; i < members.Length; i++)
            {
                MemberInfo member = members[i];
                if (member.MemberType != MemberTypes.Field && member.MemberType != MemberTypes.Property) continue;
                if (ShouldSkipMember(member)) continue;

                object val;
                try
                {
                    if (member is FieldInfo fi) val = fi.GetValue(target);
                    else if (member is PropertyInfo pi)
                    {
                        if (pi.GetIndexParameters().Length != 0) continue;
                        val = pi.GetValue(target, null);
                    }
                    else continue;
                }
                catch { continue; }

                // Values such as dictionaries or arbitrary objects are left out; null is kept and
                // shows as "-".
                if (!IsDisplayable(val)) continue;
                AddRow(rows, seen, FormatMemberName(prefix + member.Name), FormatValue(val), ref hiddenCount);
            }
        }

        /// <summary>
        /// Also rejects an empty name before doing any reflection.
        /// </summary>
        private static bool TryGetMemberValue(object target, string name, out object value)
        {
            value = null;
            if (target == null || string.IsNullOrEmpty(name))
                return false;
            return TryReadMember(target, name, out value);
        }

        /// <summary>
        /// Ignores the success flag, so a missing member and a null-valued member both return null.
        /// A null target is accepted, which lets callers chain lookups such as reading prompts from
        /// an absent UIData.
        /// </summary>
        private static object GetMemberValue(object target, string name)
        {
            TryReadMember(target, name, out object value);
            return value;
        }

        /// <summary>
        /// Fields are searched through the whole base chain before properties, so a base-class
        /// field beats a derived property with the same name. Indexed properties are rejected.
        /// Getter exceptions are not caught here.
        /// </summary>
        private static bool TryReadMember(object target, string name, out object value)
        {
            value = null;
            if (target == null)
                return false;

            FieldInfo field = FindField(target.GetType(), name);
            if (field != null)
            {
                value = field.GetValue(target);
                return true;
            }

            PropertyInfo property = FindProperty(target.GetType(), name);
            if (property == null || property.GetIndexParameters().Length != 0)
                return false;

            value = property.GetValue(target, null);
            return true;
        }

        /// <summary>
        /// Walks base types because GetField with these flags does not return private fields
        /// declared on base classes.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            while (type != null)
            {
                FieldInfo field = type.GetField(name, MemberFlags);
                if (field != null)
                    return field;
                type = type.BaseType;
            }
            return null;
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            while (type != null)
            {
                PropertyInfo property = type.GetProperty(name, MemberFlags);
                if (property != null)
                    return property;
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Checks run in order: empty names are dropped, then repeated names, even when the panel
        /// is full, so repeats never count as hidden. Only a new unique name arriving at 23 rows
        /// increments hiddenCount.
        /// </summary>
        private static void AddRow(List<InfoFeature> rows, HashSet<string> seen, string name, string value, ref int hiddenCount)
        {
            if (string.IsNullOrEmpty(name))
                return;

            if (!seen.Add(name))
                return;

            if (rows.Count >= MaxPanelRows - 1)
            {
                hiddenCount++;
                return;
            }

            rows.Add(new InfoFeature(name, string.IsNullOrEmpty(value) ? "-" : value, string.Empty));
        }

        /// <summary>
        /// Skips compiler-generated names beginning with "&lt;", any name beginning with "On"
        /// (matched ordinally), the two named members, and members whose type is a delegate.
        /// </summary>
        private static bool ShouldSkipMember(MemberInfo member)
        {
            string n = member.Name;
            if (string.IsNullOrEmpty(n)) return true;
            if (n.StartsWith("<", StringComparison.Ordinal)) return true;
            if (n.StartsWith("On", StringComparison.Ordinal)) return true;
            if (n == "mpb" || n == "destroyCancellationToken") return true;

            Type memberType = GetMemberType(member);
            return typeof(Delegate).IsAssignableFrom(memberType);
        }

        private static Type GetMemberType(MemberInfo member)
            => member is FieldInfo f ? f.FieldType : member is PropertyInfo p ? p.PropertyType : typeof(object);

        /// <summary>
        /// Null counts as displayable. Dictionaries are excluded even though they are enumerable.
        /// </summary>
        private static bool IsDisplayable(object value)
        {
            if (value == null) return true;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return true;
            if (value is string || value is Vector2 || value is Vector3 || value is Vector4 || value is Color || value is UnityEngine.Object || value is Array)
                return true;
            return value is IEnumerable e && !(e is IDictionary);
        }

        /// <summary>
        /// Checks run in order, so strings are caught before the general IEnumerable case and
        /// textures before the UnityEngine.Object case. Floats print two decimals, e.g. 1.5 becomes
        /// "1.50", and booleans print "Yes" or "No".
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value == null) return "-";
            if (value is string s) return string.IsNullOrEmpty(s) ? "-" : s;
            if (value is bool b) return b ? "Yes" : "No";
            if (value is float f) return f.ToString("F2", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("F2", CultureInfo.InvariantCulture);
            if (value is Vector2 v2) return v2.x.ToString("F2", CultureInfo.InvariantCulture) + ", " + v2.y.ToString("F2", CultureInfo.InvariantCulture);
            if (value is Vector3 v3) return v3.x.ToString("F2", CultureInfo.InvariantCulture) + ", " + v3.y.ToString("F2", CultureInfo.InvariantCulture) + ", " + v3.z.ToString("F2", CultureInfo.InvariantCulture);
            if (value is Vector4 v4) return v4.x.ToString("F2", CultureInfo.InvariantCulture) + ", " + v4.y.ToString("F2", CultureInfo.InvariantCulture) + ", " + v4.z.ToString("F2", CultureInfo.InvariantCulture) + ", " + v4.w.ToString("F2", CultureInfo.InvariantCulture);
            // Hex in RGBA order with a leading "#".
            if (value is Color col) return "#" + UnityEngine.ColorUtility.ToHtmlStringRGBA(col);
            if (value is Texture tex) return tex.name;
            // A destroyed Unity object shows "-" instead of its name.
            if (value is UnityEngine.Object uo) return uo ? uo.name : "-";
            // For example, an array of three strings shows "3 String".
            if (value is Array arr) return arr.Length.ToString(CultureInfo.InvariantCulture) + " " + GetFriendlyTypeName(value.GetType().GetElementType());
            if (value is IEnumerable enumerable) return CountEnumerable(enumerable).ToString(CultureInfo.InvariantCulture) + " entries";
            if (value is IFormattable fm) return fm.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>
        /// Enumerates the whole sequence, so very large or endless sequences cost accordingly.
        /// </summary>
        private static int CountEnumerable(IEnumerable enumerable)
            => enumerable.Cast<object>().Count();

        /// <summary>
        /// Removes underscores, then inserts a space before each uppercase letter that follows a
        /// non-uppercase character, and capitalizes the first letter. For example, "itemID" becomes
        /// "Item ID" and "throwForceMultiplier" becomes "Throw Force Multiplier".
        /// </summary>
        private static string FormatMemberName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            name = name.Replace("_", string.Empty);
            // An empty result makes AddRow drop the row.
            if (name.StartsWith("kBackingField", StringComparison.OrdinalIgnoreCase)) return string.Empty;

            List<char> chars = new List<char>(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (i > 0 && char.IsUpper(ch) && !char.IsUpper(name[i - 1]) && name[i - 1] != ' ')
                    chars.Add(' ');

                chars.Add(ch);
            }

            string formatted = new string(chars.ToArray()).Trim();
            // If trimming leaves nothing, the underscore-stripped name is returned unchanged.
            return formatted.Length == 0 ? name : char.ToUpperInvariant(formatted[0]) + formatted.Substring(1);
        }

        /// <summary>
        /// A null element type falls back to "items".
        /// </summary>
        private static string GetFriendlyTypeName(Type type)
            => type?.Name ?? "items";

        /// <summary>
        /// Tries the UI icon, then the alternate icon, then the main renderer or the first child
        /// renderer (inactive ones included) and its shared material's main texture. Returns null
        /// if none of these is found.
        /// </summary>
        private static Texture GetPreviewTexture(Item item)
        {
            object ui = GetMemberValue(item, "UIData");
            if (TryTexture(ui, "icon", out Texture t) || TryTexture(ui, "altIcon", out t))
                return t;

            Renderer renderer = item.mainRenderer;
            if (!renderer)
                renderer = item.GetComponentInChildren<Renderer>(true);
            if (renderer && renderer.sharedMaterial && renderer.sharedMaterial.mainTexture)
                return renderer.sharedMaterial.mainTexture;
            return null;
        }

        /// <summary>
        /// The as cast gives null for a missing or non-Texture member; the object cast tests for a
        /// true null, and the bool test also rejects destroyed textures.
        /// </summary>
        private static bool TryTexture(object target, string memberName, out Texture texture)
        {
            texture = null;
            Texture value = GetMemberValue(target, memberName) as Texture;
            if ((object)value == null || !value)
                return false;
            texture = value;
            return true;
        }
    }
}
