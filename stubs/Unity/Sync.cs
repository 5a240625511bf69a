// Stand-in for UnityEngine (CoreModule): the frame delta the plug-in's native field transpilers look for.
namespace UnityEngine
{
    public static partial class Time
    {
        public static float deltaTime => unscaledDeltaTime * timeScale;
    }
}

namespace UnityEngine
{
    public partial class Transform
    {
        // Like position, the stand-in keeps no parent chain for it.
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
    }
}
