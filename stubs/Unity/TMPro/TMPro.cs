// Stand-in for TextMeshPro (TMPro): text components with plain properties.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516, BottomRight = 1028, MidlineLeft = 4097, MidlineRight = 4100 }
    public enum VerticalAlignmentOptions { Middle = 512, Capline = 8192 }
    public enum TextWrappingModes { NoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public partial class TMP_FontAsset : UnityEngine.Object { }

    public partial class TMP_Text : UnityEngine.UI.Graphic
    {
        /// <summary>
        /// These properties only store their values; TextMeshPro also re-lays out and rebuilds the
        /// text mesh when they change.
        /// </summary>
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public VerticalAlignmentOptions verticalAlignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
