/*
 * Harmony patches for network behaviour. After a warp or a revive-at-position, the character is
 * stabilised. In three CharacterSpawner spawn methods, the one StartCoroutine call is rerouted to
 * StutterFixRuntime.StartSpawn. PhotonNetwork.LoadLevel(string) hands the level name and the
 * run-original flag to a cleanup step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using TelvaRen.Features.Game;
using TelvaRen.Runtime.Network;
using HarmonyLib;
using Photon.Pun;

namespace TelvaRen.Patches.Network;

[HarmonyPatch]
internal static class CharacterTeleportStabilizePatch
{
    [HarmonyPatch(typeof(Character), nameof(Character.WarpPlayer), new[] { typeof(UnityEngine.Vector3), typeof(bool) })]
    [HarmonyPostfix]
    private static void WarpPlayerRpcPostfix(Character __instance)
    {
        GameActions.StabilizeCharacterAfterTeleport(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition), new[] { typeof(UnityEngine.Vector3), typeof(bool), typeof(int) })]
    [HarmonyPostfix]
    private static void ReviveAtPositionPostfix(Character __instance)
    {
        GameActions.StabilizeCharacterAfterTeleport(__instance);
    }
}

[HarmonyPatch]
internal static class LateJoinSpawnPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return HarmonyLib.AccessTools.Method(typeof(CharacterSpawner), "RPC_NewPlayerSpawn");
        yield return HarmonyLib.AccessTools.Method(typeof(CharacterSpawner), "ReconnectingPlayerSpawn");
        yield return HarmonyLib.AccessTools.Method(typeof(CharacterSpawner), "RPC_MiniRunPlayerSpawn");
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> GuardSpawnRoutine(IEnumerable<CodeInstruction> instructions)
    {
        var start = HarmonyLib.AccessTools.Method(
            typeof(UnityEngine.MonoBehaviour),
            nameof(UnityEngine.MonoBehaviour.StartCoroutine),
            new[] { typeof(IEnumerator) });
        var result = new List<CodeInstruction>(instructions);
        var matches = result.FindAll(instruction => instruction.Calls(start));
        // The rewrite needs exactly one StartCoroutine call in each method. Zero or several calls
        // mean the body is not the one the rewrite expects, so the instructions are returned
        // unchanged and only a warning is logged.
        if (matches.Count != 1)
        {
            Plugin.Log?.LogWarning("[Crossplay Network Fix] Spawn method changed; keeping the original routine.");
            return result;
        }
        // StartCoroutine is an instance call, so the MonoBehaviour and the IEnumerator are already
        // on the stack. Switching to a static call passes both as arguments in that order.
        matches[0].opcode = OpCodes.Call;
        matches[0].operand = HarmonyLib.AccessTools.Method(
            typeof(StutterFixRuntime),
            nameof(StutterFixRuntime.StartSpawn));
        return result;
    }
}

[HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), new[] { typeof(string) })]
internal static class CrossplayAirportCleanupPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(string levelName, bool __runOriginal)
    {
        CrossplayAirportCleanup.BeforeLoad(levelName, __runOriginal);
    }
}
