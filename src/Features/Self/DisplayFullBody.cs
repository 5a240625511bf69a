/*
 * Shows the local player's own body, skeleton and worn backpack in first person while Display Full
 * Body is enabled. The feature object only publishes itself through a static reference that the
 * patches test through Active. Each frame, HideTheBodyUpdatePatch runs after the game's hide logic
 * and sets the body visible or hidden, hiding it during ragdoll and for a delay afterwards. Its
 * BodyIsVisible result gates the backpack patch, which keeps the worn pack's view active and turns
 * on the renderers of items in its pockets. Disabling the feature resets this state and hides the
 * body again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TelvaRen.Core;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TelvaRen.Features.Self
{
    // Backpacks equip into the slot with index 3.
    internal class DisplayFullBody : TelvaRen.Core.Feature
    {
        /// <summary>
        /// Compared against currentSelectedSlot: when this slot is selected, the worn pack is not
        /// kept visible.
        /// </summary>
        internal const byte BackpackSlotIndex = 3;

        /// <summary>
        /// The GetHeadOffset postfix returns the forward offset when the character is not climbing.
        /// The side and vertical offsets are zero, so the collision postfix skips applying them.
        /// </summary>
        internal const float CameraForwardOffset = 0.8f;
        internal const float CameraSideOffset = 0f;
        internal const float CameraVerticalOffset = 0f;

        /// <summary>
        /// These are the sphere radius of the terrain line check from head to camera, and the
        /// distance the camera is pulled back from the hit point.
        /// </summary>
        internal const float CameraCollisionRadius = 0.1f;
        internal const float CameraCollisionBackoff = 0.05f;

        /// <summary>
        /// Ragdoll control below this value hides the body. After control returns, the body stays
        /// hidden for ShowDelayAfterRagdoll seconds.
        /// </summary>
        internal const float RagdollControlThreshold = 0.99f;
        internal const float ShowDelayAfterRagdoll = 3f;

        /// <summary>
        /// Holds the enabled instance, or null; the patches read it only through Active.
        /// </summary>
        private static DisplayFullBody _activeFeature;

        internal static bool Active => _activeFeature != null;

        public DisplayFullBody()
        {
            Name = "Display Full Body";
            Description =
                "Displays your full character body, including skeleton form, " +
                "and equipped backpack while in first person.";
        }

        protected override void OnEnable()
        {
            _activeFeature = this;
            // Clears ragdoll timing, any hidden skeleton head and any revealed pocket renderers,
            // so each enable starts from a known state.
            HideTheBodyUpdatePatch.ResetState();
        }

        protected override void OnDisable()
        {
            // Clears the reference only if this instance set it, so disabling another instance
            // cannot switch off the active one.
            if (ReferenceEquals(_activeFeature, this))
                _activeFeature = null;

            HideTheBodyUpdatePatch.ResetState();
            // Once the feature is inactive, the Update postfix only resets state and sets no
            // visibility, so the local body is explicitly set hidden here.
            HideTheBodyUpdatePatch.ForceFirstPersonHidden();
        }

        public override void OnTick() { }
    }
}

namespace TelvaRen.Features.Self
{
    [HarmonyPatch(typeof(BackpackOnBackVisuals), nameof(BackpackOnBackVisuals.SetViewActive))]
    internal static class BackpackOnBackVisualsSetViewActivePatch
    {
        /// <summary>
        /// Only deactivation is intercepted. It is skipped (by returning false) while the local
        /// handler's LateUpdate is running and this pack should stay visible. Outside that
        /// LateUpdate the handler reference is null, so the call runs normally.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(BackpackOnBackVisuals __instance, bool active)
        {
            if (active)
                return true;

            CharacterBackpackHandler handler = CharacterBackpackHandlerLateUpdatePatch.ActiveLocalLateUpdateHandler;
            if (!handler)
                return true;

            return !CharacterBackpackHandlerLateUpdatePatch.ShouldKeepWornPackVisible(handler, __instance);
        }
    }

    [HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.LateUpdate))]
    internal static class CharacterBackpackHandlerLateUpdatePatch
    {
        /// <summary>
        /// Maps each renderer this patch enabled to its pocket item. Only these renderers are ever
        /// disabled again by RestoreVanillaPocketVisibility.
        /// </summary>
        private static readonly Dictionary<Renderer, Item> RevealedPocketRenderers =
            new Dictionary<Renderer, Item>();
        /// <summary>
        /// Caches the renderers of each pocket item, found once with GetComponentsInChildren and
        /// pruned when the item leaves the visuals' spawned set.
        /// </summary>
        private static readonly Dictionary<Item, Renderer[]> PocketRendererCache =
            new Dictionary<Item, Renderer[]>();
        /// <summary>
        /// Reusable scratch lists, so entries are removed after enumeration rather than while a
        /// dictionary is being enumerated.
        /// </summary>
        private static readonly List<Item> StalePocketItems = new List<Item>();
        private static readonly List<Renderer> StaleTrackedRenderers = new List<Renderer>();

        /// <summary>
        /// Set by the prefix only for the local handler and cleared by the finalizer, so it is
        /// non-null only during that handler's LateUpdate.
        /// </summary>
        internal static CharacterBackpackHandler ActiveLocalLateUpdateHandler { get; private set; }

        [HarmonyPrefix]
        private static void Prefix(CharacterBackpackHandler __instance)
        {
            CharacterBackpackHandler localHandler = Character.localCharacter?.refs?.backpackHandler;

            ActiveLocalLateUpdateHandler =
                DisplayFullBody.Active && localHandler == __instance
                    ? __instance
                    : null;
        }

        [HarmonyPostfix]
        private static void Postfix(CharacterBackpackHandler __instance)
        {
            if (!DisplayFullBody.Active)
                return;

            if (!__instance)
                return;

            Character localCharacter = Character.localCharacter;
            if (!localCharacter)
            {
                // With no local character, any revealed pocket renderers are turned off again.
                RestoreVanillaPocketVisibility();
                return;
            }

            // Handlers belonging to other characters are left untouched.
            if (localCharacter.refs?.backpackHandler != __instance)
                return;

            BackpackOnBackVisuals visuals = __instance.activeBackpackVisuals;
            if (!ShouldKeepWornPackVisible(__instance, visuals))
            {
                RestoreVanillaPocketVisibility();
                return;
            }

            // Activation goes through the game's own method; the SetViewActive prefix lets
            // activation calls through.
            if (!visuals.view.activeSelf)
                visuals.SetViewActive(true);

            RevealPocketItems(visuals);
        }

        /// <summary>
        /// Runs even when LateUpdate throws, so the handler reference never outlives the call. The
        /// original exception is returned and still propagates.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            ActiveLocalLateUpdateHandler = null;
            return __exception;
        }

        /// <summary>
        /// Returns true only when all of these hold: the feature is active, this is the local
        /// character's handler, the body is currently shown, the player is not spectating, a
        /// backpack type is worn, the backpack slot is not selected, and the visuals are the
        /// handler's active ones.
        /// </summary>
        internal static bool ShouldKeepWornPackVisible(
            CharacterBackpackHandler handler,
            BackpackOnBackVisuals visuals)
        {
            if (!DisplayFullBody.Active ||
                !handler ||
                !visuals ||
                !visuals.view)
            {
                return false;
            }

            Character localCharacter = Character.localCharacter;
            if (!localCharacter ||
                localCharacter.refs?.backpackHandler != handler)
            {
                return false;
            }

            if (!HideTheBodyUpdatePatch.BodyIsVisible ||
                MainCameraMovement.IsSpectating)
            {
                return false;
            }

            global::Player player = localCharacter.player;
            CharacterRefs refs = localCharacter.refs;
            if (refs == null)
                return handler.activeBackpackVisuals == visuals;

            CharacterItems items = refs.items;
            BackpackSlot backpackSlot = player ? player.backpackSlot : null;

            if (!items ||
                backpackSlot == null ||
                backpackSlot.backpackType == BackpackType.None)
            {
                return false;
            }

            // currentSelectedSlot is optional. When it holds the backpack slot index, the pack
            // counts as selected rather than worn.
            Optionable<byte> selectedSlot = items.currentSelectedSlot;
            if (selectedSlot.IsSome &&
                selectedSlot.Value == DisplayFullBody.BackpackSlotIndex)
            {
                return false;
            }

            return handler.activeBackpackVisuals == visuals;
        }

        /// <summary>
        /// Disables only renderers that this patch enabled, and only while their item is still
        /// InBackpack. Items taken out keep whatever state the game gave them. Every cache is then
        /// cleared.
        /// </summary>
        internal static void RestoreVanillaPocketVisibility()
        {
            foreach (KeyValuePair<Renderer, Item> revealed in RevealedPocketRenderers)
            {
                Renderer renderer = revealed.Key;
                Item item = revealed.Value;

                if (renderer && item && item.itemState == ItemState.InBackpack)
                    renderer.enabled = false;
            }

            RevealedPocketRenderers.Clear();
            PocketRendererCache.Clear();
            StalePocketItems.Clear();
            StaleTrackedRenderers.Clear();
        }

        /// <summary>
        /// Enables each disabled renderer under each spawned pocket item and records it. Renderers
        /// that are already enabled are not recorded, so restoring never turns off something the
        /// game itself showed.
        /// </summary>
        private static void RevealPocketItems(BackpackVisuals visuals)
        {
            if (visuals.spawnedVisualItems == null)
                return;

            PrunePocketRendererCache(visuals);

            foreach (Item item in visuals.spawnedVisualItems.Values)
            {
                if (!item)
                    continue;

                if (!PocketRendererCache.TryGetValue(item, out Renderer[] renderers))
                {
                    renderers = item.GetComponentsInChildren<Renderer>();
                    PocketRendererCache[item] = renderers;
                }

                foreach (Renderer renderer in renderers)
                {
                    if (!renderer || renderer.enabled)
                        continue;

                    renderer.enabled = true;
                    RevealedPocketRenderers[renderer] = item;
                }
            }
        }

        /// <summary>
        /// Drops cache entries for items that were destroyed or are no longer in
        /// spawnedVisualItems. It also forgets their revealed renderers without changing whether
        /// those renderers are enabled.
        /// </summary>
        private static void PrunePocketRendererCache(BackpackVisuals visuals)
        {
            StalePocketItems.Clear();
            foreach (KeyValuePair<Item, Renderer[]> pair in PocketRendererCache)
            {
                if (!pair.Key ||
                    !visuals.spawnedVisualItems.ContainsValue(pair.Key))
                {
                    StalePocketItems.Add(pair.Key);
                }
            }

            foreach (Item staleItem in StalePocketItems)
            {
                PocketRendererCache.Remove(staleItem);
                StaleTrackedRenderers.Clear();
                foreach (KeyValuePair<Renderer, Item> revealed in RevealedPocketRenderers)
                {
                    if (revealed.Value == staleItem)
                        StaleTrackedRenderers.Add(revealed.Key);
                }

                foreach (Renderer staleRenderer in StaleTrackedRenderers)
                    RevealedPocketRenderers.Remove(staleRenderer);
            }
        }
    }
}

namespace TelvaRen.Features.Self
{
    [HarmonyPatch(typeof(HideTheBody), nameof(HideTheBody.Update))]
    internal static class HideTheBodyUpdatePatch
    {
        /// <summary>
        /// Read by reflection to find which character a HideTheBody belongs to. If it is null, the
        /// postfix and ForceFirstPersonHidden do nothing.
        /// </summary>
        private static readonly FieldInfo CharacterField =
            AccessTools.Field(typeof(HideTheBody), "character");

        /// <summary>
        /// The code treats 0 as shown and 1 as hidden when passing visibility to SetShowing.
        /// </summary>
        private const float BodyVisible = 0f;
        private const float BodyHidden = 1f;

        /// <summary>
        /// _ragdollExitTime is -1 before any ragdoll and while ragdolling; otherwise it holds the
        /// Time.time at which control came back.
        /// </summary>
        private static bool _wasInRagdoll;
        private static float _ragdollExitTime = -1f;

        /// <summary>
        /// The skeleton head swap: the renderer that was changed, its saved bones and the
        /// zero-scaled proxy. RestoreSkeletonHead undoes all three.
        /// </summary>
        private static SkinnedMeshRenderer _headHiddenSkeleton;
        private static Transform[] _originalSkeletonBones;
        private static Transform _hiddenSkeletonHead;

        /// <summary>
        /// True when the last postfix for the local character chose to show the body; the backpack
        /// patch reads it.
        /// </summary>
        internal static bool BodyIsVisible { get; private set; }

        internal static void ResetState()
        {
            _wasInRagdoll = false;
            _ragdollExitTime = -1f;
            BodyIsVisible = false;
            RestoreSkeletonHead();
            CharacterBackpackHandlerLateUpdatePatch.RestoreVanillaPocketVisibility();
        }

        internal static void ForceFirstPersonHidden()
        {
            if (CharacterField == null)
                return;

            // Scans every HideTheBody and hides the first one whose character is local.
            HideTheBody[] bodies = Object.FindObjectsByType<HideTheBody>(
                FindObjectsSortMode.None);

            foreach (HideTheBody instance in bodies)
            {
                if (!instance)
                    continue;

                if (!(CharacterField.GetValue(instance) is Character character) ||
                    !character ||
                    !character.IsLocal)
                {
                    continue;
                }

                SetBodyVisibility(instance, BodyHidden);
                return;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(HideTheBody __instance)
        {
            if (CharacterField == null)
                return;

            Character character = CharacterField.GetValue(__instance) as Character;
            if (!character || !character.IsLocal)
                return;

            if (!DisplayFullBody.Active)
            {
                ResetState();
                return;
            }

            float visibility = GetVisibility(character);
            BodyIsVisible = Mathf.Approximately(visibility, BodyVisible);
            SetBodyVisibility(__instance, visibility);
        }

        /// <summary>
        /// Example with the 3-second delay: control drops to 0.5 at t=10, so the body is hidden.
        /// Control returns to 1 at t=12, so _ragdollExitTime = 12. At t=14.9 the body is still
        /// hidden (2.9 &lt; 3), and from t=15 it is shown.
        /// </summary>
        private static float GetVisibility(Character character)
        {
            if (!character.data)
                return BodyHidden;

            if (character.data.currentRagdollControll < DisplayFullBody.RagdollControlThreshold)
            {
                _wasInRagdoll = true;
                _ragdollExitTime = -1f;
                return BodyHidden;
            }

            if (_wasInRagdoll)
            {
                _wasInRagdoll = false;
                _ragdollExitTime = Time.time;
            }

            return _ragdollExitTime >= 0f &&
                   Time.time - _ragdollExitTime < DisplayFullBody.ShowDelayAfterRagdoll
                ? BodyHidden
                : BodyVisible;
        }

        #region Skeleton head

        /// <summary>
        /// Hides the skeleton's head by rebinding the Head bone and every bone under it to a proxy
        /// with zero scale, which collapses those vertices to a point. The original bones array is
        /// cloned first so it can be restored.
        /// </summary>
        private static void SetSkeletonHeadHidden(SkinnedMeshRenderer skeleton, bool hidden)
        {
            if (!hidden)
            {
                RestoreSkeletonHead();
                return;
            }

            // Already applied to this skeleton and the proxy still exists, so there is nothing to
            // do.
            if (_headHiddenSkeleton == skeleton && _hiddenSkeletonHead)
                return;

            // Undoes any earlier swap, possibly on another skeleton, before starting again.
            RestoreSkeletonHead();

            Transform[] bones = skeleton.bones;
            Transform head = null;
            foreach (Transform bone in bones)
            {
                if (bone && bone.name == "Head")
                {
                    head = bone;
                    break;
                }
            }

            // If no bone is named Head, the skeleton is left unchanged.
            if (!head)
                return;

            // HideAndDontSave keeps the proxy out of the hierarchy view and out of saved scenes.
            var proxyObject = new GameObject("TelvaRen Hidden Skeleton Head")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _hiddenSkeletonHead = proxyObject.transform;
            // Passing false for worldPositionStays puts the proxy at the head's origin, so the
            // collapsed vertices sit at the head position.
            _hiddenSkeletonHead.SetParent(head, false);
            _hiddenSkeletonHead.localScale = Vector3.zero;

            _headHiddenSkeleton = skeleton;
            _originalSkeletonBones = (Transform[])bones.Clone();

            for (int index = 0; index < bones.Length; index++)
            {
                if (bones[index] && (bones[index] == head || bones[index].IsChildOf(head)))
                    bones[index] = _hiddenSkeletonHead;
            }

            // The bones getter returns a copy, so the edited array has to be assigned back.
            skeleton.bones = bones;
        }

        /// <summary>
        /// Puts the saved bones back, destroys the proxy and clears all three fields. It does
        /// nothing when no swap is active.
        /// </summary>
        private static void RestoreSkeletonHead()
        {
            if (_headHiddenSkeleton && _originalSkeletonBones != null)
                _headHiddenSkeleton.bones = _originalSkeletonBones;

            if (_hiddenSkeletonHead)
                Object.Destroy(_hiddenSkeletonHead.gameObject);

            _headHiddenSkeleton = null;
            _originalSkeletonBones = null;
            _hiddenSkeletonHead = null;
        }

        #endregion

        /// <summary>
        /// The skeleton is changed only when it is active and using its first-person or
        /// third-person mesh; otherwise any head swap is undone. Body, sash, medal and each costume
        /// then receive the visibility through SetShowing.
        /// </summary>
        private static void SetBodyVisibility(HideTheBody instance, float visibility)
        {
            if (!instance)
                return;

            CustomizationRefs refs = instance.refs;

            if (refs &&
                refs.skeletonRenderer is SkinnedMeshRenderer skeleton &&
                skeleton &&
                skeleton.gameObject.activeInHierarchy &&
                (skeleton.sharedMesh == refs.skeletonFirstPerson ||
                 skeleton.sharedMesh == refs.skeletonThirdPerson))
            {
                // hideSkeleton is true when the body is being shown. It selects the third-person
                // mesh and material and turns on head hiding; otherwise the first-person pair is
                // restored.
                bool hideSkeleton = Mathf.Approximately(visibility, BodyVisible);
                Mesh representation = hideSkeleton
                    ? refs.skeletonThirdPerson
                    : refs.skeletonFirstPerson;
                Material material = hideSkeleton
                    ? refs.skeletonThirdPersonMat
                    : refs.skeletonFirstPersonMat;

                if (representation && material)
                {
                    if (skeleton.sharedMesh != representation)
                        skeleton.sharedMesh = representation;

                    if (skeleton.sharedMaterial != material)
                        skeleton.sharedMaterial = material;
                }

                // The head is hidden only when both the third-person mesh and its material exist.
                SetSkeletonHeadHidden(skeleton,
                    hideSkeleton && representation && material);
            }
            else
            {
                RestoreSkeletonHead();
            }

            if (instance.body)
                instance.SetShowing(instance.body, visibility);

            if (instance.sash)
                instance.SetShowing(instance.sash, visibility);

            if (instance.medal)
                instance.SetShowing(instance.medal, visibility);

            if (instance.costumes == null)
                return;

            foreach (SkinnedMeshRenderer costume in instance.costumes)
            {
                if (costume)
                    instance.SetShowing(costume, visibility);
            }
        }
    }
}
