// Stand-in for UnityEngine (core module): the object lookup the Misc page's pause-menu rows make, and the asset
// bundles and streamed scenes the Crossplay Network Fix checks before a level load.
namespace UnityEngine
{
    public partial class Object
    {
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None).FirstOrDefault();
    }
}

namespace UnityEngine
{
    /// <summary>An asset bundle; the scenes it holds are set by the host.</summary>
    public class AssetBundle : Object
    {
        public string[] ScenePaths = Array.Empty<string>(); // host hook
        public string[] GetAllScenePaths() => ScenePaths;
    }

    public static partial class Application
    {
        public static List<string> StreamedLevels { get; } = new(); // host hook: scenes that can be loaded
        public static bool CanStreamedLevelBeLoaded(string levelName) => StreamedLevels.Contains(levelName);
    }
}
