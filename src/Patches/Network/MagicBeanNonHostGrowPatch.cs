/*
 * Rewrites the IL of MagicBean.Update so a client that is not the Photon master still runs the
 * grow branch. The transpiler swaps the first IsMasterClient getter call for a constant true and
 * the first InstantiateRoomObject call for SpawnVine, which takes the same five arguments off the
 * stack. SpawnVine makes a room object when this client is master, and otherwise, or when that
 * yields nothing, falls back to a player-owned Photon instantiate. Every failure path goes through
 * LogFailureOnce and its shared flag, so only the first warning is ever written.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Patches.Network;

[HarmonyPatch(typeof(MagicBean), "Update", new Type[] { })]
internal static class MagicBeanNonHostGrowPatch
{
    // Set by the first LogFailureOnce call and never cleared, so every later failure of any kind
    // is silent.
    private static bool _failureLogged;

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        // Any of these lookups can come back null; a null sends the method down the pass-through
        // path below, which yields the IL unchanged.
        MethodInfo isMasterGetter = AccessTools.PropertyGetter(
            typeof(PhotonNetwork),
            nameof(PhotonNetwork.IsMasterClient));
        MethodInfo roomInstantiate = AccessTools.Method(
            typeof(PhotonNetwork),
            nameof(PhotonNetwork.InstantiateRoomObject),
            new[]
            {
                typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte),
                typeof(object[])
            });
        // SpawnVine's parameter list must match InstantiateRoomObject's exactly, because the
        // replacement call consumes the same values already pushed on the stack.
        MethodInfo compatInstantiate = AccessTools.Method(
            typeof(MagicBeanNonHostGrowPatch),
            nameof(SpawnVine));

        if (isMasterGetter is null || roomInstantiate is null ||
            compatInstantiate is null)
        {
            LogFailureOnce("Required members were not found; vanilla IL was preserved.");
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
            }

            yield break;
        }

        // Each flag limits its rewrite to the first match, so later calls to the same members are
        // left as they were.
        bool masterCheckPatched = false;
        bool instantiatePatched = false;

        foreach (CodeInstruction instruction in instructions)
        {
            if (!masterCheckPatched && instruction.Calls(isMasterGetter))
        {
            masterCheckPatched = true;
            // Ldc_I4_1 pushes 1, the bool true, in place of the getter's result; the getter takes
            // no arguments, so the stack stays balanced. Copying labels and blocks keeps branch
            // targets and exception regions that pointed at the original call valid.
            var replacement =
                new CodeInstruction(OpCodes.Ldc_I4_1);
            replacement.labels.AddRange(instruction.labels);
            replacement.blocks.AddRange(instruction.blocks);
            yield return replacement;
        }
            else if (!instantiatePatched && instruction.Calls(roomInstantiate))
            {
                instantiatePatched = true;
                var replacement = new CodeInstruction(OpCodes.Call, compatInstantiate);
                replacement.labels.AddRange(instruction.labels);
                replacement.blocks.AddRange(instruction.blocks);
                yield return replacement;
            }
            else
            {
                yield return instruction;
            }
        }

        if (!masterCheckPatched)
        {
            LogFailureOnce("Non-host grow check pattern was not found; vanilla IL was preserved.");
        }

        // The grow branch now runs on non-masters but still calls the room-object instantiate,
        // which Photon only performs for the master client.
        if (masterCheckPatched && !instantiatePatched)
        {
            LogFailureOnce(
                "The vine instantiate call was not found; non-host growing may throw.");
        }
    }

    private static GameObject? SpawnVine(
        string prefabName,
        Vector3 position,
        Quaternion rotation,
        byte group,
        object?[]? data)
    {
        // Any exception is reported once and turned into a null return, so the patched Update
        // keeps running instead of aborting.
        try
        {
            if (PhotonNetwork.IsMasterClient)
            {
                GameObject? roomObject = PhotonNetwork.InstantiateRoomObject(
                    prefabName,
                    position,
                    rotation,
                    group,
                    data);
                // Unity's bool conversion treats a null or destroyed object as false, so either
                // case falls through to the player-owned Instantiate below.
                if (roomObject)
                {
                    return roomObject;
                }
            }

            return PhotonNetwork.Instantiate(prefabName, position, rotation, group, data);
        }
        catch (Exception exception)
        {
            LogFailureOnce("Vine spawn failed: " + exception.GetBaseException().Message);
            return null;
        }
    }

    private static void LogFailureOnce(string message)
    {
        if (_failureLogged)
        {
            return;
        }

        // The flag is set before logging, so a logger that throws still uses up the single
        // attempt.
        _failureLogged = true;
        try
        {
            Plugin.Log?.LogWarning("[MagicBean] " + message);
        }
        catch
        {
            // Best-effort diagnostics must never break the game loop.
        }
    }
}
