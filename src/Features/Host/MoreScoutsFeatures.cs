/*
 * Menu features that pass their settings to MoreScoutsRuntime (scout limit, food bundles,
 * late-join revive) and to LateJoinAntiFlingRuntime. The anti-fling runtime caps the ragdoll speed
 * of newly joined players for a short window. NoteJoin puts an actor on a wait list. FixedTick
 * promotes that actor to a 5-second clamp window once its character exists, then limits the speed
 * of each body part on every fixed step until the window expires. NoteLeft and NoteRoomLeft prune
 * this state, and the MenuFeatures.LateJoinAntiFling flag gates all per-tick work.
 */
namespace TelvaRen.Features.Host;

using System.Collections.Generic;
using TelvaRen.Core;
using TelvaRen.UI;
using UnityEngine;
using Zorro.Core;

public class FoodPerExtraScout : NumberFeature
{
    public FoodPerExtraScout()
    {
        Name = "Food Per Extra Scout";
        Description = "Bundles added for each scout beyond the vanilla 4. One bundle is a marshmallow and a hotdog. Raising this tops up campfires already stocked; lowering it only applies to campfires the party has not reached yet.";
        (Min, Max) = (MoreScoutsRuntime.MinFoodPerExtraScout, MoreScoutsRuntime.MaxFoodPerExtraScout);
        Value = MoreScoutsRuntime.FoodPerExtraScout;
        Step = 0.5f;
        Decimals = 1;
        Unit = " bundles";
    }

    /// <summary>
    /// The value is passed unrounded because the 0.5 step allows half bundles. SpareFoodBundles, by
    /// contrast, rounds to an int.
    /// </summary>
    protected override void OnValueChanged(float newValue) => MoreScoutsRuntime.SetFoodPerExtraScout(newValue);
}

public class SpareFoodBundles : NumberFeature
{
    public SpareFoodBundles()
    {
        Name = "Spare Bundles";
        Description = "Extra bundles added on top, regardless of scout count, so the last scout to reach the campfire still finds something to eat.";
        (Min, Max) = (MoreScoutsRuntime.MinSpareFoodBundles, MoreScoutsRuntime.MaxSpareFoodBundles);
        Value = MoreScoutsRuntime.SpareFoodBundles;
        Step = 1f;
        Decimals = 0;
        Unit = " bundles";
    }

    /// <summary>
    /// The value is rounded because the setter takes a whole bundle count.
    /// </summary>
    protected override void OnValueChanged(float newValue) => MoreScoutsRuntime.SetSpareFoodBundles(UnityEngine.Mathf.RoundToInt(newValue));
}

public sealed class LateJoinAntiFlingSpeed : NumberFeature
{
    public LateJoinAntiFlingSpeed()
    {
        Name = "Anti Fling Speed";
        Description = "Speed scouts are held to during the join window. PEAK's own extreme-velocity threshold is 70 m/s, so lower values catch more flings and risk clipping a genuinely fast fall.";
        (Min, Max) = (10f, 100f);
        Step = 5f;
        Decimals = 0;
        Unit = " m/s";
        Value = LateJoinAntiFlingRuntime.DefaultMaxSpeed;
    }

    protected override void OnValueChanged(float newValue)
    {
        // The runtime value is clamped again, so it stays within 10 to 100 whatever value arrives
        // here.
        LateJoinAntiFlingRuntime.MaxSpeed = UnityEngine.Mathf.Clamp(newValue, Min, Max);
    }
}

public class LateJoinAntiFling : Feature
{
    public LateJoinAntiFling()
    {
        Name = "Late Join Anti Fling";
        Description = "Caps scout ragdoll speed for a few seconds after anyone joins, so a late join cannot fling players across the map. Local effect.";
    }

    /// <summary>
    /// FixedTick reads this flag. NoteJoin does not check it, so joins made while the feature is
    /// off are still recorded and can be clamped after re-enabling if they are under 90 s old.
    /// </summary>
    protected override void OnEnable() => MenuFeatures.LateJoinAntiFling = true;
    protected override void OnDisable() => MenuFeatures.LateJoinAntiFling = false;

    /// <summary>
    /// Clamping runs on the fixed physics step, the rate at which rigidbody velocities are
    /// simulated.
    /// </summary>
    public override void OnFixedTick() => LateJoinAntiFlingRuntime.FixedTick();
}

internal static class LateJoinAntiFlingRuntime
{
    public const float DefaultMaxSpeed = 40f;
    /// <summary>
    /// This is a public mutable static written by the slider and read at the start of every
    /// clamping tick.
    /// </summary>
    public static float MaxSpeed = DefaultMaxSpeed;

