// Stand-in for UnityEngine (core, rendering, particle, audio and physics modules) and UnityEngine.UI, for the
// World and Items pages: hierarchy (active state, children, paths, scenes, cloning), lights, shaders and materials,
// renderers and property blocks, particle systems, audio sources, render settings, camera projection, raycasts.
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public partial class Object
    {
        /// <summary>
        /// This overload includes inactive objects in this stub, unlike Unity, where the overload
        /// without a FindObjectsInactive argument leaves inactive objects out.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Include, sortMode);
        public static void DestroyImmediate(Object obj) { if (obj) StandInEngine.DestroyNow(obj); }

        /// <summary>Clones the object with its components and children, under the parent, as Unity does: each field and
        /// transform value (position, RectTransform size and anchors) is copied, and a reference to an object inside the
        /// cloned hierarchy points at the clone's own copy, before the clone wakes. Whether Start has run is the clone's own.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObjects can be cloned in this stub, which throws for anything else; Unity
            // also clones a component by cloning its GameObject and returns the copy of that
            // component.
            if (original is not GameObject go) throw new NotSupportedException("Instantiate: only GameObjects are cloned here");
            var copies = new Dictionary<Object, Object>();
            var copy = Clone(go, copies);
            // Every instance field of each component type below Component and MonoBehaviour is
            // copied, private non-serialized ones included, while readonly fields are skipped.
            // Unity copies only serialized fields.
            foreach (var (from, to) in copies.Where(pair => pair.Key is Component))
                for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from) is Object o && copies.TryGetValue(o, out var own) ? own : f.GetValue(from));
            copy.transform.SetParent(parent, false);
            foreach (var (from, to) in copies.Where(pair => pair.Key is GameObject)) ((GameObject)to).SetActive(((GameObject)from).activeSelf);
            return copy as T;
        }

        private static GameObject Clone(GameObject original, Dictionary<Object, Object> copies)
        {
            // The clone keeps the original's name in this stub, unlike Unity, which names the root
            // clone "Name(Clone)".
            var copy = new GameObject(original.name, original.transform.GetType());
            copy.SetActive(false);
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            foreach (var c in original.components.Where(c => c is not Transform && c)) copies[c] = copy.AddComponent(c.GetType());
            foreach (var child in original.transform.children.ToList()) Clone(child.gameObject, copies).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public sealed partial class GameObject
    {
        public Component GetComponent(string type) => components.Where(c => c).FirstOrDefault(c => c.GetType().Name == type);
        /// <summary>
        /// includeInactive is ignored here, so components on inactive children are always returned;
        /// in Unity, false leaves them out.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.Where(c => c).OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        /// <summary>An active object by name, or by hierarchy path from a root ("A/B/C").</summary>
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            var level = Live.OfType<GameObject>().Where(g => g && (parts.Length == 1 || g.transform.parent == null));
            var found = level.Where(g => g.name == parts[0]).ToList();
            foreach (var part in parts.Skip(1))
                found = found.SelectMany(g => g.transform.children.Select(c => c.gameObject)).Where(g => g.name == part).ToList();
            return found.FirstOrDefault(g => g.activeInHierarchy);
        }
    }

    public partial class Component
    {
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
    }

    public partial class Transform
    {
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    public partial struct Vector3
    {
        public static Vector3 up => new(0f, 1f, 0f);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    }

    public partial struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    /// <summary>No colliders exist here, so no ray hits anything.</summary>
    public static partial class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public static partial class Input
    {
        /// <summary>
        /// No mouse exists in this stub, unlike Unity, which reads the device: the position is
        /// always zero and no button press is ever reported, so click-driven code never runs.
        /// </summary>
        public static Vector3 mousePosition => default;
        public static bool GetMouseButtonDown(int button) => false;
    }

    /// <summary>Looks along +z from its position: x and y pass through, z is the distance in front of the camera.</summary>
    public partial class Camera
    {
        public Vector3 WorldToScreenPoint(Vector3 position) => new(position.x, position.y, position.z - transform.position.z);
        /// <summary>
        /// The screen point is ignored in this stub: every ray starts at the camera and points
        /// along +z, while Unity casts it through the given pixel.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position) => new(transform.position, new Vector3(0f, 0f, 1f));
    }

    public sealed partial class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        static RenderSettings() => StandInEngine.Resetting += () => fog = false;
    }

    /// <summary>Global colours and a shader's colour and float properties (name, type), as the host declares them.</summary>
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<int, Color> GlobalColors = new();
        internal readonly List<(string name, ShaderPropertyType type)> properties = new();

        static Shader() => StandInEngine.Resetting += GlobalColors.Clear;

        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.properties.AddRange(properties);
        }

        /// <summary>
        /// Ids are handed out in first-request order starting at 1, so the first name asked for
        /// gets 1 and the next new name gets 2. Unity's ids are other, engine-chosen numbers.
        /// </summary>
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out var id) ? id : Ids[name] = Ids.Count + 1;
        public static Color GetGlobalColor(int nameID) => GlobalColors.GetValueOrDefault(nameID);
        public static void SetGlobalColor(int nameID, Color value) => GlobalColors[nameID] = value;
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
    }

    public partial class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new();
        private readonly Dictionary<int, float> _floats = new();

        /// <summary>
        /// New materials start every colour property at white and every other property at 0 in this
        /// stub. Unity instead takes each property's starting value from the shader's declared
        /// default.
        /// </summary>
        public Material(Shader shader)
        {
            this.shader = shader;
            foreach (var (property, type) in shader.properties)
                if (type == ShaderPropertyType.Color) _colors[Shader.PropertyToID(property)] = Color.white;
                else _floats[Shader.PropertyToID(property)] = 0f;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public bool HasProperty(int nameID) => _colors.ContainsKey(nameID) || _floats.ContainsKey(nameID);
        public Color GetColor(int nameID) => _colors.GetValueOrDefault(nameID);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _floats.GetValueOrDefault(nameID);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new();
        internal readonly Dictionary<int, float> floats = new();

        public bool isEmpty => colors.Count == 0 && floats.Count == 0;
        public void Clear() { colors.Clear(); floats.Clear(); }
        public bool HasColor(int nameID) => colors.ContainsKey(nameID);
        public Color GetColor(int nameID) => colors.GetValueOrDefault(nameID);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public bool HasFloat(int nameID) => floats.ContainsKey(nameID);
        public float GetFloat(int nameID) => floats.GetValueOrDefault(nameID);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null) return;
            foreach (var pair in other.colors) colors[pair.Key] = pair.Value;
            foreach (var pair in other.floats) floats[pair.Key] = pair.Value;
        }
    }

    /// <summary>Keeps one property block for the whole renderer (index -1) and one per material slot.</summary>
    public partial class Renderer : Component
    {
        private readonly Dictionary<int, MaterialPropertyBlock> _blocks = new();
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(sharedMaterials); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.CopyFrom(_blocks.GetValueOrDefault(materialIndex));
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            _blocks[materialIndex] = copy;
        }
    }

    public partial class ParticleSystemRenderer : Renderer { }

    /// <summary>Its modules write through to the system, as Unity's module structs do.</summary>
    public partial class ParticleSystem : Component
    {
        private ParticleSystem.MinMaxGradient _startColor = new(Color.white);
        private float _rateOverTimeMultiplier = 1f;

        public bool isPlaying { get; set; } = true;
        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        /// <summary>
        /// withChildren is ignored and only this system's flag is set; in Unity, Play(true) also
        /// starts the child systems.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;
            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) => _system = system;
            public float rateOverTimeMultiplier { get => _system._rateOverTimeMultiplier; set => _system._rateOverTimeMultiplier = value; }
        }
    }

    /// <summary>What a source plays is written to the log while it can be heard (enabled, not muted, volume above 0).</summary>
    public sealed partial class AudioSource : Behaviour
    {
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;

        public void Play()
        {
            if (isActiveAndEnabled && gameObject.activeInHierarchy && !mute && volume > 0f)
                Debug.Log("Audio: " + name + " plays");
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene other && other.handle == handle;
    }

    public static partial class SceneManager
    {
        public static event Action<Scene> sceneUnloaded;
    }
}

namespace UnityEngine.UI
{
    public partial class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
    }

    public partial class Outline : Behaviour
    {
        public Vector2 effectDistance { get; set; }
    }
}

namespace UnityEngine
{
    public partial struct Vector4
    {
        public float x, y, z, w;
    }

    public partial struct Color
    {
        public static Color operator *(Color a, float b) => new(a.r * b, a.g * b, a.b * b, a.a * b);
    }

    public static partial class Mathf
    {
        public static float Floor(float f) => MathF.Floor(f);
    }

    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}{k.a:X2}"; }
    }
}
