// Stand-in for UnityEngine (core module): the object lookup the Misc page's pause-menu rows make.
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
    /// <summary>A running coroutine: stepped once a frame by a runner added to the behaviour's GameObject.</summary>
    public sealed class Coroutine
    {
        internal readonly System.Collections.IEnumerator Routine;
        internal Coroutine(System.Collections.IEnumerator routine) => Routine = routine;
    }

    public partial class MonoBehaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var runner = gameObject.GetComponent<StandInCoroutineRunner>() ?? gameObject.AddComponent<StandInCoroutineRunner>();
            var coroutine = new Coroutine(routine);
            runner.Running.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>Stand-in part of the engine: steps each coroutine of its GameObject once a frame.</summary>
    public sealed class StandInCoroutineRunner : MonoBehaviour
    {
        internal readonly List<Coroutine> Running = new();

        private void Update()
        {
            foreach (var coroutine in Running.ToList())
                if (!coroutine.Routine.MoveNext()) Running.Remove(coroutine);
        }
    }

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
