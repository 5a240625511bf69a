// Stand-in for UnityEngine (core, physics and animation modules) as the Self features use it: camera field of view,
// layer masks and sphere casts, animators with override controllers and clips, meshes and skinned-mesh bones, and
// Object.Instantiate for assets.
using System.Reflection;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public partial class Object
    {
        /// <summary>Copies an asset (not a GameObject or component, whose hierarchy the stand-in cannot clone).</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject or Component) throw new NotSupportedException("Stand-in: Instantiate copies assets only.");
            var copy = (T)Activator.CreateInstance(original.GetType(), true);
            for (var type = original.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(copy, field.GetValue(original));
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    public partial class Camera
    {
        public float fieldOfView { get; set; } = 60f;
    }

    public partial struct LayerMask
    {
        /// <summary>No layers are named here, so every name gives 0.</summary>
        public static int GetMask(params string[] layerNames) => 0;
    }

    public partial struct RaycastHit
    {
        public float distance { get; set; }
        public Transform transform { get; set; }
    }

    public static partial class Physics
    {
        public const int AllLayers = -1;

        /// <summary>No colliders exist here, so no sphere hits anything.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public partial class Mesh : Object { }

    public partial class SkinnedMeshRenderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Mesh sharedMesh { get; set; }
    }

    public partial class AnimationClip : Object
    {
        public WrapMode wrapMode { get; set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
            animationClips = controller.animationClips;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>Each original clip is played as its override.</summary>
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides) =>
            animationClips = animationClips.Select(clip => overrides.FirstOrDefault(o => o.Key == clip).Value ?? clip).ToArray();
    }

    public partial class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}

namespace UnityEngine
{
    public partial struct Vector3
    {
        public Vector3 normalized { get { var v = this; v.Normalize(); return v; } }

        public void Normalize()
        {
            var length = magnitude;
            this = length > 1e-5f ? new Vector3(x / length, y / length, z / length) : new Vector3(0f, 0f, 0f);
        }
    }
}

namespace UnityEngine
{
    public partial struct Vector3
    {
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    }

    public partial struct Quaternion
    {
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q × v) + 2q × (q × v)
            float cx = q.y * v.z - q.z * v.y, cy = q.z * v.x - q.x * v.z, cz = q.x * v.y - q.y * v.x;
            return new(v.x + 2f * (q.w * cx + q.y * cz - q.z * cy), v.y + 2f * (q.w * cy + q.z * cx - q.x * cz), v.z + 2f * (q.w * cz + q.x * cy - q.y * cx));
        }
    }

    /// <summary>The stand-in's transforms turn by their own local rotation only (parents are not composed).</summary>
    public partial class Transform
    {
        public Vector3 forward => localRotation * new Vector3(0f, 0f, 1f);
        public Vector3 right => localRotation * new Vector3(1f, 0f, 0f);
    }

    public partial class Component
    {
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    }
}
