// Stand-in for UnityEngine (core module): Object model, MonoBehaviour lifecycle, Time, Input, Debug, Application,
// Resources, PlayerPrefs, Screen, Cursor, SceneManagement; plus StandInEngine, the stand-in's own host-control hooks.
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum CursorLockMode { None, Locked }

    public partial class Object
    {
        internal static readonly List<Object> Live = new();
        private static int _nextId;
        internal bool destroyed;
        private readonly int _id = ++_nextId;
        private string _name = "";

        public Object() => Live.Add(this);
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        // Unity null semantics: a destroyed object is == null and false.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object obj) { if (obj) StandInEngine.PendingDestroy.Add(obj); } // takes effect at end of frame

        // Exclude leaves out components of inactive GameObjects (GameObject.SetActive). As in Unity, no find returns an
        // object marked DontSave, and a GameObject's flags count for its components; Resources.FindObjectsOfTypeAll returns them.
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => Live.OfType<T>().FirstOrDefault(o => o && IsSaved(o) && IsActiveForFind(o));
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => o && IsSaved(o) && (findObjectsInactive == FindObjectsInactive.Include || IsActiveForFind(o))).ToArray();
        private static bool IsActiveForFind(Object o) => o is not Component c || c.gameObject == null || c.gameObject.activeInHierarchy;
        private static bool IsSaved(Object o) => ((o.hideFlags | ((o as Component)?.gameObject?.hideFlags ?? 0)) & HideFlags.DontSave) == 0;
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)Attach((Component)Activator.CreateInstance(t, true));
            foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = Attach((Component)Activator.CreateInstance(componentType, true));
            // As in Unity, a behaviour added to an inactive object wakes when the object becomes active.
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                StandInEngine.Wake(mb);
                if (mb.isActiveAndEnabled) StandInEngine.Call(mb, "OnEnable");
            }
            return c;
        }

        private Component Attach(Component c) { c.gameObject = this; components.Add(c); return c; }
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) =>
            new[] { GetComponent<T>() }.Concat(transform.children.Select(c => c.gameObject.GetComponentInChildren<T>(includeInactive)))
                .FirstOrDefault(c => c is not null);
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public partial class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; internal set; }
        public Vector3 position { get; set; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling() { if (parent != null) { parent.children.Remove(this); parent.children.Add(this); } }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this && (gameObject == null || gameObject.activeInHierarchy)) StandInEngine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => this && _enabled && (gameObject == null || gameObject.activeInHierarchy);
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        public void StopAllCoroutines() => Coroutine.StopAll(this);
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static partial class Input
    {
        public static bool GetKeyDown(KeyCode key) => StandInEngine.KeysDown.Contains(key);
        public static bool GetKey(KeyCode key) => StandInEngine.KeysDown.Contains(key);
        public static bool anyKey => StandInEngine.KeysDown.Count > 0;
        public static bool anyKeyDown => StandInEngine.KeysDown.Count > 0;
    }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static partial class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogException(Exception exception) => Write(exception, LogType.Exception);
        private static void Write(object message, LogType type)
        {
            var text = message?.ToString() ?? "Null";
            Console.WriteLine(text);
            Application.RaiseLog(text, type);
        }
    }

    public static partial class Application
    {
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
        internal static void ClearLogHandlers() => logMessageReceived = null;
        public static bool isFocused { get; set; } = true; // settable by the host
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public static partial class Resources
    {
        internal static readonly Dictionary<string, Object> Assets = new();
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var a) ? a as T : null;
        public static T[] LoadAll<T>(string path) where T : Object =>
            Assets.Where(kv => kv.Key.StartsWith(path.TrimEnd('/') + "/")).Select(kv => kv.Value as T).Where(a => a).ToArray();
    }

    // As Unity's on Linux: kept in a file under the user's config folder (the data folder), read when the game starts.
    public static partial class PlayerPrefs
    {
        internal static readonly Dictionary<string, string> Values = new();
        private static string FilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "prefs");
        public static string GetString(string key, string defaultValue) => Values.GetValueOrDefault(key, defaultValue);
        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            System.IO.File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(Values));
        }

        internal static void Load()
        {
            Values.Clear();
            if (!System.IO.File.Exists(FilePath)) return;
            foreach (var pair in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(FilePath))) Values[pair.Key] = pair.Value;
        }
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920; // settable by the host
        public static int height { get; set; } = 1080;
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>Stand-in host hooks (not a Unity API): drive frames, feed keys and clicks, read drawn text.</summary>
    public static partial class StandInEngine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<Object> PendingDestroy = new();
        internal static readonly HashSet<KeyCode> KeysDown = new();
        private static readonly Queue<(KeyCode[] keys, char ch)> KeyQueue = new();
        private static readonly Queue<(Vector2 down, Vector2 up)> ClickQueue = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        /// <summary>Texts drawn (GUI.Label/Button/TextField) during the Repaint pass of the frame in progress.</summary>
        public static List<string> DrawnText { get; private set; } = new();
        /// <summary>Texts drawn during the last completed frame.</summary>
        public static List<string> LastFrameText { get; private set; } = new();
        internal static List<(string text, Rect rect)> DrawnButtons = new(), LastFrameButtons = new();
        /// <summary>Centre of the button drawn last frame whose text (or its first line) is the given text; what a click aims at.</summary>
        public static Vector2 ButtonCenter(string text) =>
            LastFrameButtons.First(b => b.text == text || b.text.Split('\n')[0] == text).rect.center;
        /// <summary>Makes a new scene (new handle) active, builds its objects (they wake as they are added, while the scene is
        /// not yet isLoaded), then raises
        /// SceneManager.sceneLoaded (Single) and activeSceneChanged, as Unity does once a scene's objects are loaded.</summary>
        public static void LoadScene(string name, Action build = null) => SceneManagement.SceneManager.Load(name, build);
        /// <summary>Registers an asset that Resources.Load/LoadAll find under the given path (e.g. "0_Items/Rope").</summary>
        public static void AddResource(string path, Object asset) => Resources.Assets[path] = asset;
        /// <summary>Raised by Reset; other stand-in assemblies reset their static state here.</summary>
        public static event Action Resetting;

        /// <summary>Presses the key for exactly one frame (each queued press takes the next frame). Character defaults from the key.</summary>
        public static void QueueKey(KeyCode key, char character = '\0') => KeyQueue.Enqueue((new[] { key }, character != '\0' ? character : CharOf(key)));
        /// <summary>Queues each key as its own one-frame press.</summary>
        public static void QueueKeys(params KeyCode[] keys) { foreach (var k in keys) QueueKey(k); }
        /// <summary>Holds all keys together for one frame (e.g. LeftShift + Return); Event.shift follows the Shift keys.</summary>
        public static void QueueChord(params KeyCode[] keys) => KeyQueue.Enqueue((keys, CharOf(keys[^1])));
        /// <summary>Types one character (with its KeyCode when it has one) for one frame.</summary>
        public static void QueueChar(char c) => QueueKey(KeyOf(c), c);
        /// <summary>Clicks once at a GUI position (top-left origin) in the next free frame: MouseDown then MouseUp events.</summary>
        public static void QueueClick(Vector2 guiPosition) => ClickQueue.Enqueue((guiPosition, guiPosition));

        private static char CharOf(KeyCode k) => k switch
        {
            >= KeyCode.A and <= KeyCode.Z => (char)('a' + (k - KeyCode.A)),
            >= KeyCode.Alpha0 and <= KeyCode.Alpha9 => (char)('0' + (k - KeyCode.Alpha0)),
            >= KeyCode.Keypad0 and <= KeyCode.Keypad9 => (char)('0' + (k - KeyCode.Keypad0)),
            KeyCode.Space => ' ', KeyCode.Period or KeyCode.KeypadPeriod => '.', KeyCode.Minus or KeyCode.KeypadMinus => '-',
            KeyCode.Comma => ',', KeyCode.Slash => '/', _ => '\0'
        };
        private static KeyCode KeyOf(char c) => char.IsAsciiLetter(c) ? KeyCode.A + (char.ToLowerInvariant(c) - 'a')
            : char.IsAsciiDigit(c) ? KeyCode.Alpha0 + (c - '0')
            : Enum.GetValues<KeyCode>().FirstOrDefault(k => k != KeyCode.None && CharOf(k) == c);

        /// <summary>One frame: Time += 1/60 s; pending Start; FixedUpdate; Update; LateUpdate; OnGUI for the Layout,
        /// MouseDown/MouseUp (queued click), KeyDown (queued key) and Repaint events; end-of-frame destroys; keys released.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            Time.time += FrameTime * Time.timeScale;
            var press = KeyQueue.Count > 0 ? KeyQueue.Dequeue() : (keys: Array.Empty<KeyCode>(), ch: '\0');
            KeysDown.UnionWith(press.keys);
            (Vector2 down, Vector2 up)? click = ClickQueue.Count > 0 ? ClickQueue.Dequeue() : null;

            foreach (var b in Active()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
            Each("FixedUpdate");
            Each("Update");
            Each("LateUpdate");

            DrawnText = new List<string>();
            DrawnButtons = new(); DrawnSliders = new();
            var shift = KeysDown.Contains(KeyCode.LeftShift) || KeysDown.Contains(KeyCode.RightShift);
            var mouse = click?.up ?? default;
            var events = new List<Event> { new() { type = EventType.Layout, mousePosition = mouse } };
            if (click is var (down, up))
            {
                events.Add(new Event { type = EventType.MouseDown, mousePosition = down });
                if (!down.Equals(up)) events.Add(new Event { type = EventType.MouseDrag, mousePosition = up, delta = up - down });
                events.Add(new Event { type = EventType.MouseUp, mousePosition = up });
            }
            if (press.keys.Length > 0) events.Add(new Event { type = EventType.KeyDown, keyCode = press.keys[^1], character = press.ch, shift = shift, mousePosition = mouse });
            events.Add(new Event { type = EventType.Repaint, mousePosition = mouse });
            foreach (var e in events)
                foreach (var b in Active())
                {
                    if (!b.isActiveAndEnabled || Find(b.GetType(), "OnGUI") == null) continue;
                    Event.current = e;
                    GUI.BeginPass();
                    Call(b, "OnGUI");
                }
            Event.current = null;
            LastFrameText = DrawnText;
            LastFrameButtons = DrawnButtons; LastFrameSliders = DrawnSliders;

            foreach (var o in PendingDestroy.ToList()) DestroyNow(o);
            PendingDestroy.Clear();
            KeysDown.Clear();
        }

        /// <summary>OnApplicationQuit on every behaviour, then destroys every object (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            Each("OnApplicationQuit");
            foreach (var o in Object.Live.ToList()) DestroyNow(o is Component c ? c.gameObject : o);
        }

        /// <summary>Fresh world: drops all objects (no callbacks; old references become == null), time, keys, clicks,
        /// Resources, log and scene handlers, drawn text, GUI/screen/cursor/focus/gamepad state; reads PlayerPrefs
        /// again from the data folder; raises Resetting.</summary>
        public static void Reset()
        {
            foreach (var o in Object.Live) o.destroyed = true;
            Object.Live.Clear();
            PendingDestroy.Clear(); KeysDown.Clear(); KeyQueue.Clear(); ClickQueue.Clear();
            Time.time = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0; Time.timeScale = 1f;
            PlayerPrefs.Load();
            Resources.Assets.Clear();
            Application.ClearLogHandlers();
            Application.isFocused = true;
            DrawnText = new(); LastFrameText = new(); DrawnButtons = new(); LastFrameButtons = new(); DrawnSliders = new(); LastFrameSliders = new();
            Screen.width = 1920; Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            GUI.ResetState();
            Event.current = null;
            SceneManagement.SceneManager.Reset();
            InputSystem.Gamepad.current = null;
            InputSystem.Gamepad.all.Clear();
            Resetting?.Invoke();
        }

        internal static void DestroyNow(Object o)
        {
            if (!o || o is Transform) return; // a Transform goes with its GameObject
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) if (c is not Transform) DestroyNow(c);
                go.transform.SetParent(null, false);
                Forget(go.transform);
            }
            else if (o is Component comp)
            {
                if (comp is Behaviour b && b.isActiveAndEnabled) Call(b, "OnDisable");
                Call(comp, "OnDestroy");
                comp.gameObject?.components.Remove(comp);
            }
            Forget(o);
        }

        private static void Forget(Object o) { o.destroyed = true; Object.Live.Remove(o); }
        private static List<MonoBehaviour> Active() => Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
        private static void Each(string method) { foreach (var b in Active()) if (b.isActiveAndEnabled) Call(b, method); }

        // Unity messages: parameterless methods of any visibility, looked up once per type (base classes included).
        private static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            return Methods[(type, name)] = m;
        }

        internal static void Wake(MonoBehaviour b) { b.awake = true; Call(b, "Awake"); }

        internal static void Call(Component c, string name)
        {
            var m = c is MonoBehaviour ? Find(c.GetType(), name) : null;
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); } // Unity logs and carries on
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public partial struct Scene
    {
        internal Scene(string name, int handle) { this.name = name; this.handle = handle; }
        public readonly int handle;
        public string name { get; }
        public bool IsValid() => handle != 0;
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        internal static Scene Active;
        internal static bool Loading;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => Active;
        internal static void Reset() { Active = new("SampleScene", 1); Loading = false; sceneLoaded = null; activeSceneChanged = null; }
        internal static void Load(string name, Action build)
        {
            var previous = Active;
            Active = new(name, previous.handle + 1);
            Loading = true;
            build?.Invoke();
            Loading = false;
            sceneLoaded?.Invoke(Active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(previous, Active);
        }
        static SceneManager() => Reset();
    }
}