    /// <summary>
    /// The window starts when the joiner's character is first seen, not at the join itself.
    /// </summary>
    private const float WindowSeconds = 5f;

    // A joiner that never gets a character is dropped from the wait list after this long.
    private const float MaxWaitSeconds = 90f;

    // Keyed by actor number: join time while waiting for a character, then the clamp expiry, both in
    // Time.realtimeSinceStartup. Joins stack: a second player can arrive inside the first one's window.
    private static readonly Dictionary<int, float> WaitingForSpawn = new();
    /// <summary>
    /// Maps each actor number to the expiry time of its clamp window.
    /// </summary>
    private static readonly Dictionary<int, float> ClampUntil = new();
    /// <summary>
    /// Keys are collected in this reused list and removed after the loop, because removing from
    /// WaitingForSpawn while enumerating it would throw.
    /// </summary>
    private static readonly List<int> PromotionScratch = new();

    public static void NoteJoin(int actorNumber)
    {
        // Zero and negative actor numbers are ignored. GetActorNumber also uses 0 to mean "no
        // actor".
        if (actorNumber <= 0) return;
        // The assignment overwrites any earlier pending time, so a repeated join restarts the 90 s
        // wait.
        WaitingForSpawn[actorNumber] = UnityEngine.Time.realtimeSinceStartup;

        // A rejoin restarts the window.
        ClampUntil.Remove(actorNumber);
    }

    public static void NoteLeft(int actorNumber)
    {
        if (actorNumber <= 0) return;
        WaitingForSpawn.Remove(actorNumber);
        ClampUntil.Remove(actorNumber);
    }

    // Leaving the room drops every pending join and clamp.
    public static void NoteRoomLeft()
    {
        WaitingForSpawn.Clear();
        ClampUntil.Clear();
    }

    public static void FixedTick()
    {
        if (!MenuFeatures.LateJoinAntiFling) return;
        // Exiting early when nothing is tracked avoids scanning every character on every step.
        if (WaitingForSpawn.Count == 0 && ClampUntil.Count == 0) return;

        float now = UnityEngine.Time.realtimeSinceStartup;
        PromoteSpawnedJoiners(now);
        // Promotion may have added nothing, so the clamp table is checked again before iterating
        // characters.
        if (ClampUntil.Count == 0) return;

        // The floor of 1 stops a zero or negative MaxSpeed from zeroing every body. The square is
        // computed once for comparison against sqrMagnitude.
        float maxSpeed = UnityEngine.Mathf.Max(1f, MaxSpeed);
        float maxSpeedSqr = maxSpeed * maxSpeed;

        // Expired entries are removed only when their actor's character is visited. An entry whose
        // character has vanished stays until NoteLeft or NoteRoomLeft.
        foreach (Character character in Character.AllCharacters)
        {
            int actor = GetActorNumber(character);
            if (actor <= 0 || !ClampUntil.TryGetValue(actor, out float until)) continue;

            // The test is strict, so a character is still clamped on the exact expiry instant.
            if (now > until)
            {
                ClampUntil.Remove(actor);
                continue;
            }

            ClampCharacter(character, maxSpeed, maxSpeedSqr);
        }
    }

    // Joiners whose character has appeared get a short clamp window; those that waited too long
    // without one are dropped.
    private static void PromoteSpawnedJoiners(float now)
    {
        if (WaitingForSpawn.Count == 0) return;

        PromotionScratch.Clear();
        foreach (KeyValuePair<int, float> pending in WaitingForSpawn)
        {
            // The timeout is checked before the character test. Joining at 100 s and still waiting
            // at 191 s gives 91 > 90, so the entry is dropped, and a character appearing after
            // that is never clamped.
            if (now - pending.Value > MaxWaitSeconds)
            {
                PromotionScratch.Add(pending.Key);
                continue;
            }

            if (!HasCharacter(pending.Key)) continue;

            // A character first seen at 130 s is clamped until 135 s.
            ClampUntil[pending.Key] = now + WindowSeconds;
            PromotionScratch.Add(pending.Key);
        }

        foreach (int actorNumber in PromotionScratch)
            WaitingForSpawn.Remove(actorNumber);
    }

    /// <summary>
    /// This is a linear scan of all characters for each pending joiner on each fixed step.
    /// </summary>
    private static bool HasCharacter(int actorNumber)
    {
        foreach (Character character in Character.AllCharacters)
            if (GetActorNumber(character) == actorNumber)
                return true;
        return false;
    }

