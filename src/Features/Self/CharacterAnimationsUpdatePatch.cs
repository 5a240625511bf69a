/*
 * Rewrites the IL of CharacterAnimations.Update so that the emote timeout constant read right
 * after sinceEmoteStart becomes a call to InfiniteEmote.GetEmoteTimeout, which receives the
 * animator's own character. It looks for a load of that field immediately followed by a float
 * constant equal to DefaultEmoteTimeout and patches only the first match. If a reflected member or
 * the pattern cannot be found, it logs a warning and returns the instructions unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self
{
    [HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.Update))]
    internal static class CharacterAnimationsUpdatePatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);

            FieldInfo sinceEmoteStart =
                AccessTools.Field(typeof(CharacterAnimations), "sinceEmoteStart");
            if (sinceEmoteStart == null)
            {
                Debug.LogWarning(
                    "Infinite Emote: couldn't find CharacterAnimations.sinceEmoteStart.");
                return codes;
            }

            MethodInfo getEmoteTimeout = AccessTools.Method(
                typeof(InfiniteEmote),
                nameof(InfiniteEmote.GetEmoteTimeout));
            FieldInfo character =
                AccessTools.Field(typeof(CharacterAnimations), "character");

            if (getEmoteTimeout == null || character == null)
            {
                Debug.LogWarning(
                    "Infinite Emote: couldn't find GetEmoteTimeout or CharacterAnimations.character.");
                return codes;
            }

            for (int i = 1; i < codes.Count; i++)
            {
                bool loadsSinceEmoteStart = codes[i - 1].LoadsField(sinceEmoteStart);
                if (!loadsSinceEmoteStart || codes[i].opcode != OpCodes.Ldc_R4)
                    continue;

                // Comparing to DefaultEmoteTimeout keeps the patch off any other float that
                // happens to follow the same field load.
                if (!(codes[i].operand is float) ||
                    !Mathf.Approximately((float)codes[i].operand, InfiniteEmote.DefaultEmoteTimeout))
                {
                    continue;
                }

                // The constant's slot is reused: ldarg.0 pushes this, ldfld reads its character
                // field, and the call consumes that and leaves a float where the constant was, so
                // the code that follows is unchanged. For example, a check of sinceEmoteStart
                // against 2 becomes a check against GetEmoteTimeout(this.character).
                codes[i].opcode = OpCodes.Ldarg_0;
                codes[i].operand = null;
                codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldfld, character));
                codes.Insert(i + 2, new CodeInstruction(OpCodes.Call, getEmoteTimeout));

                Debug.Log("Infinite Emote: patched emote timeout.");
                return codes;
            }

            Debug.LogWarning(
                "Infinite Emote: couldn't locate CharacterAnimations.sinceEmoteStart timeout.");
            return codes;
        }
    }
}
