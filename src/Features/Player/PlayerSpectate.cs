/*
 * Lets the local player watch another selected player, either by driving the game's own spectate
 * camera (Regular) or through a picture-in-picture runtime. Enabling Regular mode snapshots the
 * camera's spectating flag, zoom, target and the local character's spectate zoom, and disabling
 * writes them back. Harmony patches check IsManualSpectating and OwnsCamera to send target
 * selection to the chosen player, move the view to a dead target's ghost, and clear the local
 * player's gameplay input. A LateUpdate transpiler widens the native spectate condition, and
 * Regular mode can only start once that transpiler has matched. A second selection patch aims the
 * camera at the carrier while the local player is carried alive, raises the zoom ceiling, and
 * restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TelvaRen.Core;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TelvaRen.Features.Player
{
    public sealed class PlayerSpectate : VectorBoolFeature, IMenuRowProvider
    {
        /// <summary>
        /// Single shared instance, so the static Harmony patches can read this feature's captured
        /// state.
        /// </summary>
        public static readonly PlayerSpectate Instance = new();
        /// <summary>
        /// These field refs read and write private fields on a given camera instance; OnEnable
        /// reads them into the snapshot and OnDisable writes the snapshot back.
        /// </summary>
        private static readonly AccessTools.FieldRef<MainCameraMovement, bool> Spectating =
            AccessTools.FieldRefAccess<MainCameraMovement, bool>("isSpectating");
        private static readonly AccessTools.FieldRef<MainCameraMovement, float> Zoom =
            AccessTools.FieldRefAccess<MainCameraMovement, float>("spectateZoom");
        /// <summary>
        /// specCharacter is a static property, so its setter becomes an Action&lt;Character&gt;
        /// that takes no camera instance.
        /// </summary>
        private static readonly Action<Character> SetTarget =
            AccessTools.MethodDelegate<Action<Character>>(AccessTools.PropertySetter(typeof(MainCameraMovement), "specCharacter"));
        /// <summary>
        /// True only after every snapshot field is filled, so OnDisable restores nothing when
        /// enable returned early or threw. PiP mode never sets it.
        /// </summary>
        private bool _captured;
        private Character? _local, _previousTarget;
        private MainCameraMovement? _movement;
        private SpectatePipRuntime? _pip;
        private bool _previousSpectating;
        private float _previousZoom, _previousLocalZoom;
        /// <summary>
        /// Set by the LateUpdate transpiler after it matches; Regular mode refuses to start while
        /// this is false.
        /// </summary>
        internal static bool NativeCameraPatchReady;
        /// <summary>
        /// Needs all five conditions. If the local character changes, this turns false at once,
        /// before OnTick gets to switch the feature off.
        /// </summary>
        public static bool IsManualSpectating => Instance.Enabled && Instance._captured && Instance._movement && Instance.CurrentMode == PlayerSpectateMode.Regular && Instance._local == Character.localCharacter;
        private PlayerSpectate()
        {
            Name = "Spectate";
            Description = "Native orbit and zoom, or a player POV window. Drag its title or resize its corner; scroll over the preview to adjust FOV.";
            ConfigureOptions(new[] { "Regular", "Picture in Picture" });
        }
        /// <summary>
        /// SelectedIndex follows the option order given to ConfigureOptions: 0 is Regular, 1 is
        /// Picture in Picture.
        /// </summary>
        private PlayerSpectateMode CurrentMode => (PlayerSpectateMode)SelectedIndex;
        public IEnumerable<object> GetRows(string category) => Array.Empty<object>();
        protected override void OnEnable()
        {
            try
            {
                // A valid target must exist before anything is subscribed or captured; without one
                // the feature turns itself off.
                if (!GetValidTarget()) { Enabled = false; return; }
                SceneManager.activeSceneChanged += OnSceneChanged;
                // PiP returns before capturing the camera, so IsManualSpectating stays false and
                // the native camera patches leave the camera alone. The first frame is drawn at
                // once.
                if (CurrentMode == PlayerSpectateMode.PictureInPicture) { _pip = new(); _pip.Tick(GetValidTarget()!); return; }
                // The catch below logs this and turns the feature off.
                if (!NativeCameraPatchReady) throw new InvalidOperationException("The native camera patch is unavailable.");
                TelvaRen.Features.Self.Free_Cam.FreeCam? freeCam = FeatureManager.Current?.Find<TelvaRen.Features.Self.Free_Cam.FreeCam>();
                // Free cam is switched off so two features do not drive the camera at the same
                // time.
                if (freeCam != null && freeCam.Enabled) freeCam.Enabled = false;
                _movement = Singleton<MainCameraMovement>.Instance;
                _local = Character.localCharacter;
                // If the camera or local character is missing or inactive, the feature turns off
                // before any state is captured.
                if (!_movement || !_movement.isActiveAndEnabled || !_local || !_local!.data)
                { Enabled = false; return; }
                _previousTarget = MainCameraMovement.specCharacter;
                _previousSpectating = Spectating(_movement);
                _previousZoom = Zoom(_movement);
                _previousLocalZoom = _local.data.spectateZoom;
                // Set only after the whole snapshot is taken, so a throw partway through leaves
                // nothing to restore.
                _captured = true;
                MenuFeatures.PlayerSpectate = true;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("[Spectate] Could not initialize: " + exception.Message);
                Enabled = false;
            }
        }

        public override void OnTick()
        {
            Character? target = GetValidTarget();
            // The camera and local-character checks apply only in Regular mode. PiP depends only
            // on a valid target and the loading screen not being shown.
            if (!target || LoadingScreenHandler.loading || CurrentMode == PlayerSpectateMode.Regular && (!_movement || !_movement!.isActiveAndEnabled || _local != Character.localCharacter))
            { Enabled = false; return; }
            // Regular mode has no per-tick work here; the target is set through the
            // HandleSpecSelection patch.
            if (_pip == null) return;
            try { _pip.Tick(target!); }
            catch (Exception exception) { Plugin.Log?.LogWarning("[Spectate] PiP stopped: " + exception.Message); Enabled = false; }
        }

        protected override void OnDisable()
        {
            // Removing a handler that was never added does nothing, so this is harmless after an
            // early exit from OnEnable.
            SceneManager.activeSceneChanged -= OnSceneChanged;
            _pip?.Dispose(); _pip = null;
            if (_captured)
            {
                if (_movement)
                {
                    Spectating(_movement!) = _previousSpectating;
                    Zoom(_movement!) = _previousZoom;
                    // The Unity null check turns a destroyed previous target into a real null
                    // before it is handed back to the camera.
                    SetTarget(_previousTarget ? _previousTarget : null!);
                }
                // The local zoom is restored separately, because the local character can outlive
                // the camera or disappear without it.
                if (_local && _local!.data) _local.data.spectateZoom = _previousLocalZoom;
            }
            _captured = false;
            _movement = null;
            _local = _previousTarget = null;
            MenuFeatures.PlayerSpectate = false;
        }
        protected override void OnValueChanged(float newValue)
        {
            // When the mode changes while the feature is on, it tears down the old mode and sets
            // up the new one. While off, nothing happens until it is enabled.
            if (!Enabled) return;
            OnDisable();
            OnEnable();
        }
        /// <summary>
        /// ReferenceEquals limits the takeover to the exact camera captured at enable.
        /// </summary>
        internal static bool OwnsCamera(MainCameraMovement movement) => IsManualSpectating && ReferenceEquals(Instance._movement, movement);
        /// <summary>
        /// Returns true only after pointing the camera at the selected player. If there is no valid
        /// target, it also switches the feature off.
        /// </summary>
        internal static bool SelectTarget(MainCameraMovement movement)
        {
            if (!OwnsCamera(movement)) return false;
            Character? target = GetValidTarget();
            if (!target) { Instance.Enabled = false; return false; }
            SetTarget(target!);
            return true;
        }

        /// <summary>
        /// Returns null when there is no local character, nothing is selected, the local player is
        /// selected, or the target has no data. For example, selecting yourself makes OnEnable turn
        /// the feature straight off.
        /// </summary>
        private static Character? GetValidTarget()
        {
            PlayerDirectory.TryGetSelectedCharacter(out Character? target);
            return Character.localCharacter && target && target != Character.localCharacter && target!.data ? target : null;
        }
        /// <summary>
        /// Returns a ghost only for a dead target whose ghost object is active in the hierarchy;
        /// otherwise returns null.
        /// </summary>
        internal static PlayerGhost? GetTargetGhost(Character target)
        {
            PlayerGhost? ghost = target && target.data && target.data.dead ? target.Ghost : null;
            return ghost && ghost!.gameObject.activeInHierarchy ? ghost : null;
        }

        private void OnSceneChanged(Scene previous, Scene next) => Enabled = false;
    }

    /// <summary>
    /// Runs first among prefixes. For the owned camera it skips native selection and reports
    /// SelectTarget's result instead.
    /// </summary>
    [HarmonyPatch(typeof(MainCameraMovement), "HandleSpecSelection")]
    internal static class ManualSpectateSelectionPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MainCameraMovement __instance, ref bool __result)
        {
            if (!PlayerSpectate.OwnsCamera(__instance)) return true;
            __result = PlayerSpectate.SelectTarget(__instance);
            return false;
        }
    }

    /// <summary>
    /// For the owned camera, ghost view is forced off and native Spectate is skipped when no target
    /// can be set. For other cameras, a local player who is carried alive is also denied the ghost
    /// view.
    /// </summary>
    [HarmonyPatch(typeof(MainCameraMovement), "Spectate", new[] { typeof(bool) })]
    internal static class SpectateGhostPolicyPatch
    {
        private static bool Prefix(MainCameraMovement __instance, ref bool useGhost)
        {
            if (PlayerSpectate.OwnsCamera(__instance))
            {
                useGhost = false;
                if (!PlayerSpectate.SelectTarget(__instance)) return false;
                Character target = MainCameraMovement.specCharacter!;
                // Native Spectate runs for a live target, or for a dead target with an active
                // ghost. A dead target without one returns false, so the call is skipped.
                return !target.data!.dead || PlayerSpectate.GetTargetGhost(target);
            }
            if (PiggybackCarryRuntime.IsLocalCarriedAlive()) useGhost = false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "GetSpectatePosition")]
    internal static class ManualSpectateGhostPositionPatch
    {
        /// <summary>
        /// When the dead manually spectated target has an active ghost, the reported spectate
        /// position becomes the ghost's position.
        /// </summary>
        private static void Postfix(Character __instance, ref Vector3 __result)
        {
            if (!PlayerSpectate.IsManualSpectating || __instance != MainCameraMovement.specCharacter) return;
            PlayerGhost? ghost = PlayerSpectate.GetTargetGhost(__instance);
            if (ghost) __result = ghost!.transform.position;
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "SelectSlotWasPressed", new[] { typeof(int) })]
    internal static class SpectateHotbarPatch
    {
        // Hotbar slot presses read as false only for the local player's input and only during
        // manual spectating.
        private static void Postfix(CharacterInput __instance, ref bool __result)
        { if (PlayerSpectate.IsManualSpectating && Character.localCharacter.input == __instance) __result = false; }
    }

    [HarmonyPatch(typeof(CharacterInput), "Sample", new[] { typeof(bool) })]
    internal static class SpectateInputPatch
    {
        // Last priority makes this postfix run after the others, so its cleared values are what
        // the game sees.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CharacterInput __instance)
        {
            if (!PlayerSpectate.IsManualSpectating || Character.localCharacter.input != __instance) return;
            // Movement, actions, slot changes, emote, ping and spectate left/right are all
            // cleared, so the local body stays still and native cycling cannot change the target.
            __instance.movementInput = Vector2.zero;
            __instance.jumpWasPressed = __instance.jumpIsPressed = false;
            __instance.sprintWasPressed = __instance.sprintIsPressed = false;
            __instance.sprintToggleWasPressed = __instance.sprintToggleIsPressed = false;
            __instance.crouchWasPressed = __instance.crouchIsPressed = __instance.crouchToggleWasPressed = false;
            __instance.interactWasPressed = __instance.interactIsPressed = __instance.interactWasReleased = false;
            __instance.dropWasPressed = __instance.dropIsPressed = __instance.dropWasReleased = false;
            __instance.usePrimaryWasPressed = __instance.usePrimaryIsPressed = __instance.usePrimaryWasReleased = false;
            __instance.useSecondaryWasPressed = __instance.useSecondaryIsPressed = __instance.useSecondaryWasReleased = false;
            __instance.selectSlotForwardWasPressed = __instance.selectSlotBackwardWasPressed = false;
            __instance.selectBackpackWasPressed = __instance.unselectSlotWasPressed = false;
            __instance.spectateLeftWasPressed = __instance.spectateRightWasPressed = false;
            __instance.emoteIsPressed = __instance.pingWasPressed = false;
        }
    }

    /// <summary>
    /// Native spectate targeting, positioning and third-person rendering all
    /// depend on the game's spectate condition. Manual spectating and a live
    /// carried player are therefore activated by transpiling that condition.
    /// </summary>
    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate", new Type[] { })]
    internal static class PiggybackCarrySpectateLateUpdatePatch
    {
        private static void Postfix() => PiggybackCarrySpectateSelectionPatch.RestoreZoomIfReleased();

        // Passes every instruction through unchanged. After each load of fullyPassedOut it adds a
        // call to ShouldSpectate, which takes the loaded bool off the stack and pushes the widened
        // result.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo field = AccessTools.Field(typeof(CharacterData), "fullyPassedOut");
            MethodInfo predicate = AccessTools.Method(typeof(PiggybackCarrySpectateLateUpdatePatch), nameof(ShouldSpectate));
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (!instruction.LoadsField(field)) continue;

                // Native code has just loaded local.data.fullyPassedOut.
                // Augment that condition with manual spectating and the
                // player's alive carried state.
                matches++;
                yield return new CodeInstruction(OpCodes.Call, predicate);
            }

            // Runs only after the whole method has been passed through. With zero or several
            // matches it throws and NativeCameraPatchReady stays false.
            if (matches != 1)
                throw new InvalidOperationException("Native spectate condition changed; refusing camera patch.");
            PlayerSpectate.NativeCameraPatchReady = true;
        }

        // Example: a player who is not passed out but is manually spectating gets true, so the
        // native spectate branch runs.
        private static bool ShouldSpectate(bool native) =>
            native || PlayerSpectate.IsManualSpectating || PiggybackCarryRuntime.IsLocalCarriedAlive();
    }

    /// <summary>
    /// Supplies the carrier as spectate target while the local player is
    /// carried and the current target is unavailable, and applies a wider
    /// zoom range for the carried camera.
    /// </summary>
    [HarmonyPatch(typeof(MainCameraMovement), "HandleSpecSelection", new Type[] { })]
    internal static class PiggybackCarrySpectateSelectionPatch
    {
        // Zoom ceiling used only while the local player is carried alive.
        private const float CarriedSpectateZoomMax = 3f;
        // Holds the camera's own ceiling from the first carried frame; null means there is nothing
        // to restore.
        private static float? _defaultSpectateZoomMax;
        private static MainCameraMovement? _zoomOwner;
        internal static void RestoreZoomIfReleased()
        {
            // Called every LateUpdate, so the ceiling returns to normal once the player is no
            // longer carried alive.
            if (!PiggybackCarryRuntime.IsLocalCarriedAlive()) RestoreZoom();
        }
        internal static void RestoreZoom()
        {
            // The ceiling is written back only if its camera still exists, but both stored values
            // are cleared either way.
            if (_zoomOwner && _defaultSpectateZoomMax.HasValue) _zoomOwner!.spectateZoomMax = _defaultSpectateZoomMax.Value;
            _defaultSpectateZoomMax = null;
            _zoomOwner = null;
        }
        private static readonly FieldInfo? SpecCharacterField =
            AccessTools.Field(typeof(MainCameraMovement), "<specCharacter>k__BackingField");

        // Cameras owned by manual spectating are left to the other selection prefix. After a
        // recorded failure, this patch always defers to native code.
        private static bool Prefix(ref bool __result, MainCameraMovement __instance)
        {
            if (PlayerSpectate.OwnsCamera(__instance)) return true;
            if (PiggybackCarryPatchSafety.IsDisabled("MainCameraMovement.HandleSpecSelection carry camera")) return true;
            try
            {
                Character? localCharacter = Character.localCharacter;
                Character? carrier = localCharacter && localCharacter!.data
                    ? localCharacter!.data.carrier
                    : null;
                // Applies only when the local player is carried, not fully passed out, and the
                // carrier can be spectated.
                if (localCharacter && localCharacter!.data && !localCharacter!.data.fullyPassedOut
                    && carrier && carrier!.data && carrier!.data.canBeSpectated)
                {
                    // A current target is kept if it is still spectatable. It is replaced by the
                    // carrier only when missing, lacking data, or not spectatable.
                    bool targetUnavailable = !MainCameraMovement.specCharacter
                        || !MainCameraMovement.specCharacter!.data
                        || !MainCameraMovement.specCharacter!.data.canBeSpectated;
                    if (targetUnavailable) SetSpecCharacter(carrier!);
                    // The original ceiling is stored only once, so later carried frames do not
                    // overwrite it with 3.
                    if (!_defaultSpectateZoomMax.HasValue)
                    {
                        _defaultSpectateZoomMax = __instance.spectateZoomMax;
                        _zoomOwner = __instance;
                    }
                    __instance.spectateZoomMax = CarriedSpectateZoomMax;
                    // Skips native selection and reports success.
                    __result = true;
                    return false;
                }

                // Once the player is no longer carried, a zoom range which was
                // only valid during the carried view must not survive into later
                // native camera selection and zooming.
                RestoreZoom();
                // Native selection then runs as usual.
                return true;
            }
            catch (Exception exception)
            {
                // Any failure disables this carry-camera patch under its key, and native selection
                // takes over.
                PiggybackCarryPatchSafety.Disable("MainCameraMovement.HandleSpecSelection carry camera", exception);
                return true;
            }
        }

        private static void SetSpecCharacter(Character character)
        {
            // A missing backing field throws here, and the Prefix's catch then disables the patch.
            if (SpecCharacterField == null)
                throw new MissingFieldException(typeof(MainCameraMovement).FullName, "<specCharacter>k__BackingField");
            // specCharacter is static; its backing field is set reflectively.
            SpecCharacterField.SetValue(null, character);
        }
    }
}
