// Stand-in for UnityEngine (core, rendering and physics modules): what the plug-in's Visuals part uses beyond the rest.
// The throw-preview helpers' materials and raycasts, and the player-vitals drawing (Features/Visuals).
namespace UnityEngine
{
    public static partial class GUI
    {
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => Record(image);
    }

    /// <summary>No colliders exist here, so no ray hits anything.</summary>
    public static partial class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
    }

    public partial class Shader
    {
        /// <summary>A loaded shader of that name (one the host made), or null.</summary>
        public static Shader Find(string name) => Object.Live.OfType<Shader>().FirstOrDefault(s => s && s.name == name);
    }

    public partial class Material
    {
        private readonly HashSet<string> _keywords = new();

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            foreach (var pair in source._colors) _colors[pair.Key] = pair.Value;
            foreach (var pair in source._floats) _floats[pair.Key] = pair.Value;
            _keywords.UnionWith(source._keywords);
        }

        public int renderQueue { get; set; }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Back = 2 }
}
