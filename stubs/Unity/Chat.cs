// Stand-in for UnityEngine (core and IMGUI modules): what the text chat overlay and the Network page's copy rows use
// beyond the menu's own IMGUI: a text-field style, the 2-argument texture constructor and raw texture data, Rect.yMin,
// the 3-argument DrawTexture, and the clipboard (set text is logged, as the OS clipboard would show it).
namespace UnityEngine
{
    public partial class GUISkin
    {
        public GUIStyle textField { get; } = new();
    }

    public static partial class GUI
    {
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Record(image);
    }

    public partial class Texture2D
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public void LoadRawTextureData(byte[] data) { }
    }

    public partial struct Rect
    {
        public float yMin => y;
    }

    public static partial class GUIUtility
    {
        private static string _copyBuffer = string.Empty;

        static GUIUtility() => StandInEngine.Resetting += () => _copyBuffer = string.Empty;

        public static string systemCopyBuffer
        {
            get => _copyBuffer;
            set
            {
                _copyBuffer = value ?? string.Empty;
                Debug.Log("Clipboard: " + _copyBuffer);
            }
        }
    }
}

namespace TMPro
{
    public partial class TMP_Text
    {
        public bool richText { get; set; }
    }
}
