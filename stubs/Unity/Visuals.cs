// Stand-in for UnityEngine (core module): coroutines as far as the plug-in's Visuals part uses them (started on a
// behaviour, waiting in real time). They advance once a frame, on Update, while their behaviour's object lives.
using System.Collections;

namespace UnityEngine
{
    public partial class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var runner = gameObject.GetComponent<StandInCoroutineRunner>() ?? gameObject.AddComponent<StandInCoroutineRunner>();
            runner.routines.Add(routine);
            runner.Advance(routine);
            return new Coroutine();
        }
    }

    public sealed partial class Coroutine { }

    public partial class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public float waitTime { get; set; }
        internal float resumeAt;
    }

    /// <summary>Stand-in runner (not a Unity API): steps the coroutines started on its GameObject.</summary>
    internal sealed class StandInCoroutineRunner : MonoBehaviour
    {
        internal readonly List<IEnumerator> routines = new();

        private void Update()
        {
            foreach (var routine in routines.ToList()) Advance(routine);
        }

        internal void Advance(IEnumerator routine)
        {
            if (routine.Current is WaitForSecondsRealtime wait && Time.unscaledTime < wait.resumeAt) return;
            if (!routine.MoveNext()) { routines.Remove(routine); return; }
            if (routine.Current is WaitForSecondsRealtime next) next.resumeAt = Time.unscaledTime + next.waitTime;
        }
    }
}

// The throw-preview helpers' materials and raycasts, and the player-vitals drawing (Features/Visuals).
namespace UnityEngine
{
    public partial struct Vector3
    {
        // As Unity: equal when closer than 1e-5.
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz < 9.99999944E-11f;
        }
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }


    public static partial class GUI
    {
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }

    /// <summary>No colliders exist here, so no ray hits anything.</summary>
    public static partial class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Array.Empty<RaycastHit>();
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