    private static int GetActorNumber(Character character)
    {
        if (!character) return 0;
        try
        {
            // The view in refs is preferred and photonView is the fallback. Both are tested with
            // Unity's implicit bool, which is also false for destroyed objects.
            var view = character.refs != null && character.refs.view ? character.refs.view : character.photonView;
            return view ? view.OwnerActorNr : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static void ClampCharacter(Character character, float maxSpeed, float maxSpeedSqr)
    {
        if (!character) return;
        try
        {
            // A dead body bouncing down a slope is the game's own ragdoll, not a fling.
            if (character.data && character.data.dead) return;

            CharacterRagdoll ragdoll = character.refs?.ragdoll;
            if (!ragdoll || ragdoll.partList == null) return;

            // Each body part is capped on its own, so parts moving under the limit keep their
            // velocity.
            foreach (Bodypart part in ragdoll.partList)
            {
                Rigidbody body = part ? part.Rig : null;
                if (!body) continue;

                // NaN compares false against everything, so it has to be caught before the
                // magnitude test or exactly the value that motivates this check would be skipped.
                Vector3 velocity = body.linearVelocity;
                if (float.IsNaN(velocity.x) || float.IsNaN(velocity.y) || float.IsNaN(velocity.z))
                {
                    body.linearVelocity = UnityEngine.Vector3.zero;
                    body.angularVelocity = UnityEngine.Vector3.zero;
                    continue;
                }

                if (velocity.sqrMagnitude <= maxSpeedSqr) continue;
                // The direction is kept and the magnitude is scaled to the cap. For example, (60,
                // 0, 80) has a magnitude of 100, so with a cap of 40 it becomes (24, 0, 32).
                // Angular velocity is left unchanged on this path.
                body.linearVelocity = velocity.normalized * maxSpeed;
            }
        }
        catch
        {
            // A body that went away between the snapshot and the call is simply skipped.
        }
    }
}

public class ReviveLateJoinPlayers : VectorBoolFeature
{
    public ReviveLateJoinPlayers()
    {
        Name = "Revive Late Join Players";
        Description = "Revives dead late-join players at the selected target after their character fully loads. Host only.";
        // The option order matches LateJoinReviveTargetMode values 0 to 3, which lets the enum and
        // SelectedIndex be cast to each other.
        ConfigureOptions("Host Player", "Lowest Player", "Highest Player", "Random Player");
        Value = (int)MoreScoutsRuntime.LateJoinReviveAt;
    }

    protected override void OnEnable() => MoreScoutsRuntime.SetReviveLateJoinPlayers(true);
    protected override void OnDisable() => MoreScoutsRuntime.SetReviveLateJoinPlayers(false);

    /// <summary>
    /// SelectedIndex is passed rather than the raw float argument.
    /// </summary>
    protected override void OnValueChanged(float newValue) => MoreScoutsRuntime.SetLateJoinReviveAt(SelectedIndex);
}

public class MaxScouts : NumberFeature
{
    public MaxScouts()
    {
        Name = "Max Scouts";
        Description = "Maximum scouts allowed in host-created expedition rooms. Clamped from 1 to 30.";
        (Min, Max) = (MoreScoutsRuntime.MinMaxScouts, MoreScoutsRuntime.HardMaxScouts);
        Value = MoreScoutsRuntime.MaxScouts;
        Step = 1f;
        Decimals = 0;
        Unit = " scouts";
    }

    /// <summary>
    /// The value is rounded to a whole scout count before it reaches the runtime setter.
    /// </summary>
    protected override void OnValueChanged(float newValue) => MoreScoutsRuntime.SetMaxScouts(UnityEngine.Mathf.RoundToInt(newValue));
}

public class MoreScouts : Feature
{
    public MoreScouts()
    {
        Name = "More Scouts";
        Description = "Lets host-created expedition rooms use the configured 1-30 scout limit instead of PEAK's default 4.";
    }

    protected override void OnEnable()
    {
        MoreScoutsRuntime.SetEnabled(true);
        // The message shows ClampedMaxScouts read after enabling, not the raw slider value.
        NotificationSystem.Push("More Scouts", $"Room scout limit set to {MoreScoutsRuntime.ClampedMaxScouts}.", NotificationKind.Info);
    }

    protected override void OnDisable() => MoreScoutsRuntime.SetEnabled(false);
    /// <summary>
    /// The current room's limit is reapplied on every tick while the feature is enabled.
    /// </summary>
    public override void OnTick() => MoreScoutsRuntime.ApplyCurrentRoomLimit(false);
}
