namespace TelvaRen.Features.Self;

/// <summary>
/// Interim copy (issue 8) of the one member of ProtectionLog (Features/Self/HostAuthorityRuntime.cs)
/// that the Host page's ascent re-sync names, until the protections part brings that file into the
/// build; then this file leaves the build. Appends one line to Log.txt as the full log does.
/// </summary>
internal static class ProtectionLog
{
    public static void Write(string level, string area, string message)
    {
        try
        {
            System.IO.File.AppendAllText(TelvaRen.Core.AppDataPaths.FilePath("Log.txt"),
                "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "] "
                + level + " | " + area + " | " + message + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[" + area + "] " + ex.Message);
        }
    }
}
