/*
 * Holds the reflection readers and text formatters used by the stat builders. GetMemberValue finds
 * a field or property, static or instance, by name on a type or any base type, ignoring case, and
 * turns every failure into null; GetFloat and the bool readers build on it, so a missing member
 * reads as 0 or false. Status values are handled as plain objects: GetStatusIndex converts them to
 * the enum integer, and GetStatusIcon and GetStatusLabel map that to an icon and a label, falling
 * back to the name text. FormatSigned and TryParseNumber are a pair, since OrderedStatRows writes
 * values with one and reads them back with the other to sum rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using BF = System.Reflection.BindingFlags;

namespace TelvaRen.Features.Inventory;

public partial class HeldItemStats
{
    /// <summary>
    /// Floats, doubles and ints are read directly, and other values go through Convert.ToSingle.
    /// Null or an unconvertible value gives 0, so "abc" gives 0 while a bool gives 1 or 0.
    /// </summary>
    private static float GetFloat(object target, string name)
    {
        var value = GetMemberValue(target, name);
        if (value == null)
        {
            return 0f;
        }
        if (value is float floatValue)
        {
            return floatValue;
        }
        if (value is double doubleValue)
        {
            return (float)doubleValue;
        }
        if (value is int intValue)
        {
            return intValue;
        }
        try
        {
            return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Returns true only when the member exists and holds a bool, which lets a caller tell a
    /// missing flag from false, as the excludeCurse checks do.
    /// </summary>
    private static bool TryGetBool(object target, string name, out bool value)
    {
        value = false;
        if (GetMemberValue(target, name) is bool boolValue)
        {
            value = boolValue;
            return true;
        }
        return false;
    }

    private static bool GetBool(object target, string name)
    {
        return TryGetBool(target, name, out var value) && value;
    }

    /// <summary>
    /// False when there is no local character or it has no data.
    /// </summary>
    private static bool IsLocalSkeleton()
    {
        var character = Character.localCharacter;
        return character && character.data != null && character.data.isSkeleton;
    }

    /// <summary>
    /// Positive values get "+", negative values keep their own "-", and zero gets no sign. Values
    /// within 0.05 of a whole number print as integers: 12.97 gives "+13", 12.5 gives "+12.5" and
    /// -0.3 gives "-0.3".
    /// </summary>
    private static string FormatSigned(float value)
    {
        var sign = value > 0f ? "+" : string.Empty;
        var rounded = Mathf.Round(value);
        return Mathf.Abs(value - rounded) < 0.05f
            ? sign + rounded.ToString("F0", CultureInfo.InvariantCulture)
            : sign + value.ToString("F1", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// e.g. 8 gives "8.0 sec", or "8.0sec" without the space; 0.001 or less gives "-".
    /// </summary>
    private static string FormatDuration(float seconds, bool includeSpace = true)
    {
        if (seconds <= 0.001f)
        {
            return "-";
        }
        return seconds.ToString("F1", CultureInfo.InvariantCulture) + (includeSpace ? " sec" : "sec");
    }

    /// <summary>
    /// e.g. "Affliction_NoHunger" gives "No Hunger"; null or empty gives "Effect".
    /// </summary>
    private static string FormatAfflictionName(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            return "Effect";
        }
        if (typeName.StartsWith("Affliction_", StringComparison.Ordinal))
        {
            typeName = typeName.Substring("Affliction_".Length);
        }
        return FormatMemberName(typeName);
    }

    /// <summary>
    /// Strips "Action_" and splits the words like FormatAfflictionName, but returns an empty string
    /// for empty input.
    /// </summary>
    private static string FormatActionName(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            return string.Empty;
        }
        if (typeName.StartsWith("Action_", StringComparison.Ordinal))
        {
            typeName = typeName.Substring("Action_".Length);
        }
        return FormatMemberName(typeName);
    }

    /// <summary>
    /// Reverses FormatSigned. The text must end with the exact suffix, which is removed, then
    /// spaces and a leading '+' are stripped and the rest is parsed in the invariant culture.
    /// "+12.5%" with "%" gives 12.5, but "+1%/sec" with "%" fails; an empty suffix skips the suffix
    /// check.
    /// </summary>
    private static bool TryParseNumber(string text, string suffix, out float value)
    {
        value = 0f;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(suffix) && !text.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(suffix))
        {
            text = text.Substring(0, text.Length - suffix.Length);
        }
        text = text.Trim().TrimStart('+');
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Maps by enum integer first. An unmatched index, such as -1 for an unconvertible value, falls
    /// back to the lowercased name text, and an unknown name gets Action.
    /// </summary>
    private static StatIcon GetStatusIcon(object status)
    {
        var index = GetStatusIndex(status);
        return index switch
        {
            (int)CharacterAfflictions.STATUSTYPE.Injury => StatIcon.Injury,
            (int)CharacterAfflictions.STATUSTYPE.Hunger => StatIcon.Hunger,
            (int)CharacterAfflictions.STATUSTYPE.Cold => StatIcon.Cold,
            (int)CharacterAfflictions.STATUSTYPE.Poison => StatIcon.Poison,
            (int)CharacterAfflictions.STATUSTYPE.Crab => StatIcon.Crab,
            (int)CharacterAfflictions.STATUSTYPE.Curse => StatIcon.Curse,
            (int)CharacterAfflictions.STATUSTYPE.Drowsy => StatIcon.Sleepy,
            (int)CharacterAfflictions.STATUSTYPE.Weight => StatIcon.Weight,
            (int)CharacterAfflictions.STATUSTYPE.Hot => StatIcon.Heat,
            (int)CharacterAfflictions.STATUSTYPE.Thorns => StatIcon.Thorns,
            (int)CharacterAfflictions.STATUSTYPE.Spores => StatIcon.Spores,
            (int)CharacterAfflictions.STATUSTYPE.Web => StatIcon.Web,
            (int)CharacterAfflictions.STATUSTYPE.Arrow => StatIcon.Arrow,
            (int)CharacterAfflictions.STATUSTYPE.Petrify => StatIcon.Petrify,
            (int)CharacterAfflictions.STATUSTYPE.Yeti => StatIcon.FlyTrap,
            _ => GetStatusName(status).ToLowerInvariant() switch
            {
                "injury" => StatIcon.Injury,
                "hunger" => StatIcon.Hunger,
                "cold" => StatIcon.Cold,
                "poison" => StatIcon.Poison,
                "crab" => StatIcon.Crab,
                "curse" => StatIcon.Curse,
                "sleepy" or "drowsy" => StatIcon.Sleepy,
                "weight" => StatIcon.Weight,
                "heat" or "hot" => StatIcon.Heat,
                "thorns" => StatIcon.Thorns,
                "spores" => StatIcon.Spores,
                "web" => StatIcon.Web,
                "arrow" => StatIcon.Arrow,
                "petrify" => StatIcon.Petrify,
                "flytrap" => StatIcon.FlyTrap,
                _ => StatIcon.Action,
            },
        };
    }

    /// <summary>
    /// A status icon gives the fixed label. Otherwise the label comes from the status name, unless
    /// the name is empty or purely numeric (an undefined enum value prints as its number), in which
    /// case it is "Status".
    /// </summary>
    private static string GetStatusLabel(object status, StatIcon icon)
    {
        var exactLabel = icon switch
        {
            StatIcon.Injury => "Injury",
            StatIcon.Hunger => "Hunger",
            StatIcon.Cold => "Cold",
            StatIcon.Poison => "Poison",
            StatIcon.Crab => "Crab",
            StatIcon.Curse => "Curse",
            StatIcon.Sleepy => "Sleepy",
            StatIcon.Weight => "Weight",
            StatIcon.Heat => "Heat",
            StatIcon.Thorns => "Thorns",
            StatIcon.Spores => "Spores",
            StatIcon.Web => "Web",
            StatIcon.Arrow => "Arrow",
            StatIcon.Petrify => "Petrify",
            StatIcon.FlyTrap => "Fly Trap",
            _ => null,
        };
        if (exactLabel != null)
        {
            return exactLabel;
        }

        var name = GetStatusName(status);
        return !string.IsNullOrEmpty(name) && !int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            ? FormatMemberName(name)
            : "Status";
    }

    private static string GetStatusName(object status)
    {
        return status?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Returns -1 for null or an unconvertible value; AddClearedStatusRows ignores negative
    /// indices.
    /// </summary>
    private static int GetStatusIndex(object status)
    {
        if (status == null)
        {
            return -1;
        }
        try
        {
            return Convert.ToInt32(status, CultureInfo.InvariantCulture);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Removes underscores, puts a space before each capital that follows a non-capital, and
    /// capitalises the first letter. Runs of capitals stay joined: "move_speedMod" gives "Movespeed
    /// Mod", and "HPRegen" stays "HPRegen".
    /// </summary>
    private static string FormatMemberName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }
        name = name.Replace("_", string.Empty);
        // A name that starts with "kBackingField" once its underscores are gone gives an empty
        // string.
        if (name.StartsWith("kBackingField", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var chars = new List<char>(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var current = name[i];
            if (i > 0 && char.IsUpper(current) && !char.IsUpper(name[i - 1]) && name[i - 1] != ' ')
            {
                chars.Add(' ');
            }
            chars.Add(current);
        }

        var result = new string(chars.ToArray()).Trim();
        // The result is empty only when the name trimmed to nothing, and then the underscore-free
        // name is returned.
        return result.Length == 0 ? name : char.ToUpperInvariant(result[0]) + result.Substring(1);
    }

    /// <summary>
    /// A Type target reads a static member; any other target reads through its runtime type.
    /// Indexed properties are ignored, and any reflection exception gives null.
    /// </summary>
    private static object GetMemberValue(object target, string name)
    {
        if (target == null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        try
        {
            var type = target as Type ?? target.GetType();
            var instance = target is Type ? null : target;
            var member = FindMember(type, name);
            if (member is FieldInfo field)
            {
                return field.GetValue(instance);
            }
            if (member is PropertyInfo property && property.GetIndexParameters().Length == 0)
            {
                return property.GetValue(instance, null);
            }
        }
        catch
        {
            return null;
        }
        return null;
    }

    private static MemberInfo FindMember(Type type, string name)
    {
        while (type != null)
        {
            // At each level fields are tried before properties. ReflectionFlags includes
            // IgnoreCase, so "CarryWeight" also matches a field named carryWeight. Walking
            // BaseType by hand finds private members of base classes, which GetField does not
            // return from a derived type.
            var member = (MemberInfo)type.GetField(name, ReflectionFlags | BindingFlags.Static) ?? type.GetProperty(name, ReflectionFlags | BindingFlags.Static);
            if (member != null)
            {
                return member;
            }
            type = type.BaseType;
        }
        return null;
    }

}
