// Stand-in for UnityEngine (core, physics, rendering and UI modules) as the Performance page uses it: QualitySettings,
// display mode, frame cap, camera far clip, renderers, colliders, rigidbodies, GameObject active state and scene,
// DontDestroyOnLoad, instance ids and component lookups. Values start at Unity's defaults; the host may set them.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum SkinWeights { None = 0, OneBone = 1, TwoBones = 2, FourBones = 4, Unlimited = 255 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public partial struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public static partial class QualitySettings
    {
        public static int globalTextureMipmapLimit { get; set; }
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static float lodBias { get; set; } = 1f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static int pixelLightCount { get; set; } = 4;
        public static int vSyncCount { get; set; } = 1;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
    }

    public static partial class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    public static partial class Screen
    {
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get; set; } = true;
        /// <summary>
        /// The window size is given with a fixed 60/1 refresh rate, while Unity reports the
        /// display's actual mode, which in windowed mode is the desktop resolution.
        /// </summary>
        public static Resolution currentResolution => new() { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            // The change applies at once, the preferred refresh rate is only logged, and
            // Screen.fullScreen is left as it was, while Unity applies the mode at the end of the
            // frame.
            Screen.width = width;
            Screen.height = height;
            Screen.fullScreenMode = fullscreenMode;
            Debug.Log($"Screen.SetResolution: {width}x{height} {fullscreenMode} {preferredRefreshRate.numerator}/{preferredRefreshRate.denominator}");
        }
    }

    public static partial class Time
    {
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This returns the frame's unscaled time, so it stays fixed within a frame, while Unity's
        /// realtimeSinceStartup keeps advancing during the frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static partial class Mathf
    {
        public static int NextPowerOfTwo(int value)
        {
            var power = 1;
            while (power < value) power <<= 1;
            return power;
        }
    }

    public partial struct Vector3
    {
        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
    }

    public partial class Object
    {
        public int GetInstanceID() => _id;
        // Moves a root object to the DontDestroyOnLoad scene, which stays loaded.
        public static void DontDestroyOnLoad(Object target)
        {
            // Only the given object's scene changes and its children keep theirs, with no check
            // that it is a root, while Unity moves the whole hierarchy and accepts only root
            // objects.
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (go) go.scene = SceneManagement.Scene.DontDestroyOnLoadScene;
        }
    }

    public sealed partial class GameObject
    {
        private bool _activeSelf = true;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        // A GameObject belongs to the scene that was active when it was created.
        public SceneManagement.Scene scene { get; internal set; } = SceneManagement.SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            _activeSelf = value;
            foreach (var b in Behaviours().OfType<MonoBehaviour>().Where(b => !b.awake && b.gameObject.activeInHierarchy).ToList()) StandInEngine.Wake(b);
            var after = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in before.Except(after)) StandInEngine.Call(b, "OnDisable");
            foreach (var b in after.Except(before)) StandInEngine.Call(b, "OnEnable");
        }

        private IEnumerable<Behaviour> Behaviours() =>
            components.OfType<Behaviour>().Concat(transform.children.SelectMany(child => child.gameObject.Behaviours()));

        internal IEnumerable<T> InChildren<T>(bool includeInactive) =>
            !includeInactive && !activeInHierarchy
                ? Enumerable.Empty<T>()
                : components.Where(c => c).OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.InChildren<T>(includeInactive)));
    }

    public partial class Component
    {
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.InChildren<T>(includeInactive).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(gameObject.InChildren<T>(includeInactive));
        }
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, while Unity's GetComponentInParent without
            // arguments skips components on inactive GameObjects.
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }
    }

    public partial class Transform
    {
        /// <summary>
        /// Only direct children are matched by exact name, while Unity's Find also accepts a
        /// slash-separated path to deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(child => child.gameObject.name == n);
    }

    public partial class Camera
    {
        public float farClipPlane { get; set; } = 1000f;
        public static int allCamerasCount => Object.Live.OfType<Camera>().Count(c => c.isActiveAndEnabled);
        public static int GetAllCameras(Camera[] cameras)
        {
            var count = 0;
            foreach (var camera in Object.Live.OfType<Camera>().Where(c => c.isActiveAndEnabled))
            {
                if (count == cameras.Length) break;
                cameras[count++] = camera;
            }
            return count;
        }
    }

    public partial class Light : Behaviour { }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public float angularDamping { get; set; } = 0.05f;
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public partial class Sprite : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal static readonly Scene DontDestroyOnLoadScene = new("DontDestroyOnLoad", -1);
        // The active scene (loads are Single), once its objects are built, and the DontDestroyOnLoad scene are loaded.
        public bool isLoaded => handle == -1 || handle == SceneManager.GetActiveScene().handle && !SceneManager.Loading;
    }
}

namespace UnityEngine.UI
{
    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine
{
    public static partial class StandInEngine
    {
        /// <summary>The window gains or loses focus (alt-tab): Application.isFocused follows, and every active behaviour
        /// gets OnApplicationFocus(hasFocus), as the player sends it.</summary>
        public static void SetFocus(bool hasFocus)
        {
            Application.isFocused = hasFocus;
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                                         System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            foreach (var b in Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList())
                for (var t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    if (t.GetMethod("OnApplicationFocus", flags, new[] { typeof(bool) }) is { } m)
                    {
                        m.Invoke(b, new object[] { hasFocus });
                        break;
                    }
        }
    }
}
