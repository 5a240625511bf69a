// Stand-in for UnityEngine (CoreModule): the frame delta the plug-in's native field transpilers look for.
namespace UnityEngine
{
    public static partial class Time
    {
        public static float deltaTime => unscaledDeltaTime * timeScale;
    }
}

