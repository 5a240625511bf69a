/*
 * Reads and edits the local character's status values. Petrify goes through the character data as
 * a whole-number percentage. Every other status goes through the CharacterAfflictions component
 * found on or under the local character. Failures are logged, or shown as "--", rather than
 * thrown.
 */
using System;
using System.Globalization;
using System.Reflection;
using TelvaRen.Features.Player;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Features.Self;

internal static class SelfAfflictionRuntime
{
    /// <summary>
    /// Non-petrify statuses are floored at 0 before and after adding delta, so a negative current
    /// value counts as 0. Any exception, including one from SetStatus, is logged with its innermost
    /// message.
    /// </summary>
    public static void Adjust(CharacterAfflictions.STATUSTYPE status, float delta)
    {
        try
        {
            if (status == CharacterAfflictions.STATUSTYPE.Petrify)
            {
                AdjustPetrify(delta);
                return;
            }

            var afflictions = GetLocalAfflictions();
            if (!afflictions)
                return;

            var current = Mathf.Max(0f, afflictions.GetCurrentStatus(status));
            afflictions.SetStatus(status, Mathf.Max(0f, current + delta), true);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[Self Afflictions] {status} edit failed: {GetBaseMessage(ex)}");
        }
    }

    private static void AdjustPetrify(float delta)
    {
        var character = Character.localCharacter;
        if (!character || !character.data)
            return;

        // Example: delta 0.25 adds 25 points, while delta 0.004 rounds to 0 and changes nothing.
        // The sum is clamped to 0–100.
        var percentageDelta = Mathf.RoundToInt(delta * 100f);
        if (percentageDelta == 0)
            return;

        character.data.SetPetrify(Mathf.Clamp(character.data.petrifyAmount + percentageDelta, 0, 100));
    }

    public static string GetStatusValueText(CharacterAfflictions.STATUSTYPE status)
    {
        if (status == CharacterAfflictions.STATUSTYPE.Petrify)
            return GetPetrifyValueText();

        var afflictions = GetLocalAfflictions();
        if (!afflictions)
            return "--";

        try
        {
            var value = Mathf.Max(0f, afflictions.GetCurrentStatus(status));
            // Values up to 1.001 are treated as fractions and shown as a percentage: 0.456 gives
            // 46%, and 1.0005 is clamped to 100%. Larger values print with one decimal, such as
            // 2.5.
            return value <= 1.001f
                ? $"{Mathf.RoundToInt(Mathf.Clamp01(value) * 100f).ToString(CultureInfo.InvariantCulture)}%"
                : value.ToString("F1", CultureInfo.InvariantCulture);
        }
        catch
        {
            return "--";
        }
    }

    private static string GetPetrifyValueText()
    {
        var character = Character.localCharacter;
        if (!character || !character.data)
            return "--";

        try
        {
            return $"{Mathf.Clamp(character.data.petrifyAmount, 0, 100).ToString(CultureInfo.InvariantCulture)}%";
        }
        catch
        {
            return "--";
        }
    }

    private static CharacterAfflictions? GetLocalAfflictions()
    {
        var character = Character.localCharacter;
        if (!character)
            return null;

        // Falls back from the cached reference to a component on the character, then on its
        // children; returns null when none is found.
        var afflictions = character.refs?.afflictions;
        if (!afflictions)
            afflictions = character.GetComponent<CharacterAfflictions>();
        if (!afflictions)
            afflictions = character.GetComponentInChildren<CharacterAfflictions>();

        return afflictions;
    }

    private static string GetBaseMessage(Exception ex)
    {
        // Unwraps TargetInvocationException layers so the log shows the underlying type and
        // message.
        while (ex is TargetInvocationException && ex.InnerException != null)
            ex = ex.InnerException;

        return ex.GetType().Name + ": " + ex.Message;
    }
}
