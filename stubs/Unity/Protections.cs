// Stand-in for Unity (UnityEngine, Unity.Mathematics, Unity.Collections): the members the protections read.
namespace UnityEngine
{
    public sealed partial class GameObject
    {
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
    }

    public partial class Transform
    {
        /// <summary>
        /// World up is always returned whatever the rotation, while Unity rotates it by the
        /// transform's rotation.
        /// </summary>
        public Vector3 up => Vector3.up;
    }

    public partial class LineRenderer : Renderer { }
}

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static readonly float2 zero = default;
    }

    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly float3 zero = default;
        public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static implicit operator float3(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new(v.x, v.y, v.z);
    }

    public struct bool2 { public bool x, y; }
    public struct bool3 { public bool x, y, z; }

    public static class math
    {
        public static bool2 isfinite(float2 v) => new() { x = float.IsFinite(v.x), y = float.IsFinite(v.y) };
        public static bool3 isfinite(float3 v) => new() { x = float.IsFinite(v.x), y = float.IsFinite(v.y), z = float.IsFinite(v.z) };
        public static bool all(bool2 v) => v.x && v.y;
        public static bool all(bool3 v) => v.x && v.y && v.z;
    }
}
