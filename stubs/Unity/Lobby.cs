// Stand-in for UnityEngine (core module): the application's version string, which the Steam Join Link panel compares
// with a lobby's published game version. The host sets it.
namespace UnityEngine
{
    public static partial class Application
    {
        public static string version => VersionForStandIn;
        public static string VersionForStandIn { get; set; } = string.Empty; // host hook: the game build's version
    }
}
