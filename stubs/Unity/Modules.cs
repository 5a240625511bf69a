// Stand-in for UnityEngine modules (UI/Canvas, Camera, RectTransform) and the Input System package (Gamepad).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public partial class Camera : Behaviour
    {
        /// <summary>
        /// Any active and enabled camera counts here, whatever its tag, while Unity's Camera.main
        /// takes the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// The size comes from sizeDelta alone and ignores the anchors, while Unity adds the
        /// anchored span of the parent's rect when anchors are apart.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        // Corners: bottom-left, top-left, top-right, bottom-right (no rotation or scale).
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            Vector3 p = position;
            fourCornersArray[0] = p + new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = p + new Vector3(r.x, r.yMax, 0f);
            fourCornersArray[2] = p + new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = p + new Vector3(r.xMax, r.y, 0f);
        }
    }

    // Screen space equals world space here (overlay canvas, no camera projection).
    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera, rotation and scale are ignored and true is always returned, while Unity
            // can return false when the point does not fall on the rectangle's plane.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    // Gamepad.current is null unless the host sets one; the host presses buttons by setting isPressed.
    public partial class Gamepad
    {
        public static Gamepad current { get; set; }
        public static List<Gamepad> all { get; } = new();
        public ButtonControl buttonSouth { get; } = new();
        public ButtonControl buttonEast { get; } = new();
        public ButtonControl rightShoulder { get; } = new();
        public DpadControl dpad { get; } = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        public bool isPressed { get; set; }
    }

    public partial class DpadControl : ButtonControl
    {
        public ButtonControl up { get; } = new();
        public ButtonControl down { get; } = new();
        public ButtonControl left { get; } = new();
        public ButtonControl right { get; } = new();
    }
}
