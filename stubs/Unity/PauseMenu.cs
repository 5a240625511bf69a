// Stand-in for UnityEngine (core, UI, EventSystems): what the pause-menu player list uses (sibling order, points,
// slider, gradient, layout components, click handler, mouse wheel).
using System.Linq;

namespace UnityEngine
{
    public partial class Transform
    {
        public int GetSiblingIndex() => parent != null ? parent.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Mathf.Clamp(index, 0, parent.children.Count), this);
        }
        /// <summary>
        /// Only the position is added, with no rotation or scale, unlike Unity, which applies the
        /// whole transform.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + point;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    public partial class GameObject
    {
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    }

    public partial class Gradient
    {
        /// <summary>
        /// The gradient's keys are ignored and white is always returned, while Unity blends the
        /// color keys at the given time.
        /// </summary>
        public Color Evaluate(float time) => Color.white;
    }

    public static partial class Mathf
    {
        public static float Min(params float[] values) => values.Min();
    }

    public static partial class Input
    {
        public static Vector2 mouseScrollDelta => StandInEngine.ScrollDelta;
    }

    public static partial class StandInEngine
    {
        /// <summary>Host hook: the mouse wheel this frame.</summary>
        public static Vector2 ScrollDelta;
    }

    public partial struct Vector4
    {
        public static Vector4 zero => new Vector4();
    }
}

namespace UnityEngine.UI
{
    public partial class Slider : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public float value { get; set; }
        public void SetValueWithoutNotify(float input) => value = input;
    }

    public partial class Button
    {
        public bool interactable { get; set; } = true;
    }

    public partial class Image
    {
        public Sprite overrideSprite { get; set; }
    }

    public abstract partial class LayoutGroup : Behaviour { }
    public partial class ContentSizeFitter : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public partial interface IPointerClickHandler { }

    public partial class PointerEventData
    {
        /// <summary>The mouse buttons by number, as the stand-in's button is an int.</summary>
        public static class InputButton { public const int Left = 0, Right = 1, Middle = 2; }
    }
}
