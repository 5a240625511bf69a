/*
 * Appends one-line, timestamped records to a log file under the app data folder. Initialize
 * creates the folder, rotates an oversized file, then subscribes to Unity error logs and scene
 * events. Record does nothing before that succeeds or after Shutdown. Each line carries wall-clock
 * time, frame count and active scene, with line breaks flattened.
 */
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Runtime.Diagnostics;

// Native crashes cannot be caught by managed try/catch. These breadcrumbs preserve the
// last managed context so a silent game exit leaves a cause trail.
internal static class TelvaRenCrashBreadcrumbs
{
    /// <summary>
    /// 256 KiB. It is checked only in Initialize, so a single session can grow the file past it.
    /// </summary>
    private const long MaxLogBytes = 256L * 1024L;
    private static bool _initialized;
    /// <summary>
    /// Blocks re-entrant writes while an append is in progress, so a callback fired during the
    /// write cannot recurse into Record.
    /// </summary>
    private static bool _writing;
    private static string? _path;

    /// <summary>
    /// Before Initialize the default path is rebuilt on every read; afterwards the cached _path is
    /// returned.
    /// </summary>
    public static string LogPath =>
        _path ?? AppDataPaths.FilePath("Diagnostics", "crash_breadcrumbs.log");

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _path = LogPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)
                ?? AppDataPaths.GameDirectory);
            RotateIfNeeded();
            // Set before subscribing and before writing the start line, because Record returns
            // early while it is false; if a later step throws, the catch clears it again.
            _initialized = true;
            Application.logMessageReceived += OnUnityLogMessageReceived;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChanged;
            Record("Diagnostics", "Breadcrumb logger started for Peak v3.6.0.");
        }
        catch
        {
            _initialized = false;
        }
    }

    public static void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        Record("Diagnostics", "Breadcrumb logger stopped.");
        Application.logMessageReceived -= OnUnityLogMessageReceived;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        _initialized = false;
    }

    public static void Record(string area, string message)
    {
        if (!_initialized || _writing)
        {
            return;
        }

        try
        {
            _writing = true;
            // AppendAllText opens and closes the file on every record, so each record is handed to
            // the OS before any later native crash.
            File.AppendAllText(_path!, FormatLine(area, message) + Environment.NewLine);
        }
        catch
        {
            // Best-effort diagnostics must never recurse into the game loop.
        }
        finally
        {
            _writing = false;
        }
    }

    public static void RecordException(string area, string message, Exception exception)
    {
        string detail = message;
        if (exception is not null)
        {
            detail += " " + exception.GetType().Name + ": " +
                TelvaRenDiagnostics.GetBaseMessage(exception);
        }

        Record(area, detail);
    }

    private static void OnUnityLogMessageReceived(string condition, string stackTrace, LogType type)
    {
        // Only Exception, Error and Assert entries are recorded; ordinary logs and warnings are
        // ignored.
        if (type is not LogType.Exception and not LogType.Error and not LogType.Assert)
        {
            return;
        }

        string detail = string.IsNullOrWhiteSpace(condition)
            ? type.ToString()
            : condition.Trim();
        Record("Unity " + type.ToString(), detail);
    }

    private static void OnSceneLoaded(
        UnityEngine.SceneManagement.Scene scene,
        UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        Record("Scene", "Loaded " + SceneName(scene) + " mode=" + mode + ".");
    }

    private static void OnActiveSceneChanged(
        UnityEngine.SceneManagement.Scene previous,
        UnityEngine.SceneManagement.Scene next)
    {
        Record("Scene", "Active changed " + SceneName(previous) + " -> " +
            SceneName(next) + ".");
    }

    private static string FormatLine(string area, string message)
    {
        // The "O" format is the round-trip ISO 8601 form. For example, Record("Scene", "Loaded A
        // mode=Single.") at frame 1200 in scene A gives "<time> | frame=1200 | scene=A | Scene |
        // Loaded A mode=Single."
        return DateTime.Now.ToString("O") +
            " | frame=" + SafeFrame() +
            " | scene=" + SafeScene() +
            " | " + Clean(area) +
            " | " + Clean(message);
    }

    private static int SafeFrame()
    {
        try
        {
            // Unity throws when this is read off the main thread, and that case is recorded as -1.
            return Time.frameCount;
        }
        catch
        {
            return -1;
        }
    }

    private static string SafeScene()
    {
        try
        {
            return SceneName(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
        }
        catch
        {
            return "unknown";
        }
    }

    private static string SceneName(UnityEngine.SceneManagement.Scene scene)
    {
        return string.IsNullOrWhiteSpace(scene.name) ? "<none>" : scene.name;
    }

    private static string Clean(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "No details.";
        }

        // Turning CR and LF into spaces keeps each record on a single log line.
        return value.Replace("\r", " ").Replace("\n", " ").Trim();
    }

    private static void RotateIfNeeded()
    {
        if (!File.Exists(_path))
        {
            return;
        }

        // A file of exactly 256 KiB is kept. A 300 KiB file is moved aside, and the next Record
        // starts a fresh file.
        if (new FileInfo(_path!).Length <= MaxLogBytes)
        {
            return;
        }

        string folder = Path.GetDirectoryName(_path) ?? AppDataPaths.GameDirectory;
        // Only one older generation is kept. The existing copy is deleted first because File.Move
        // fails when the destination exists.
        string previous = Path.Combine(folder, "crash_breadcrumbs.previous.log");
        if (File.Exists(previous))
        {
            File.Delete(previous);
        }

        File.Move(_path!, previous);
    }
}
