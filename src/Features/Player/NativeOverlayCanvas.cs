using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelvaRen.Features.Player
{
    /// <summary>
    /// Builds the game-side uGUI overlay that windows such as the spectate picture-in-picture are
    /// drawn on: a screen-space canvas of its own, drawn above the game's UI by its sorting order.
    /// </summary>
    internal static class NativeOverlayCanvas
    {
        /// <summary>
        /// An interactive canvas also gets a raycaster, so its buttons and drag handlers receive
        /// the pointer.
        /// </summary>
        public static RectTransform Create(string name, int sortingOrder, bool interactive)
        {
            var root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            Object.DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            // One canvas unit per screen pixel; windows scale themselves through PixelMapping.
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;
            if (interactive)
                root.AddComponent<GraphicRaycaster>();
            return (RectTransform)root.transform;
        }

        /// <summary>
        /// Maps screen pixels (top-left origin, y down) into the canvas: origin is the canvas-local
        /// point of the screen's top-left corner, scale the canvas units per pixel.
        /// </summary>
        public static void PixelMapping(RectTransform canvas, out Vector2 origin, out Vector2 scale)
        {
            Rect rect = canvas.rect;
            origin = new Vector2(rect.xMin, rect.yMax);
            scale = new Vector2(rect.width / Mathf.Max(1, Screen.width), rect.height / Mathf.Max(1, Screen.height));
        }

        /// <summary>
        /// Fills the parent.
        /// </summary>
        public static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// A white label named name under parent, on its layer; callers set the text.
        /// </summary>
        public static TextMeshProUGUI Text(RectTransform parent, string name, float size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI))
            {
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }
    }
}
