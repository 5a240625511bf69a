// Stand-in for UnityEngine: what the Host page's runtimes use: vector and math helpers, Random,
// component look-ups, and Physics.RaycastAll, where each enabled non-trigger collider is a flat floor at the height of
// its transform (the stand-in has no shapes).
using System.Globalization;

namespace UnityEngine
{
    public partial struct Vector3
    {
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 down => new(0f, -1f, 0f);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public static partial class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public static partial class Random
    {
        private static System.Random _random = new();
        static Random() => StandInEngine.Resetting += () => _random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
    }

    /// <summary>The stand-in's transforms are not rotated: their axes are the world's.</summary>
    public partial class Transform
    {
        public Vector3 right => Vector3.right;
        public Vector3 forward => Vector3.forward;
    }

    public partial class Component
    {
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public sealed partial class GameObject
    {
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();
    }

    public partial struct RaycastHit
    {
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static partial class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (direction.y >= 0f) return Array.Empty<RaycastHit>();
            return Object.Live.OfType<Collider>()
                .Where(c => c && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy)
                .Select(c => (collider: c, distance: origin.y - c.transform.position.y))
                .Where(h => h.distance >= 0f && h.distance <= maxDistance)
                .Select(h => new RaycastHit { collider = h.collider, distance = h.distance, point = new Vector3(origin.x, h.collider.transform.position.y, origin.z), normal = Vector3.up })
                .ToArray();
        }
    }
}
