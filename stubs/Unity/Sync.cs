// Stand-in for UnityEngine (CoreModule, AnimationModule): the frame delta the plug-in's native field transpilers look for,
// and the animator speed that the zombie sync pauses.
namespace UnityEngine
{
    public static partial class Time
    {
        public static float deltaTime => unscaledDeltaTime * timeScale;
    }

    public partial class Animator
    {
        public float speed { get; set; } = 1f;
    }
}

