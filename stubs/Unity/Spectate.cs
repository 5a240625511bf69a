// Stand-in for UnityEngine (core, physics, rendering, URP and uGUI modules) as Network > Players > Spectate and the free
// cam use them: rigidbody constraints, a second camera copied from the main one and rendering into a render texture, the
// render pipeline's per-camera events (the end one for the selected player's preview), and the picture-in-picture window's raw image, button and pointer events.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }

    public partial class Rigidbody
    {
        public RigidbodyConstraints constraints { get; set; }
        public bool isKinematic { get; set; }
    }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public partial class Camera
    {
        public RenderTexture targetTexture { get; set; }
        public float aspect { get; set; } = 16f / 9f;
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public float depth { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool allowMSAA { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; farClipPlane = other.farClipPlane; nearClipPlane = other.nearClipPlane;
            depth = other.depth; cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            // Only these fields, the position and the local rotation are copied, while Unity's
            // CopyFrom copies all of the camera's settings and also takes the other camera's
            // transform and layer.
            transform.position = other.transform.position; transform.localRotation = other.transform.localRotation;
        }
    }

    public sealed partial class GameObject
    {
        public string tag { get; set; } = "Untagged";
    }

    public partial class Transform
    {
        /// <summary>
        /// The local rotation stands in for the world rotation, so parents' rotations are not
        /// composed as they are in Unity.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; localRotation = rotation; }
    }

    public partial class RenderTexture
    {
        private bool _created;
        /// <summary>
        /// The depth and format arguments are ignored, while Unity keeps them as the texture's
        /// depth buffer and color format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool IsCreated() => _created;
        public bool Create() => _created = true;
        public void Release() => _created = false;
    }

    public partial class Texture2D
    {
        public static Texture2D blackTexture { get; } = new(4, 4);
    }

    public partial struct Color
    {
        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public partial struct Vector3
    {
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
    }

    public partial struct Quaternion
    {
        /// <summary>Degrees 0..360 about x, y and z (Unity's Z-X-Y order).</summary>
        public Vector3 eulerAngles
        {
            get
            {
                static float Wrap(double radians) { var d = (float)(radians * 57.29578); return d < 0f ? d + 360f : d; }
                double sinX = System.Math.Clamp(2.0 * (w * x - y * z), -1.0, 1.0);
                return new Vector3(Wrap(System.Math.Asin(sinX)), Wrap(System.Math.Atan2(2.0 * (w * y + x * z), 1.0 - 2.0 * (x * x + y * y))),
                    Wrap(System.Math.Atan2(2.0 * (w * z + x * y), 1.0 - 2.0 * (x * x + z * z))));
            }
        }

        /// <summary>Yaw and pitch of the direction (no roll), as the stand-in's transforms use them.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            float yaw = (float)System.Math.Atan2(forward.x, forward.z) * 57.29578f;
            float pitch = -(float)System.Math.Atan2(forward.y, (float)System.Math.Sqrt(forward.x * forward.x + forward.z * forward.z)) * 57.29578f;
            return Euler(pitch, yaw, 0f);
        }
    }

    public static partial class Input
    {
        /// <summary>
        /// No input is read here: every axis gives 0 and every mouse button reads as up, while
        /// Unity reports the device state.
        /// </summary>
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool GetMouseButton(int button) => false;
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public partial class RawImage
    {
        public Texture texture { get; set; }
    }

    public partial class Button : MonoBehaviour
    {
        public UnityEngine.Events.UnityEvent onClick { get; } = new();
    }
}

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        private System.Action _listeners;
        public void AddListener(UnityAction call) => _listeners += () => call();
        public void Invoke() => _listeners?.Invoke();
    }

    public delegate void UnityAction();
}

namespace UnityEngine.EventSystems
{
    public partial class PointerEventData
    {
        public int button { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        /// <summary>
        /// Nothing is marked, while Unity sets the event as used.
        /// </summary>
        public void Use() { }
    }
}

namespace UnityEngine.Rendering
{
    public static partial class RenderPipelineManager
    {
        public static event System.Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        static RenderPipelineManager() => StandInEngine.Resetting += () => beginCameraRendering = endCameraRendering = null;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }

    public partial class UniversalAdditionalCameraData
    {
        private int m_RendererIndex = -1;
        public CameraRenderType renderType { get; set; }
        public System.Collections.Generic.List<Camera> cameraStack { get; } = new();
        public bool renderPostProcessing { get; set; }
        public Transform volumeTrigger { get; set; }
        public int requiresDepthOption { get; set; }
        public int requiresColorOption { get; set; }
        public LayerMask volumeLayerMask { get; set; }
        public void SetRenderer(int index) => m_RendererIndex = index;
    }
}
