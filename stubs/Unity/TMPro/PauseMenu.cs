// Stand-in for TextMeshPro (TMPro): the text margin the pause-menu player rows set and restore.
namespace TMPro
{
    public partial class TMP_Text
    {
        public UnityEngine.Vector4 margin { get; set; }
    }
}
