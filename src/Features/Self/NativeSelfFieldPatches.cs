/*
 * Supplies Harmony transpiler building blocks for patching the game's own methods. Iterator
 * returns MoveNext of the single nested type, searched at every depth, whose name starts with a
 * prefix built from a method and a local-function name. It throws when there is no such type or
 * more than one. ReplaceRead turns every read of a field into a call. DrainDelta inserts an
 * adjustment after the first Time.deltaTime read. Both check how many matches they found and throw
 * on a mismatch, so a changed target fails the patch instead of running unpatched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self;

/// <summary>
/// Transpiler helpers for native methods whose targets live under
/// compiler-generated local-function names. Every lookup fails loudly when the
/// name vanishes so a game update cannot silently disable one option.
/// </summary>
internal static class NativeSelfFieldPatches
{
    /// <summary>
    /// The search covers every nesting level, so a match inside another nested type still counts.
    /// The prefix is matched ordinally and ends at the '|', so any text after it is ignored.
    /// </summary>
    internal static MethodBase Iterator(Type owner, string method, string localFunction)
    {
        var prefix = $"<<{method}>g__{localFunction}|";
        MethodBase? target = null;
        foreach (var nested in NestedTypes(owner))
        {
            if (!nested.Name.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            if (target is not null)
                throw new AmbiguousMatchException($"Native iterator: {prefix}");
            target = AccessTools.Method(nested, "MoveNext");
        }

        return target ?? throw new MissingMethodException($"Native iterator: {prefix}");
    }

    private static IEnumerable<Type> NestedTypes(Type owner)
    {
        foreach (var nested in owner.GetNestedTypes(AccessTools.all))
        {
            yield return nested;
            foreach (var deeper in NestedTypes(nested))
                yield return deeper;
        }
    }

    /// <summary>
    /// The load is replaced by a Call to the replacement. The replacement must therefore take
    /// whatever the load would have consumed, which is the object for an instance field, and return
    /// the field's value.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ReplaceRead(
        IEnumerable<CodeInstruction> instructions,
        FieldInfo field,
        MethodInfo replacement,
        int expected = 1)
    {
        if (field == null || replacement == null)
            throw new MissingMemberException("Native field or replacement method was not found.");
        var code = new List<CodeInstruction>(instructions);
        var matches = code.Count(instruction => instruction.LoadsField(field));
        if (matches != expected)
            throw new InvalidOperationException($"Native field read changed: {field?.DeclaringType?.Name}.{field?.Name} ({matches}/{expected}).");
        foreach (var instruction in code)
        {
            if (!instruction.LoadsField(field))
                continue;
            instruction.opcode = OpCodes.Call;
            instruction.operand = replacement;
        }
        return code;
    }

    /// <summary>True when the movement component belongs to the local character.</summary>
    internal static bool IsLocalMovement(CharacterMovement movement)
    {
        var character = Character.localCharacter;
        return character && ReferenceEquals(character.refs?.movement, movement);
    }

    /// <summary>
    /// Only the first deltaTime read is adjusted: arg 0 is pushed after the delta, adjust is
    /// called, and its result takes the delta's place. Because this method is an iterator, the
    /// count check only throws once the caller has enumerated every instruction.
    /// </summary>
    internal static IEnumerable<CodeInstruction> DrainDelta(
        IEnumerable<CodeInstruction> instructions,
        MethodInfo adjust,
        int expected = 1)
    {
        var delta = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
        var matches = 0;
        foreach (var code in instructions)
        {
            yield return code;
            if (!code.Calls(delta))
                continue;
            if (matches++ == 0)
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, adjust);
            }
        }
        if (matches != expected)
            throw new InvalidOperationException("Native fuel-drain timing changed.");
    }
}
