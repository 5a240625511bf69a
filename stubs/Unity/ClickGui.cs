// Stand-in for UnityEngine (IMGUI module): GUI.HorizontalSlider, as the click GUI uses it; plus the stand-in's
// drag input (StandInEngine.QueueDrag) and the sliders a frame drew (StandInEngine.SliderRect).
namespace UnityEngine
{
    public static partial class GUI
    {
        private static Rect? _hotSlider;

        /// <summary>A press on the track takes the slider and sets the value under the mouse; a drag keeps setting it
        /// until the release. Drawn sliders are recorded in the Repaint pass.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            var offset = Groups.Aggregate(Vector2.zero, (a, b) => a + b);
            var absolute = new Rect(position.x + offset.x, position.y + offset.y, position.width, position.height);
            var e = Event.current;
            if (e?.type == EventType.Repaint)
                StandInEngine.DrawnSliders.Add(absolute);
            if (e == null || !enabled)
                return value;
            var hot = _hotSlider is { } h && h.Equals(absolute);
            if (e.type == EventType.MouseDown && absolute.Contains(e.mousePosition))
                _hotSlider = absolute;
            else if (!(e.type == EventType.MouseDrag && hot))
            {
                if (e.type == EventType.MouseUp && hot) { _hotSlider = null; e.Use(); }
                return value;
            }
            e.Use();
            var t = Mathf.Clamp01((e.mousePosition.x - absolute.x) / Math.Max(1f, absolute.width));
            return leftValue + (rightValue - leftValue) * t;
        }
    }

    public static partial class StandInEngine
    {
        internal static List<Rect> DrawnSliders = new(), LastFrameSliders = new();

        /// <summary>The n-th slider (0 = first drawn) of the last frame.</summary>
        public static Rect SliderRect(int index) => LastFrameSliders[index];

        /// <summary>Presses at one GUI position, drags to another and releases there, in the next free frame:
        /// MouseDown, MouseDrag, MouseUp events.</summary>
        public static void QueueDrag(Vector2 from, Vector2 to) => ClickQueue.Enqueue((from, to));
    }
}
