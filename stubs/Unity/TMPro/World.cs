// Stand-in for TextMeshPro (TMPro): the text members the Items page's slot stats set.
namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }

    public partial class TMP_Text
    {
        public FontStyles fontStyle { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
}
