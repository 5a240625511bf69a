/*
 * Detaches the main camera for free flight while the local body, living or ghost, is pinned in
 * place. OnEnable records the camera pose, disables the game's camera movement and freezes the
 * body. Each tick then re-pins the body and flies the camera from keyboard and mouse, and
 * OnDisable undoes these steps from the recorded state. A Harmony postfix clears the local
 * character's sampled input while active, so the flight keys don't also drive the character.
 */
using TelvaRen.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Features.Self.Free_Cam
{
    public class FreeCam : Core.Feature
    {
        private const float PitchLimit = 89f;

        private Vector3 _bodyFrozenPosition;
        private Quaternion _bodyFrozenRotation;
        /// <summary>
        /// The character movement component is disabled during free cam and restored to its prior
        /// enabled state afterwards.
        /// </summary>
        private Behaviour? _bodyMovementBehaviour;
        private bool _bodyMovementWasEnabled;
        private RigidbodyConstraints _bodyOriginalConstraints;
        private Rigidbody? _bodyRigidbody;
        private bool _bodyRigidbodyWasKinematic;
        private UnityEngine.Camera? _camera;
        private MainCameraMovement? _cameraMovement;
        private bool _cameraMovementWasEnabled;
        /// <summary>
        /// The body frozen at enable, which OnTick compares with the current body to detect a
        /// switch such as death to ghost.
        /// </summary>
        private Transform? _frozenBody;
        private bool _hadOriginalParent;
        private bool _hasBodyRigidbodyState;
        private bool _hasCameraMovementState;
        private bool _hasOriginalCameraState;
        private Vector3 _originalCameraLocalPosition;
        private Quaternion _originalCameraLocalRotation;
        private Vector3 _originalCameraLocalScale;
        private Vector3 _originalCameraWorldPosition;
        private Quaternion _originalCameraWorldRotation;
        private Transform? _originalParent;
        private float _pitch;
        private Vector3 _velocity;
        private float _yaw;

        public FreeCam()
        {
            Name = "Free Cam";
            Description = "Detaches the camera for free flight while your body stays frozen in place. WASD moves, mouse looks, Space/E ascends, Ctrl/Q descends, Shift sprints.";
        }

        public override string KeybindId => "TelvaRen.Features.Self.FreeCam";

        public static bool IsActive
        {
            // Backed by the shared menu flag, so the input patch can check it without an instance.
            get => MenuFeatures.FreeCam;
            private set => MenuFeatures.FreeCam = value;
        }

        public static float Speed { get; set; } = 12f;
        public static float SprintMultiplier { get; set; } = 3f;
        public static float Smoothing { get; set; } = 12f;
        public static float Sensitivity { get; set; } = 4f;

        protected override void OnEnable()
        {
            // Spectating and free cam both control the camera, so spectating is turned off first.
            if (Player.PlayerSpectate.Instance.Enabled)
            {
                Player.PlayerSpectate.Instance.Enabled = false;
            }

            var body = ResolveLocalBody();
            if (!body)
            {
                NotificationSystem.Push("Free Cam", "No local character or ghost was found.", NotificationKind.Warning);
                // Returns before any camera or body state is stored, so nothing is changed yet.
                SetEnabledSilently(false);
                return;
            }

            _camera = UnityEngine.Camera.main;
            if (!_camera)
            {
                NotificationSystem.Push("Free Cam", "Main camera was not found.", NotificationKind.Warning);
                SetEnabledSilently(false);
                return;
            }

            // The camera pose has to be recorded before anything moves it, and the game's camera
            // driver is stopped before flight so it can't overwrite the position.
            StoreCameraState(_camera.transform);
            DisableGameCameraMovement();
            FreezeBody(body);
            var euler = _camera.transform.rotation.eulerAngles;
            _yaw = euler.y;
            // Starts from the camera's current orientation, so the view doesn't jump when flight
            // begins.
            _pitch = NormalizePitch(euler.x);
            _velocity = Vector3.zero;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            // Set last, so input is suppressed only once the camera and body are fully set up.
            IsActive = true;
        }

        protected override void OnDisable()
        {
            // Cleanup runs in reverse of OnEnable, with input freed before body and camera are
            // restored.
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            IsActive = false;
            UnfreezeBody();

            if (_camera && _hasOriginalCameraState)
            {
                RestoreCameraState(_camera.transform);
            }

            RestoreGameCameraMovement();
            _camera = null;
            _cameraMovement = null;
            _hasCameraMovementState = false;
            _hasOriginalCameraState = false;
            _velocity = Vector3.zero;
        }

        public override void OnTick()
        {
            if (!Enabled)
            {
                return;
            }

            var body = ResolveLocalBody();
            // Drops out of free cam if the body changed, such as a character turning into a ghost,
            // or if the camera was lost, or manual spectating began.
            if (!body || !_frozenBody || body != _frozenBody || !_camera || Player.PlayerSpectate.IsManualSpectating)
            {
                Enabled = false;
                return;
            }

            // The body is re-pinned every tick in case other code moved it.
            KeepBodyFrozen();
            DriveCamera();
        }

        /// <summary>
        /// A scene change invalidates the stored camera and body, so free cam turns off.
        /// </summary>
        private void OnActiveSceneChanged(Scene previous, Scene next)
        {
            Enabled = false;
        }

        private void DriveCamera()
        {
            var t = _camera!.transform;
            // Uses unscaled time, so flight keeps its speed when the game's time scale changes.
            float dt = Time.unscaledDeltaTime;
            bool blockInput = MenuInputCapture.BlocksPlayerInput;

            if (!blockInput)
            {
                _yaw += Input.GetAxisRaw("Mouse X") * Sensitivity;
                // Pitch is clamped to ±89 degrees so the view can't flip over the vertical, while
                // yaw wraps freely.
                _pitch = Mathf.Clamp(_pitch - Input.GetAxisRaw("Mouse Y") * Sensitivity, -PitchLimit, PitchLimit);
            }

            var rotation = Quaternion.Euler(_pitch, _yaw, 0f);

            Vector3 input = Vector3.zero;
            if (!blockInput)
            {
                if (Input.GetKey(KeyCode.W))
                {
                    // Forward uses the full rotation including pitch, so W flies toward where the
                    // camera looks.
                    input += rotation * Vector3.forward;
                }

                if (Input.GetKey(KeyCode.S))
                {
                    input -= rotation * Vector3.forward;
                }

                if (Input.GetKey(KeyCode.D))
                {
                    input += rotation * Vector3.right;
                }

                if (Input.GetKey(KeyCode.A))
                {
                    input -= rotation * Vector3.right;
                }

                if (Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.E))
                {
                    // Vertical keys use world up, whatever the view pitch.
                    input += Vector3.up;
                }

                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.Q))
                {
                    input -= Vector3.up;
                }
            }

            float baseSpeed = Mathf.Max(0.5f, Speed);
            if (!blockInput && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
            {
                baseSpeed *= Mathf.Max(1f, SprintMultiplier);
            }

            // Normalizing keeps diagonal input as fast as a single key.
            var target = input.sqrMagnitude > 0f ? input.normalized * baseSpeed : Vector3.zero;
            // Frame-rate-independent easing, so with Smoothing 12 at 60 fps each step closes 1 -
            // e^-0.2 ≈ 18% of the gap, and a Smoothing of 0.01 or less snaps straight to the
            // target.
            _velocity = Smoothing <= 0.01f
                ? target
                : Vector3.Lerp(_velocity, target, 1f - Mathf.Exp(-Smoothing * dt));

            t.position += _velocity * dt;
            t.rotation = rotation;
        }

        /// <summary>
        /// Euler angles come in the range 0 to 360, so 350 becomes -10 before the clamp to ±89.
        /// </summary>
        private static float NormalizePitch(float pitch)
        {
            if (pitch > 180f)
            {
                pitch -= 360f;
            }

            return Mathf.Clamp(pitch, -PitchLimit, PitchLimit);
        }

        private static Transform? ResolveLocalBody()
        {
            var c = Character.localCharacter;
            if (!c)
            {
                return null;
            }

            var ghost = c.Ghost;
            // An active ghost wins over the character, and a dead character without an active
            // ghost yields null.
            if (ghost && ghost.gameObject.activeInHierarchy)
            {
                return ghost.transform;
            }

            return c.data && c.data.dead ? null : c.transform;
        }

        private void FreezeBody(Transform body)
        {
            _frozenBody = body;
            _bodyFrozenPosition = body.position;
            _bodyFrozenRotation = body.rotation;

            var character = Character.localCharacter;
            // Only the living character's movement component is disabled, and a ghost has none
            // looked up.
            _bodyMovementBehaviour = character && body == character.transform ? character.refs?.movement : null;
            if (_bodyMovementBehaviour)
            {
                _bodyMovementWasEnabled = _bodyMovementBehaviour.enabled;
                _bodyMovementBehaviour.enabled = false;
            }

            // Looks on the body first, then its children, and with no rigidbody only the transform
            // is pinned.
            _bodyRigidbody = body.GetComponent<Rigidbody>() ?? body.GetComponentInChildren<Rigidbody>();
            if (!_bodyRigidbody)
            {
                return;
            }

            _hasBodyRigidbodyState = true;
            _bodyOriginalConstraints = _bodyRigidbody.constraints;
            _bodyRigidbodyWasKinematic = _bodyRigidbody.isKinematic;
            _bodyRigidbody.linearVelocity = Vector3.zero;
            _bodyRigidbody.angularVelocity = Vector3.zero;
            // Kinematic with all constraints stops physics from moving the body, and the original
            // values are kept for UnfreezeBody.
            _bodyRigidbody.isKinematic = true;
            _bodyRigidbody.constraints = RigidbodyConstraints.FreezeAll;
        }

        private void KeepBodyFrozen()
        {
            if (!_frozenBody)
            {
                return;
            }

            if (_bodyRigidbody)
            {
                _bodyRigidbody.linearVelocity = Vector3.zero;
                _bodyRigidbody.angularVelocity = Vector3.zero;
            }

            _frozenBody.position = _bodyFrozenPosition;
            _frozenBody.rotation = _bodyFrozenRotation;
        }

        private void UnfreezeBody()
        {
            if (_bodyMovementBehaviour)
            {
                _bodyMovementBehaviour.enabled = _bodyMovementWasEnabled;
            }

            if (_bodyRigidbody && _hasBodyRigidbodyState)
            {
                _bodyRigidbody.constraints = _bodyOriginalConstraints;
                _bodyRigidbody.isKinematic = _bodyRigidbodyWasKinematic;
                // Velocities are zeroed so the body doesn't resume with motion left over from
                // before.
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
            // The implicit Unity bool conversion records whether a parent existed at the time.
            _hadOriginalParent = _originalParent;
            _originalCameraWorldPosition = cameraTransform.position;
            _originalCameraWorldRotation = cameraTransform.rotation;
            _originalCameraLocalPosition = cameraTransform.localPosition;
            _originalCameraLocalRotation = cameraTransform.localRotation;
            _originalCameraLocalScale = cameraTransform.localScale;
        }

        private void RestoreCameraState(Transform cameraTransform)
        {
            // If the original parent still exists, the camera is reattached with its local pose,
            // and otherwise it is left unparented at the recorded world pose.
            if (_hadOriginalParent && _originalParent)
            {
                cameraTransform.SetParent(_originalParent, false);
                cameraTransform.localPosition = _originalCameraLocalPosition;
                cameraTransform.localRotation = _originalCameraLocalRotation;
            }
            else
            {
                cameraTransform.SetParent(null, true);
                cameraTransform.position = _originalCameraWorldPosition;
                cameraTransform.rotation = _originalCameraWorldRotation;
            }

            cameraTransform.localScale = _originalCameraLocalScale;
        }

        private void DisableGameCameraMovement()
        {
            // Looks in the camera's own hierarchy first and then anywhere in the scene, and with
            // neither found nothing is disabled or restored.
            _cameraMovement = _camera ? _camera!.GetComponentInParent<MainCameraMovement>() : null;
            if (!_cameraMovement)
            {
                _cameraMovement = UnityEngine.Object.FindFirstObjectByType<MainCameraMovement>();
            }

            if (!_cameraMovement)
            {
                return;
            }

            _hasCameraMovementState = true;
            _cameraMovementWasEnabled = _cameraMovement.enabled;
            _cameraMovement.enabled = false;
        }

        private void RestoreGameCameraMovement()
        {
            // Restores the prior enabled state only if it was recorded, so a driver that was
            // already disabled stays disabled.
            if (_cameraMovement && _hasCameraMovementState)
            {
                _cameraMovement.enabled = _cameraMovementWasEnabled;
            }

            _cameraMovement = null;
        }
    }

    /// <summary>
    /// As a postfix on Sample, this clears the values the game just read, before the character uses
    /// them.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class FreeCamInputSuppressPatch
    {
        private static void Postfix(CharacterInput __instance)
        {
            if (!FreeCam.IsActive)
            {
                return;
            }

            var local = Character.localCharacter;
            // Only the local character's input is cleared, and other CharacterInput instances are
            // left alone.
            if (!local || !local.input || !__instance || local.input != __instance)
            {
                return;
            }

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
}
