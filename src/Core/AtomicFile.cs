using System.IO;

namespace TelvaRen.Core;

public static class AtomicFile
{
    /// <summary>
    /// Writes a temporary file beside the target, then moves it over the target, so a failed
    /// write never leaves a half-written file.
    /// </summary>
    public static void WriteAllText(string path, string contents)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, contents);
        File.Move(temp, path, overwrite: true);
    }
}
