// Stand-in for Unity (UnityEngine core, image decoding, uGUI, EventSystems, URP, Collections) as the
// Network > Players part uses it: platform icons, the selected player's preview (its camera rendering into a render texture,
// renderer bounds and property blocks; nothing is drawn), and the uGUI window and camera of the spectate picture-in-picture.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        /// <summary>The stand-in does not decode images: the texture keeps its size and the load reports success.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => data != null && data.Length > 0;
    }

    public partial class Sprite
    {
        /// <summary>
        /// The texture, rect and pivot are ignored, so the sprite refers to no texture, while
        /// Unity's sprite uses that area of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public partial struct Vector2
    {
        public static Vector2 one => new(1f, 1f);
    }

    public partial struct Rect
    {
        public float xMin => x;
        public Vector2 size => new(width, height);
    }

    public sealed partial class GameObject
    {
        public int layer { get; set; }
    }

    public sealed partial class Canvas
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed partial class RectTransform
    {
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public partial class Texture2D
    {
        public void SetPixels32(Color32[] colors)
        {
            var pixels = new Color[colors.Length];
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
            SetPixels(pixels);
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
    }

    public enum DepthTextureMode { None = 0 }
    public enum RenderingPath { Forward = 1 }

    /// <summary>The selected player's preview camera: its settings are kept; it draws nothing.</summary>
    public partial class Camera
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }
        public bool allowHDR { get; set; }
        public bool useOcclusionCulling { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; }
    }

    /// <summary>Nothing is drawn here, so a clear changes nothing.</summary>
    public static partial class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public partial class Renderer
    {
        public Bounds bounds { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
    }

    public partial class TrailRenderer : Renderer { }

    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 a = min, b = max, c = bounds.min, d = bounds.max;
            var low = new Vector3(Mathf.Min(a.x, c.x), Mathf.Min(a.y, c.y), Mathf.Min(a.z, c.z));
            var high = new Vector3(Mathf.Max(b.x, d.x), Mathf.Max(b.y, d.y), Mathf.Max(b.z, d.z));
            center = (low + high) * 0.5f;
            size = high - low;
        }
    }

    public partial struct Quaternion
    {
        /// <summary>The stand-in's transforms have no roll, so the up direction changes nothing.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => LookRotation(forward);
    }

    public partial struct Vector3
    {
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            var normalSqr = planeNormal.sqrMagnitude;
            return normalSqr < float.Epsilon ? vector
                : vector - planeNormal * ((vector.x * planeNormal.x + vector.y * planeNormal.y + vector.z * planeNormal.z) / normalSqr);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public partial struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;
        /// <summary>
        /// The array is stored by reference without an allocator, while Unity's NativeArray copies
        /// the elements into native memory it owns.
        /// </summary>
        public NativeArray(T[] items) => _items = items;
        public T[] ToArray() => (T[])(_items ?? System.Array.Empty<T>()).Clone();
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public partial class GraphicRaycaster : MonoBehaviour { }
    public partial class RawImage : Graphic { }
}

namespace UnityEngine.Events
{
    public partial class UnityEvent { }
}

namespace UnityEngine.EventSystems
{
    public partial class PointerEventData { }
    public partial interface IBeginDragHandler { }
    public partial interface IDragHandler { }
    public partial interface IEndDragHandler { }
    public partial interface IScrollHandler { }
}

namespace UnityEngine.Rendering
{
    public partial struct ScriptableRenderContext { }
}

namespace UnityEngine.Rendering.Universal
{
    public partial class UniversalAdditionalCameraData : MonoBehaviour { }
}
