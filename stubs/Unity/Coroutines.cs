// Stand-in for UnityEngine (core module): coroutines. StartCoroutine runs the routine to its first yield at once, then
// steps it once a frame (in the Update pass) through null, WaitForSeconds, WaitForSecondsRealtime and nested
// routines, until it ends, is stopped, or its behaviour is destroyed or its GameObject deactivated.
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Each started routine runs at once to its first yield; a hidden runner object's Update then
    /// resumes it once its time waits pass, keeping nested enumerators on a stack until it ends or
    /// is stopped.
    /// </summary>
    public class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed partial class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) => Seconds = time;
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new();
        private static CoroutineRunner _runner;
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _routines = new();
        private float _waitUntil, _waitUntilRealtime;
        internal bool Done;

        static Coroutine() => StandInEngine.Resetting += () => { Running.Clear(); _runner = null; };

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routines.Push(routine);
            Step();
            if (Done) return;
            Running.Add(this);
            if (!_runner) _runner = new GameObject("StandIn_CoroutineRunner").AddComponent<CoroutineRunner>();
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var coroutine in Running.Where(c => c._owner == owner)) coroutine.Done = true;
        }

        internal static void StepAll()
        {
            foreach (var coroutine in Running.ToList())
            {
                if (!coroutine.Done && (!coroutine._owner || !coroutine._owner.gameObject.activeInHierarchy)) coroutine.Done = true;
                if (!coroutine.Done && Time.time >= coroutine._waitUntil && Time.unscaledTime >= coroutine._waitUntilRealtime) coroutine.Step();
                if (coroutine.Done) Running.Remove(coroutine);
            }
        }

        private void Step()
        {
            while (!Done && _routines.Count > 0)
            {
                var routine = _routines.Peek();
                if (!routine.MoveNext()) { _routines.Pop(); continue; }
                switch (routine.Current)
                {
                    case WaitForSeconds wait: _waitUntil = Time.time + wait.Seconds; return;
                    case WaitForSecondsRealtime wait: _waitUntilRealtime = Time.unscaledTime + wait.Seconds; return;
                    case IEnumerator nested: _routines.Push(nested); continue;
                    // Unity waits for a yielded Coroutine to finish, but here a Coroutine is not
                    // an IEnumerator, so it only waits one frame.
                    default: return;
                }
            }
            Done = true;
        }
    }

    internal sealed class CoroutineRunner : MonoBehaviour
    {
        private void Update() => Coroutine.StepAll();
    }

    public partial class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => new(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
    }
}
