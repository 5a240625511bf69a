/*
 * Two concerns share this file. StutterFixCharacterDataRegistryPatch takes over how CharacterData
 * instances enter and leave the static per-player registry, and hands both steps to
 * StutterFixRuntime. The remaining patches feed player names into ProfileNameColorRuntime. Some
 * register a UI text component for a player or character after the game sets that UI up. Others
 * rewrite a returned name string, swapping the sanitized plain name for the formatted version from
 * Format. The world-label patch wraps the Init callback, so a label is registered for each index
 * the original code reports.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TelvaRen.Patches.Network
{
    [HarmonyPatch(typeof(CharacterData))]
    internal static class StutterFixCharacterDataRegistryPatch
    {
        /// <summary>
        /// Getter for the m_photonView field, used on destroy to find the owning player.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterData, Photon.Pun.PhotonView> View =
            AccessTools.FieldRefAccess<CharacterData, Photon.Pun.PhotonView>("m_photonView");

        /// <summary>
        /// Reference to the static m_instances dictionary, passed to StutterFixRuntime so that
        /// removal works on the same registry Awake adds to.
        /// </summary>
        private static readonly AccessTools.FieldRef<System.Collections.Generic.Dictionary<Photon.Realtime.Player, CharacterData>> Instances =
            AccessTools.StaticFieldRefAccess<System.Collections.Generic.Dictionary<Photon.Realtime.Player, CharacterData>>(
                AccessTools.Field(typeof(CharacterData), "m_instances"));

        [HarmonyPatch(nameof(CharacterData.Awake))]
        [HarmonyTranspiler]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Register(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            // Every TryAdd call in Awake is redirected. RegisterCharacter must take the
            // dictionary, the player and the CharacterData as parameters and return a bool like
            // TryAdd, because the stack that call consumes is left as it was.
            System.Reflection.MethodInfo tryAdd = AccessTools.Method(
                typeof(System.Collections.Generic.Dictionary<Photon.Realtime.Player, CharacterData>),
                nameof(System.Collections.Generic.Dictionary<Photon.Realtime.Player, CharacterData>.TryAdd));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(tryAdd))
                {
                    // The opcode becomes Call because the replacement is static, while the
                    // original TryAdd call was to an instance method.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(Runtime.Network.StutterFixRuntime),
                        nameof(Runtime.Network.StutterFixRuntime.RegisterCharacter));
                }
                yield return instruction;
            }
        }

        [HarmonyPatch(nameof(CharacterData.OnDestroy))]
        [HarmonyPrefix]
        private static bool Remove(CharacterData __instance)
        {
            Photon.Pun.PhotonView view = View(__instance);
            // A missing PhotonView gives a null owner, and RemoveCharacter receives that null
            // together with the instance.
            Runtime.Network.StutterFixRuntime.RemoveCharacter(Instances(), view ? view.Owner : null, __instance);
            // Returning false skips the original OnDestroy entirely, so StutterFixRuntime is the
            // only code that removes the registry entry.
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Start))]
    internal static class ProfileNameCharacterSpawnPatch
    {
        private static void Postfix(Character __instance)
        {
            // Refreshes the name for the character's owner once the character starts. Without a
            // photonView, a null player is passed.
            Runtime.Network.ProfileNameColorRuntime.RefreshCharacterName(__instance.photonView?.Owner);
        }
    }

    [HarmonyPatch(typeof(AudioLevelSlider), nameof(AudioLevelSlider.Init))]
    internal static class ProfileNameAudioLabelPatch
    {
        private static void Postfix(
            AudioLevelSlider __instance,
            Photon.Realtime.Player newPlayer)
        {
            Runtime.Network.ProfileNameColorRuntime.Register(newPlayer, __instance.playerName);
        }
    }

    [HarmonyPatch(typeof(BackpackOnBackVisuals), nameof(BackpackOnBackVisuals.GetName))]
    internal static class ProfileNameBackpackTextPatch
    {
        private static void Postfix(BackpackOnBackVisuals __instance, ref string __result)
        {
            Character character = __instance ? __instance.character : null;
            if (!character)
                return;

            // Sanitizing first lets the search match the plain name as it appears in the game's
            // text. If that name does not occur, Replace leaves the result unchanged.
            string plainName = Runtime.Network.ProfileNameColorRuntime
                .SanitizeRawNickname(character.characterName);
            if (string.IsNullOrEmpty(plainName))
                return;

            // Every occurrence is replaced, so a name that appears more than once in the text is
            // formatted each time.
            __result = __result.Replace(plainName,
                Runtime.Network.ProfileNameColorRuntime.Format(character));
        }
    }

    [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.OnOpen))]
    internal static class ProfileNameBoardingPassLabelPatch
    {
        private static void Postfix(BoardingPass __instance)
        {
            // Registers only when a local character exists; otherwise the label stays as the
            // original method set it.
            if (Character.localCharacter)
            {
                Runtime.Network.ProfileNameColorRuntime.Register(
                    Character.localCharacter,
                    __instance.playerName);
            }
        }
    }

    [HarmonyPatch(typeof(EndScreenScoutWindow), nameof(EndScreenScoutWindow.Init),
        new[] { typeof(Character) })]
    internal static class ProfileNameEndScreenLabelPatch
    {
        private static void Postfix(EndScreenScoutWindow __instance, Character character)
        {
            Runtime.Network.ProfileNameColorRuntime.Register(character, __instance.scoutName);
        }
    }

    [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.GetName))]
    internal static class ProfileNameInteractionTextPatch
    {
        private static void Postfix(CharacterInteractible __instance, ref string __result)
        {
            if (__instance && __instance.character)
            {
                // The whole result is replaced by the formatted name, and any other text GetName
                // produced is discarded.
                __result = Runtime.Network.ProfileNameColorRuntime.Format(
                    __instance.character);
            }
        }
    }

    [HarmonyPatch(typeof(PassportManager), nameof(PassportManager.Initialize))]
    internal static class ProfileNamePassportLabelPatch
    {
        private static void Postfix(PassportManager __instance)
        {
            if (Character.localCharacter)
            {
                Runtime.Network.ProfileNameColorRuntime.Register(
                    Character.localCharacter,
                    __instance.nameText);
            }
        }
    }

    [HarmonyPatch(typeof(Skelleton), nameof(Skelleton.GetName))]
    internal static class ProfileNameSkeletonTextPatch
    {
        /// <summary>
        /// Read by reflection. If the field is missing, the ?. in the postfix yields null and the
        /// patch does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SpawnedFromCharacter =
            AccessTools.Field(typeof(Skelleton), "spawnedFromCharacter");

        private static void Postfix(Skelleton __instance, ref string __result)
        {
            var source = SpawnedFromCharacter?.GetValue(__instance) as Character;
            if (!source)
                return;

            string plainName = Runtime.Network.ProfileNameColorRuntime
                .SanitizeRawNickname(source.characterName);
            if (string.IsNullOrEmpty(plainName))
                return;

            // The skeleton label shows the name in upper case.
            __result = __result.Replace(plainName.ToUpperInvariant(),
                Runtime.Network.ProfileNameColorRuntime.Format(source));
        }
    }

    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateSpectate))]
    internal static class ProfileNameSpectateLabelPatch
    {
        private static void Postfix(GUIManager __instance)
        {
            // Spectating your own character is skipped, so only other characters get registered on
            // the spectate label.
            Character target = MainCameraMovement.specCharacter;
            if (target && target != Character.localCharacter)
            {
                Runtime.Network.ProfileNameColorRuntime.Register(
                    target,
                    __instance.spectatingNameText);
            }
        }
    }

    [HarmonyPatch(typeof(UIPlayerNames), nameof(UIPlayerNames.Init))]
    internal static class ProfileNameWorldLabelPatch
    {
        private static void Prefix(
            UIPlayerNames __instance,
            CharacterInteractible characterInteractable,
            ref System.Action<int> callback)
        {
            // Captured before the reassignment, because the new lambda must still call the
            // original callback.
            System.Action<int> originalCallback = callback;
            callback = (int index) =>
            {
                // The finally block makes sure the original callback runs even if registration
                // throws; that exception still propagates afterwards.
                try
                {
                    RegisterLabel(__instance, characterInteractable, index);
                }
                finally
                {
                    originalCallback?.Invoke(index);
                }
            };
        }

        private static void RegisterLabel(
            UIPlayerNames instance,
            CharacterInteractible characterInteractable,
            int index)
        {
            // Guards against destroyed objects, a missing label array and an out-of-range index.
            // For example, index 4 with an array length of 4 returns here.
            if (!instance
                || !characterInteractable
                || !characterInteractable.character
                || instance.playerNameText == null
                || index < 0
                || index >= instance.playerNameText.Length)
            {
                return;
            }

            PlayerName nameObject = instance.playerNameText[index];
            if (!nameObject || !nameObject.text)
                return;

            Runtime.Network.ProfileNameColorRuntime.Register(
                characterInteractable.character,
                nameObject.text);
        }
    }
}
