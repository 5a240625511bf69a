/*
 * Harmony patches that, while the RocketpackWheelControls feature is enabled, turn two slices of
 * the rocket backpack wheel into fire and stop controls. The InitWheel postfix first restores
 * slices it altered earlier, then for a rocket wheel records each altered slice's original state,
 * gives slices 1 and 3 the sentinel slot IDs 200 and 202, and hides slices from index 4 on. The
 * Hover and Choose prefixes catch those sentinel IDs, show a label or call RocketpackRuntime, and
 * return false so the game's own handling is skipped; every other slot passes through. The slot
 * field is found by reflection and cached.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;
using TMPro;
using TelvaRen.Core;
using TelvaRen.Features.Self;
using Zorro.Core;

namespace TelvaRen.Patches.Misc
{
    [HarmonyPatch]
    internal static class RocketpackWheelPatches
    {
        /// <summary>
        /// Sentinel slot IDs written into the slice's slot field; IsRocketSlice and both prefixes
        /// recognise a control slice only by these values.
        /// </summary>
        internal const byte FireSliceId = 200;
        internal const byte StopSliceId = 202;
        private static FieldInfo? _backpackSlotField;

        /// <summary>
        /// Snapshot of the slice fields TrySetupSlice changes, used to undo them in
        /// RestoreModifiedSlices.
        /// </summary>
        private readonly struct SliceState
        {
            public SliceState(byte backpackSlot, bool jetpackFuelSlice, bool active, Texture? texture, bool imageEnabled)
            {
                BackpackSlot = backpackSlot;
                JetpackFuelSlice = jetpackFuelSlice;
                Active = active;
                Texture = texture;
                ImageEnabled = imageEnabled;
            }

            public byte BackpackSlot { get; }
            public bool JetpackFuelSlice { get; }
            public bool Active { get; }
            public Texture? Texture { get; }
            public bool ImageEnabled { get; }
        }

        /// <summary>
        /// Keyed by Unity instance ID; an entry is added on first setup and removed on restore.
        /// </summary>
        private static readonly Dictionary<int, SliceState> ModifiedSlices = new();
        /// <summary>
        /// False when no feature manager exists or the feature is not registered.
        /// </summary>
        private static bool RocketWheelEnabled => FindFeature<RocketpackWheelControls>()?.Enabled ?? false;

        internal static bool IsRocketSlice(byte slotId) => slotId == FireSliceId || slotId == StopSliceId;

        /// <summary>
        /// Linear scan returning the first registered feature of type T.
        /// </summary>
        private static T? FindFeature<T>() where T : Feature
        {
            if (FeatureManager.Current == null) return null;
            foreach (Feature feature in FeatureManager.Current.All)
            {
                if (feature is T typed) return typed;
            }
            return null;
        }

        [HarmonyPatch(typeof(BackpackWheel), "InitWheel")]
        [HarmonyPostfix]
        private static void InitWheelPostfix(BackpackWheel __instance, BackpackReference bp, BackpackSlot.BackpackType backpackType)
        {
            if (__instance == null || __instance.slices == null) return;

            // Restore runs before the type check, so a wheel opened for another backpack type gets
            // its slices back first.
            RestoreModifiedSlices(__instance);
            if (backpackType != BackpackSlot.BackpackType.Rocket || !RocketWheelEnabled) return;

            TrySetupSlice(__instance, bp, 1, FireSliceId);
            TrySetupSlice(__instance, bp, 3, StopSliceId);

            // Slices from index 4 on are hidden for the rocket wheel, leaving the two control
            // slices among the first four.
            for (int i = 4; i < __instance.slices.Length; i++)
            {
                if (__instance.slices[i] != null) __instance.slices[i].gameObject.SetActive(false);
            }
        }

        private static void RestoreModifiedSlices(BackpackWheel wheel)
        {
            if (ModifiedSlices.Count == 0 || wheel.slices == null) return;
            if (_backpackSlotField == null) _backpackSlotField = ResolveBackpackSlotField();

            for (int i = 0; i < wheel.slices.Length; i++)
            {
                BackpackWheelSlice slice = wheel.slices[i];
                if (slice == null) continue;
                int id = slice.GetInstanceID();
                // Only slices recorded by TrySetupSlice are touched.
                if (!ModifiedSlices.TryGetValue(id, out SliceState original)) continue;

                _backpackSlotField?.SetValue(slice, original.BackpackSlot);
                slice.jetpackFuelSlice = original.JetpackFuelSlice;
                if (slice.image != null)
                {
                    slice.image.texture = original.Texture;
                    slice.image.enabled = original.ImageEnabled;
                }
                slice.gameObject.SetActive(original.Active);
                // Removing from the dictionary is safe here because the loop walks the slice
                // array, not the dictionary.
                ModifiedSlices.Remove(id);
            }
        }

        private static void TrySetupSlice(BackpackWheel wheel, BackpackReference bp, int sliceIndex, byte sentinelId)
        {
            // Wheels with too few slices simply lose that control.
            if (sliceIndex >= wheel.slices.Length) return;
            BackpackWheelSlice slice = wheel.slices[sliceIndex];
            if (slice == null) return;

            int id = slice.GetInstanceID();
            // Only the first setup is recorded, so a repeat setup without a restore keeps the real
            // originals rather than sentinel values.
            if (!ModifiedSlices.ContainsKey(id))
            {
                if (_backpackSlotField == null) _backpackSlotField = ResolveBackpackSlotField();
                // The field is read as a byte; 0 is stored when the field was not found.
                byte originalSlot = _backpackSlotField != null ? (byte)_backpackSlotField.GetValue(slice) : (byte)0;
                ModifiedSlices[id] = new SliceState(
                    originalSlot,
                    slice.jetpackFuelSlice,
                    slice.gameObject.activeSelf,
                    slice.image != null ? slice.image.texture : null,
                    slice.image != null && slice.image.enabled);
            }

            // Keep the game's live refuel/display authority untouched. The invalid sentinel keeps its
            // internal jetpack slot empty so HoverPrefix/ChoosePrefix fully own these otherwise-inert controls.
            slice.InitJetpackSlot(bp, wheel);
            slice.jetpackFuelSlice = true;
            if (_backpackSlotField == null) _backpackSlotField = ResolveBackpackSlotField();
            // Without the slot field the slice keeps InitJetpackSlot's setup but gets no sentinel,
            // icon or activation.
            if (_backpackSlotField == null) return;
            _backpackSlotField.SetValue(slice, sentinelId);

            if (slice.image != null)
            {
                Texture2D? icon = ResolveRocketpackIcon(bp);
                slice.image.texture = icon;
                // With no icon the image is hidden instead of showing a stale texture.
                slice.image.enabled = icon != null;
            }
            slice.gameObject.SetActive(true);
        }

        private static FieldInfo? ResolveBackpackSlotField()
        {
            // Fail closed rather than inferring a slot when BackpackWheelSlice.backpackSlot is renamed.
            foreach (FieldInfo field in typeof(BackpackWheelSlice).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                // Picks the first byte field whose name contains "backpackSlot", ignoring case.
                if (field.FieldType == typeof(byte) && field.Name.IndexOf("backpackSlot", System.StringComparison.OrdinalIgnoreCase) >= 0) return field;
            }
            Plugin.Log?.LogWarning("[Rocketpack Wheel] BackpackWheelSlice.backpackSlot was not found; wheel controls stay off.");
            return null;
        }

        /// <summary>
        /// The parameter is unused; the icon comes from the local character's backpack slot prefab,
        /// and any exception yields null.
        /// </summary>
        private static Texture2D? ResolveRocketpackIcon(BackpackReference _)
        {
            try
            {
                Character? character = Character.localCharacter;
                Item? item = character && character.player && character.player.backpackSlot != null ? character.player.backpackSlot.prefab : null;
                return item != null ? item.UIData.icon : null;
            }
            catch { return null; }
        }

        [HarmonyPatch(typeof(BackpackWheel), "Hover")]
        [HarmonyPrefix]
        private static bool HoverPrefix(BackpackWheel __instance, BackpackWheelSlice.SliceData sliceData)
        {
            byte slotId = sliceData.slotID;
            if (!IsRocketSlice(slotId) || !RocketWheelEnabled) return true;
            // The label reflects whether a rocket is already lit at the moment of hovering.
            if (__instance.chosenItemText != null) __instance.chosenItemText.text = GetSliceLabel(slotId);
            // Sets chosenSlice as the original would, so ChoosePrefix sees this slice when the
            // wheel is released.
            __instance.chosenSlice = Optionable<BackpackWheelSlice.SliceData>.Some(sliceData);
            return false;
        }

        /// <summary>
        /// The fire label switches to a busy message while the local rocket is lit.
        /// </summary>
        private static string GetSliceLabel(byte slotId) => slotId switch
        {
            FireSliceId => RocketpackRuntime.IsLocalRocketBusy() ? "Rocketpack already lit" : "Fire rocketpack",
            StopSliceId => "Stop rocketpack",
            _ => string.Empty
        };

        [HarmonyPatch(typeof(BackpackWheel), "Choose")]
        [HarmonyPrefix]
        private static bool ChoosePrefix(BackpackWheel __instance)
        {
            // With no slice chosen the game's Choose runs unchanged.
            if (!__instance.chosenSlice.IsSome) return true;
            byte slotId = __instance.chosenSlice.Value.slotID;
            if (!IsRocketSlice(slotId) || !RocketWheelEnabled) return true;

            switch (slotId)
            {
                case FireSliceId:
                    // On failure the reason is passed to NotifyFailure.
                    if (!RocketpackRuntime.TryLight(RocketpackFuseTime.Seconds, out string fireReason))
                        RocketpackRuntime.NotifyFailure("Fire Rocketpack", fireReason);
                    break;
                case StopSliceId:
                    if (!RocketpackRuntime.TryStop(out string reason))
                        RocketpackRuntime.NotifyFailure("Stop Rocketpack", reason);
                    break;
            }
            // Returns false even after a failure, so the game's Choose never runs for a sentinel
            // slot.
            return false;
        }
    }
}
