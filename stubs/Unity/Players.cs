// Stand-in for Unity (UnityEngine core, image decoding, uGUI, EventSystems, URP, Collections) as the
// Network > Players part uses it: platform icons, render textures and bounds for the
// selected player's preview, and the uGUI window and camera of the spectate picture-in-picture.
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

    public partial class RenderTexture : Texture { }
    public partial struct Bounds { }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public partial struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;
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
