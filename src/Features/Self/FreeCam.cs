/*
 * Provides a free-flying camera for the local player while their body is held in place. OnEnable
 * saves the main camera's transform, switches off the game's own camera controller and pins the
 * body, which is the character or its active ghost. After that, each OnTick re-pins the body and
 * moves the camera from mouse and key input. OnDisable writes every saved value back. Any lost or
 * changed reference, manual spectating or a scene change sets Enabled to false so that same
 * restore runs. While flying, the static IsActive flag makes the input patch blank the character's
 * own controls, and the slider features write the static tuning values.
 */
using System;
using TelvaRen.Core;
using TelvaRen.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Features.Self
{
    /// <summary>
    /// Detaches the camera and flies it freely while the player's body stays
    /// frozen where the toggle was activated.
    /// </summary>
    public class FreeCam : Feature
    {
        public FreeCam()
        {
            Name        = "Free Cam";
            Description = "Detaches the camera for free flight while your body stays frozen in place. WASD moves, mouse looks, Space/E ascends, Ctrl/Q descends, Shift sprints.";
        }

        /// <summary>
        /// Set only after OnEnable has finished all its setup, and cleared first in OnDisable, so
        /// the input patch acts only while the camera is actually detached.
        /// </summary>
        public static bool IsActive { get; private set; }

        /// <summary>
        /// These are static so the slider features can write them. DriveCamera reads them every
        /// frame, floors Speed at 0.5 and SprintMultiplier at 1, and treats a Smoothing of 0.01 or
        /// less as no smoothing.
        /// </summary>
        public static float Speed           { get; set; } = 12f;
        public static float SprintMultiplier { get; set; } = 3f;
        public static float Smoothing       { get; set; } = 12f;
        public static float Sensitivity     { get; set; } = 4f;

        /// <summary>
        /// Keeps pitch one degree short of straight up or down, so the view never flips over the
        /// top.
        /// </summary>
        private const float PitchLimit = 89f;

        /// <summary>
        /// FreezeBody captures the body's pose and its prior movement-enabled, kinematic and
        /// constraint values, and UnfreezeBody writes them back.
        /// </summary>
        private Transform _frozenBody;
        private Vector3 _bodyFrozenPosition;
        private Quaternion _bodyFrozenRotation;
        private Behaviour _bodyMovementBehaviour;
        private bool _bodyMovementWasEnabled;
        private Rigidbody _bodyRigidbody;
        private bool _bodyRigidbodyWasKinematic;
        private RigidbodyConstraints _bodyOriginalConstraints;
        /// <summary>
        /// Set only when a Rigidbody was found and read, so UnfreezeBody never writes back
        /// constraints it did not capture.
        /// </summary>
        private bool _hasBodyRigidbodyState;

        private Camera _camera;
        private Transform _originalParent;
        /// <summary>
        /// RestoreCameraState uses this with a liveness check on _originalParent: a parent that has
        /// been destroyed since capture makes the restore fall back to world-space values.
        /// </summary>
        private bool _hadOriginalParent;
        private bool _hasOriginalCameraState;
        private Vector3 _originalCameraLocalPosition;
        private Quaternion _originalCameraLocalRotation;
        private Vector3 _originalCameraLocalScale;
        private Vector3 _originalCameraWorldPosition;
        private Quaternion _originalCameraWorldRotation;
        private MainCameraMovement _cameraMovement;
        private bool _cameraMovementWasEnabled;
        /// <summary>
        /// Set only when a MainCameraMovement was found, so the restore leaves the enabled state
        /// alone if none existed.
        /// </summary>
        private bool _hasCameraMovementState;

        /// <summary>
        /// Yaw and pitch, in degrees, are the source of truth for orientation; the camera rotation
        /// is rebuilt from them each frame rather than accumulated.
        /// </summary>
        private float _yaw;
        private float _pitch;
        /// <summary>
        /// Smoothed world-space velocity in units per second, carried between frames and reset on
        /// enable and disable.
        /// </summary>
        private Vector3 _velocity;

        protected override void OnEnable()
        {
            // Spectating and free cam both own the camera parent/transform, so
            // they must be mutually exclusive.
            if (Features.Player.PlayerSpectate.Instance.Enabled)
                Features.Player.PlayerSpectate.Instance.Enabled = false;

            // Both checks fail before any state is captured, so nothing needs to be restored on
            // these early exits.
            Transform body = ResolveLocalBody();
            if (!body)
            {
                NotificationSystem.Push("Free Cam", "No local character or ghost was found.", NotificationKind.Warning);
                SetEnabledSilently(false);
                return;
            }

            _camera = Camera.main;
            if (!_camera)
            {
                NotificationSystem.Push("Free Cam", "Main camera was not found.", NotificationKind.Warning);
                SetEnabledSilently(false);
                return;
            }

            // The transform is saved before the game's controller is switched off, so a later
            // restore returns the pose from before activation.
            StoreCameraState(_camera.transform);
            DisableGameCameraMovement();
            FreezeBody(body);

            // Seed the look direction from the camera's current orientation so
            // the camera does not snap on activation.
            Vector3 euler = _camera.transform.rotation.eulerAngles;
            _yaw   = euler.y;
            // Unity reports pitch in the range 0 to 360. A camera tilted 30 degrees upward reads
            // 330, which becomes -30 here.
            _pitch = NormalizePitch(euler.x);
            _velocity = Vector3.zero;

            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            IsActive = true;
        }

        protected override void OnDisable()
        {
            // Unsubscribing first prevents the scene handler from re-entering while the restore
            // runs.
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            IsActive = false;
            // Unfreezing happens whether or not the camera is still alive; each restore step
            // checks its own references.
            UnfreezeBody();

            if (_camera && _hasOriginalCameraState)
                RestoreCameraState(_camera.transform);

            RestoreGameCameraMovement();

            _camera = null;
            _cameraMovement = null;
            _hasCameraMovementState = false;
            _hasOriginalCameraState = false;
            _velocity = Vector3.zero;
        }

        public override void OnTick()
        {
            if (!Enabled) return;

            // Finalize when the player is gone, dead, or has swapped bodies —
            // OnDisable restores the camera.
            Transform body = ResolveLocalBody();
            // A swapped body also ends free cam. For example, when the character dies and its
            // ghost becomes active, ResolveLocalBody returns the ghost, which differs from
            // _frozenBody.
            if (!body || _frozenBody == null || body != _frozenBody || !_camera)
            {
                Enabled = false;
                return;
            }

            if (Features.Player.PlayerSpectate.IsManualSpectating)
            {
                Enabled = false;
                return;
            }

            // The body is re-pinned before the camera moves, every tick.
            KeepBodyFrozen();
            DriveCamera();
        }

        private void OnActiveSceneChanged(Scene previous, Scene next)
        {
            // A scene change invalidates both the camera and the body references;
            // restore cleanly rather than fighting the new scene.
            Enabled = false;
        }

        private void DriveCamera()
        {
            Transform t = _camera.transform;
            // Unscaled time keeps flight speed independent of the game's time scale.
            float dt = Time.unscaledDeltaTime;
            // While a menu captures input, look and movement are ignored, but the existing
            // velocity still eases toward zero.
            bool eventSystemWantsKeyboard = MenuInputCapture.BlocksPlayerInput;

            if (!eventSystemWantsKeyboard)
            {
                _yaw += Input.GetAxisRaw("Mouse X") * Sensitivity;
                // Mouse Y is subtracted because a positive Euler pitch tilts the view downward.
                _pitch = Mathf.Clamp(_pitch - Input.GetAxisRaw("Mouse Y") * Sensitivity, -PitchLimit, PitchLimit);
            }

            Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);

            Vector3 input = Vector3.zero;
            if (!eventSystemWantsKeyboard)
            {
                if (Input.GetKey(KeyCode.W)) input += rotation * Vector3.forward;
                if (Input.GetKey(KeyCode.S)) input -= rotation * Vector3.forward;
                if (Input.GetKey(KeyCode.D)) input += rotation * Vector3.right;
                if (Input.GetKey(KeyCode.A)) input -= rotation * Vector3.right;
                // Vertical movement uses world up rather than the look rotation, so ascending does
                // not depend on where the camera points.
                if (Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.E)) input += Vector3.up;
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.Q)) input -= Vector3.up;
            }

            float speed = Mathf.Max(0.5f, Speed);
            if (!eventSystemWantsKeyboard && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                speed *= Mathf.Max(1f, SprintMultiplier);

            // Normalizing keeps diagonal speed equal to straight speed. W+D at Speed 12 moves at
            // 12 rather than about 17, and holding Shift with a multiplier of 3 gives 36.
            Vector3 target = input.sqrMagnitude > 0f ? input.normalized * speed : Vector3.zero;
            // The factor 1 - exp(-Smoothing*dt) does not depend on frame rate. With Smoothing 12
            // and dt 1/60, it is 1 - e^-0.2 ≈ 0.18, so velocity closes about 18% of the gap each
            // frame.
            _velocity = Smoothing > 0.01f
                ? Vector3.Lerp(_velocity, target, 1f - Mathf.Exp(-Smoothing * dt))
                : target;

            t.position += _velocity * dt;
            t.rotation = rotation;
        }

        private static float NormalizePitch(float pitch)
        {
            // Folds 180 to 360 into -180 to 0 before clamping.
            if (pitch > 180f) pitch -= 360f;
            return Mathf.Clamp(pitch, -PitchLimit, PitchLimit);
        }

        private static Transform ResolveLocalBody()
        {
            // An active ghost takes priority over the character. A dead character with no active
            // ghost returns null, which ends free cam.
            Character character = Character.localCharacter;
            if (!character)
                return null;

            PlayerGhost ghost = character.Ghost;
            if (ghost && ghost.gameObject.activeInHierarchy)
                return ghost.transform;

            if (character.data != null && character.data.dead)
                return null;

            return character.transform;
        }

        private void FreezeBody(Transform body)
        {
            _frozenBody = body;
            _bodyFrozenPosition = body.position;
            _bodyFrozenRotation = body.rotation;

            Character character = Character.localCharacter;
            // The movement component is switched off only when the frozen body is the character
            // itself, never a ghost.
            _bodyMovementBehaviour = character && body == character.transform
                ? character.refs?.movement
                : null;
            if (_bodyMovementBehaviour)
            {
                _bodyMovementWasEnabled = _bodyMovementBehaviour.enabled;
                _bodyMovementBehaviour.enabled = false;
            }

            // Falls back to a Rigidbody on a child object when the body itself has none.
            _bodyRigidbody = body.GetComponent<Rigidbody>() ?? body.GetComponentInChildren<Rigidbody>();
            if (_bodyRigidbody)
            {
                _hasBodyRigidbodyState = true;
                _bodyOriginalConstraints = _bodyRigidbody.constraints;
                _bodyRigidbodyWasKinematic = _bodyRigidbody.isKinematic;

                // Velocities are zeroed before switching to kinematic, so no residual motion
                // remains when the body is later released.
                _bodyRigidbody.linearVelocity = Vector3.zero;
                _bodyRigidbody.angularVelocity = Vector3.zero;
                _bodyRigidbody.isKinematic = true;
                _bodyRigidbody.constraints = RigidbodyConstraints.FreezeAll;
            }
        }

        private void KeepBodyFrozen()
        {
            if (!_frozenBody)
                return;

            if (_bodyRigidbody)
            {
                _bodyRigidbody.linearVelocity = Vector3.zero;
                _bodyRigidbody.angularVelocity = Vector3.zero;
            }

            // The pose is rewritten every tick, even for a kinematic body, to undo movement
            // applied by other scripts.
            _frozenBody.position = _bodyFrozenPosition;
            _frozenBody.rotation = _bodyFrozenRotation;
        }

        private void UnfreezeBody()
        {
            if (_bodyMovementBehaviour)
                _bodyMovementBehaviour.enabled = _bodyMovementWasEnabled;

            if (_bodyRigidbody && _hasBodyRigidbodyState)
            {
                _bodyRigidbody.constraints = _bodyOriginalConstraints;
                _bodyRigidbody.isKinematic = _bodyRigidbodyWasKinematic;
                // The body resumes physics from rest.
                _bodyRigidbody.linearVelocity = Vector3.zero;
                _bodyRigidbody.angularVelocity = Vector3.zero;
            }

            _frozenBody = null;
            _bodyMovementBehaviour = null;
            _bodyRigidbody = null;
            _hasBodyRigidbodyState = false;
        }

        private void StoreCameraState(Transform cameraTransform)
        {
            _hasOriginalCameraState = true;
            _originalParent = cameraTransform.parent;
            _hadOriginalParent = _originalParent != null;
            _originalCameraWorldPosition = cameraTransform.position;
            _originalCameraWorldRotation = cameraTransform.rotation;
            _originalCameraLocalPosition = cameraTransform.localPosition;
            _originalCameraLocalRotation = cameraTransform.localRotation;
            _originalCameraLocalScale = cameraTransform.localScale;
        }

        private void RestoreCameraState(Transform cameraTransform)
        {
            // Local values are restored only under a parent that still exists; otherwise the
            // camera is detached and placed by its saved world pose.
            if (_hadOriginalParent && _originalParent)
            {
                cameraTransform.SetParent(_originalParent, false);
                cameraTransform.localPosition = _originalCameraLocalPosition;
                cameraTransform.localRotation = _originalCameraLocalRotation;
                cameraTransform.localScale = _originalCameraLocalScale;
            }
            else
            {
                cameraTransform.SetParent(null, true);
                cameraTransform.position = _originalCameraWorldPosition;
                cameraTransform.rotation = _originalCameraWorldRotation;
                cameraTransform.localScale = _originalCameraLocalScale;
            }
        }

        private void DisableGameCameraMovement()
        {
            // The camera's parents are searched first, then the whole scene as a fallback.
            _cameraMovement = _camera != null ? _camera.GetComponentInParent<MainCameraMovement>() : null;
            if (!_cameraMovement)
                _cameraMovement = UnityEngine.Object.FindFirstObjectByType<MainCameraMovement>();
            if (!_cameraMovement)
                return;

            _hasCameraMovementState = true;
            _cameraMovementWasEnabled = _cameraMovement.enabled;
            _cameraMovement.enabled = false;
        }

        private void RestoreGameCameraMovement()
        {
            if (_cameraMovement && _hasCameraMovementState)
                _cameraMovement.enabled = _cameraMovementWasEnabled;

            _cameraMovement = null;
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class FreeCamInputSuppressPatch
    {
        /// <summary>
        /// Runs after the game samples input. While free cam is active it clears every movement,
        /// look and action value on the local character's CharacterInput, so the same keys drive
        /// only the camera. Other CharacterInput instances are left untouched.
        /// </summary>
        private static void Postfix(CharacterInput __instance)
        {
            if (!FreeCam.IsActive) return;

            Character character = Character.localCharacter;
            if (!character || !character.input || !__instance || character.input != __instance)
                return;

            __instance.movementInput = Vector2.zero;
            __instance.lookInput = Vector2.zero;
            __instance.scrollInput = 0f;
            __instance.crouchIsPressed = false;
            __instance.crouchWasPressed = false;
            __instance.crouchToggleWasPressed = false;
            __instance.sprintWasPressed = false;
            __instance.sprintIsPressed = false;
            __instance.sprintToggleIsPressed = false;
            __instance.sprintToggleWasPressed = false;
            __instance.jumpWasPressed = false;
            __instance.jumpIsPressed = false;
            __instance.interactWasPressed = false;
            __instance.interactIsPressed = false;
            __instance.interactWasReleased = false;
            __instance.emoteIsPressed = false;
            __instance.dropWasPressed = false;
            __instance.dropIsPressed = false;
            __instance.dropWasReleased = false;
            __instance.usePrimaryWasPressed = false;
            __instance.usePrimaryIsPressed = false;
            __instance.usePrimaryWasReleased = false;
            __instance.useSecondaryWasPressed = false;
            __instance.useSecondaryIsPressed = false;
            __instance.useSecondaryWasReleased = false;
            __instance.pingWasPressed = false;
            __instance.selectBackpackWasPressed = false;
            __instance.scrollBackwardWasPressed = false;
            __instance.scrollForwardWasPressed = false;
            __instance.scrollBackwardIsPressed = false;
            __instance.scrollForwardIsPressed = false;
            __instance.selectSlotForwardWasPressed = false;
            __instance.selectSlotBackwardWasPressed = false;
            __instance.unselectSlotWasPressed = false;
        }
    }

    public class FreeCamSpeed : NumberFeature
    {
        public FreeCamSpeed()
        {
            Name = "Free Cam Speed"; Description = "Base free cam movement speed.";
            // The slider starts from the current static value, so the UI matches what DriveCamera
            // uses.
            Min = 1f; Max = 100f; Value = FreeCam.Speed; Step = 1f; Decimals = 0; Unit = " u/s";
        }
        protected override void OnValueChanged(float newValue) => FreeCam.Speed = newValue;
    }

    public class FreeCamSprintMultiplier : NumberFeature
    {
        public FreeCamSprintMultiplier()
        {
            Name = "Free Cam Sprint"; Description = "Speed multiplier applied while holding Shift.";
            // The lower bound of 1 matches the floor DriveCamera applies, so sprint never slows
            // the camera.
            Min = 1f; Max = 10f; Value = FreeCam.SprintMultiplier; Step = 0.5f; Decimals = 1; Unit = "x";
        }
        protected override void OnValueChanged(float newValue) => FreeCam.SprintMultiplier = newValue;
    }

    public class FreeCamSmoothing : NumberFeature
    {
        public FreeCamSmoothing()
        {
            Name = "Free Cam Smoothing"; Description = "Movement smoothing strength. 0 gives instant, raw movement; higher values ease in and out.";
            // At 0 the value falls below DriveCamera's 0.01 threshold, so velocity jumps straight
            // to the target.
            Min = 0f; Max = 20f; Value = FreeCam.Smoothing; Step = 1f; Decimals = 0;
        }
        protected override void OnValueChanged(float newValue) => FreeCam.Smoothing = newValue;
    }

    public class FreeCamSensitivity : NumberFeature
    {
        public FreeCamSensitivity()
        {
            Name = "Free Cam Sensitivity"; Description = "Mouse look sensitivity for the free cam.";
            // The value is multiplied with the raw mouse axis each frame to give degrees of yaw or
            // pitch.
            Min = 0.5f; Max = 10f; Value = FreeCam.Sensitivity; Step = 0.5f; Decimals = 1;
        }
        protected override void OnValueChanged(float newValue) => FreeCam.Sensitivity = newValue;
    }
}
