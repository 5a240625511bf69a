/*
 * Renders a chosen player's point of view into a picture-in-picture window. Each Tick lazily
 * builds the overlay window and a hidden camera, and copies render settings from the main camera
 * whenever that camera changes. It then sizes the render texture to the window's preview and aims
 * the camera from the target's head or spectator ghost. A beginCameraRendering hook re-aims the
 * camera just before it draws, so the pose matches the current frame even if the target moved
 * after Tick. Dispose removes the hook and destroys the camera, texture and window, and Tick does
 * nothing after that.
 */
using TelvaRen.Features.Visuals;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TelvaRen.Features.Player
{
    internal sealed class SpectatePipRuntime : IDisposable
    {
        private const float FirstPersonForwardOffset = 0.15f;
        /// <summary>
        /// Delegate bound once, by name and through reflection, to Character's GetCameraPos.
        /// </summary>
        private static readonly Func<Character, float, Vector3> CameraPosition = AccessTools.MethodDelegate<Func<Character, float, Vector3>>(
            AccessTools.Method(typeof(Character), "GetCameraPos"));
        /// <summary>
        /// Gives access to URP's private renderer index, so the PiP camera can use the same
        /// renderer as the base camera.
        /// </summary>
        private static readonly AccessTools.FieldRef<UniversalAdditionalCameraData, int> RendererIndex = AccessTools.FieldRefAccess<UniversalAdditionalCameraData, int>("m_RendererIndex");

        private Camera _camera;
        private bool _disposed;
        private Camera _source;
        private Character _target;
        private RenderTexture _texture;
        private SpectatePipWindow _window;

        public SpectatePipRuntime()
        {
            // Subscribed once per instance, so Dispose must run to remove it.
            RenderPipelineManager.beginCameraRendering += BeforeCameraRendering;
        }

        /// <summary>
        /// The camera is disabled and detached from its texture before anything is destroyed, so it
        /// never renders into a released texture.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            RenderPipelineManager.beginCameraRendering -= BeforeCameraRendering;
            _target = null;

            if (_camera)
                _camera.enabled = false;

            ReleaseTexture();

            if (_camera)
                UnityEngine.Object.Destroy(_camera.gameObject);

            if (_window)
            {
                _window.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_window.gameObject);
            }

            _camera = _source = null;
            _window = null;
        }

        public void Tick(Character target)
        {
            if (_disposed)
                return;
            _target = target;
            // Prefers the game's MainCamera and falls back to Camera.main. With neither, the PiP
            // camera is switched off and nothing else is built.
            Camera baseCamera = MainCamera.instance ? MainCamera.instance.GetComponent<Camera>() : Camera.main;
            if (!baseCamera)
            {
                if (_camera)
                    _camera.enabled = false;
                return;
            }

            if (!_window)
            {
                RectTransform root = NativeOverlayCanvas.Create("TelvaRen Spectate PiP", 200, true);
                // If the overlay canvas cannot be created on this tick, the next Tick tries again.
                if (!root)
                    return;
                _window = root.gameObject.AddComponent<SpectatePipWindow>();
                _window.Initialize();
            }

            if (!_camera)
            {
                // Hidden and not saved with scenes, so it survives scene loads and is destroyed
                // only in Dispose.
                GameObject pipObject = new GameObject("TelvaRen Spectate PiP Camera", typeof(Camera), typeof(UniversalAdditionalCameraData))
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                _camera = pipObject.GetComponent<Camera>();
                _camera.enabled = false;
            }

            // Settings are copied again only when the base camera object changes; values that
            // change per frame are set further down.
            if (_source != baseCamera)
            {
                _camera.CopyFrom(baseCamera);
                _camera.enabled = false;
                _camera.tag = "Untagged";
                UniversalAdditionalCameraData pip = _camera.GetComponent<UniversalAdditionalCameraData>();
                UniversalAdditionalCameraData baseData = baseCamera.GetComponent<UniversalAdditionalCameraData>();
                // Forced to be a standalone base camera with no stack and no post-processing,
                // whatever the base camera uses.
                pip.renderType = CameraRenderType.Base;
                pip.cameraStack?.Clear();
                pip.renderPostProcessing = false;
                pip.volumeTrigger = _camera.transform;
                if (baseData)
                {
                    // The renderer, the depth and color texture options, and the volume mask
                    // follow the base camera when it has URP data.
                    pip.SetRenderer(RendererIndex(baseData));
                    pip.requiresDepthOption = baseData.requiresDepthOption;
                    pip.requiresColorOption = baseData.requiresColorOption;
                    pip.volumeLayerMask = baseData.volumeLayerMask;
                }

                _source = baseCamera;
            }

            _window.RefreshLayout();

            Vector2 size = _window.PreviewSize;
            var width = SpectatePipGeometry.TextureSize(size.x);
            var height = SpectatePipGeometry.TextureSize(size.y);
            // Resizing is a discontinuous action. Recreate only after pointer input
            // ends; preview motion is handled by aspect and viewport changes below.
            if (!_texture || !_window.IsDragging && (_texture.width != width || _texture.height != height))
            {
                // Reached when there is no texture yet, or when the size changed and no drag is
                // under way, because && binds before ||. For example, while the window is resized
                // from 400 to 600 wide, the old texture is kept and stretched until the drag ends.
                ReleaseTexture();
                _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "TelvaRen Spectate PiP",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    antiAliasing = 1,
                    useMipMap = false,
                    autoGenerateMips = false
                };
            }

            // If the texture cannot be allocated, an exception is thrown instead of leaving the
            // camera without a target.
            if (!_texture.IsCreated() && !_texture.Create())
                throw new InvalidOperationException("Could not create PiP render texture.");

            _camera.targetTexture = _texture;
            // The aspect ratio uses the preview size, with the height floored at 1; for example,
            // 400×225 gives about 1.78.
            _camera.aspect = size.x / Mathf.Max(1, size.y);
            _camera.rect = new Rect(0, 0, 1, 1);
            // Set one below the base camera, so it renders before the base camera.
            _camera.depth = baseCamera.depth - 1;
            _camera.fieldOfView = _window.FieldOfView;
            // The near plane is never closer than 0.35 units, even when the base camera's near
            // plane is smaller.
            _camera.nearClipPlane = Mathf.Max(baseCamera.nearClipPlane, 0.35f);
            _camera.farClipPlane = baseCamera.farClipPlane;
            _camera.cullingMask = baseCamera.cullingMask;
            // A Depth or Nothing clear would leave the previous frame's colour in the texture, so
            // both are replaced with a solid-colour clear.
            _camera.clearFlags = baseCamera.clearFlags is CameraClearFlags.Depth or CameraClearFlags.Nothing ? CameraClearFlags.SolidColor : baseCamera.clearFlags;
            _camera.backgroundColor = baseCamera.backgroundColor;
            _camera.allowMSAA = false;
            _camera.stereoTargetEye = StereoTargetEyeMask.None;
            
            // The pose is applied here as well as in the render hook, so the camera's enabled
            // state and the preview are current straight after Tick.
            RefreshPose();
        }

        private void BeforeCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // Only the PiP camera's own render triggers the refresh.
            if (!_disposed && _camera && camera == _camera)
                RefreshPose();
        }

        private void RefreshPose()
        {
            // The pose is invalid when there is no target, no target data, or no usable pose. In
            // that case the camera stays off and the preview shows black.
            bool valid = _target && _target.data && TryApplyPose(_target);
            _camera.enabled = valid && _window && _window.isActiveAndEnabled;
            // The title uses the owning player's nickname, or null if any link in that chain is
            // missing.
            if (_window)
                _window.SetPreview(_texture, _target ? _target.refs?.view?.Owner?.NickName : null, !valid);
        }

        private bool TryApplyPose(Character target)
        {
            // A non-null ghost means the target is viewed through its ghost, so the death and head
            // checks are skipped.
            PlayerGhost ghost = PlayerSpectate.GetTargetGhost(target);
            bool usingGhost = ghost != null;
            Bodypart head = target.refs?.head;

            // Only validate head when not using ghost stand-in
            if (!usingGhost && (target.data.dead || !head))
                return false;

            // The x look value is used as yaw and the y value as pitch. For example, (90, 10)
            // becomes Euler(-10, 90, 0), which faces +X tilted 10 degrees up. If the look values
            // are not finite, the head's forward direction is used instead.
            Vector2 look = target.data.lookValues;
            // Ghost has no look direction — approximate from forward vector
            Vector3 direction = usingGhost
                    ? ghost.transform.forward
                    : Finite(look.x) && Finite(look.y)
                        ? Quaternion.Euler(-look.y, look.x, 0f) * Vector3.forward
                        : head.transform.forward;
            // A NaN or near-zero direction falls back to the body's forward direction.
            if (!Finite(direction) || direction.sqrMagnitude < 0.001f)
                direction = target.transform.forward;

            // The ghost position is its root raised by 1.45 units.
            Vector3 position = usingGhost
                    // Head approximation: root + 1.45 units up (standing head height)
                    ? ghost.transform.position + Vector3.up * 1.45f
                    : CameraPosition(target, -0.5f);
            // Checked again because the fallback direction or the position may itself be
            // non-finite. A living target's camera is then pushed 0.15 units along the view
            // direction.
            if (!Finite(position) || !Finite(direction) || direction.sqrMagnitude < 0.001f)
                return false;
            // Apply forward head offset for living targets
            if (!usingGhost)
                position += direction.normalized * FirstPersonForwardOffset;

            _camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
            return true;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

        /// <summary>
        /// Detaches the camera first so it never points at a destroyed texture, and does nothing
        /// further when there is no texture.
        /// </summary>
        private void ReleaseTexture()
        {
            if (_camera)
                _camera.targetTexture = null;
            if (!_texture)
                return;
            _texture.Release();
            UnityEngine.Object.Destroy(_texture);
            _texture = null;
        }
    }
}
