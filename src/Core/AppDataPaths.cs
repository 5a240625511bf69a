/*
 * Static front that hands every path lookup, folder setup and migration call to one shared
 * GameDataPaths instance built for the "Peak" game folder. Callers never touch GameDataPaths
 * directly. Warnings from that instance go to the plugin log.
 */
namespace TelvaRen.Core;

internal static class AppDataPaths
{
    public const string GameFolderName = "Peak";

    /// <summary>
    /// Created once when the class is first initialised. The warning callback uses ?. so that a
    /// null Plugin.Log drops the message instead of throwing.
    /// </summary>
    private static readonly GameDataPaths Paths = new GameDataPaths(
        GameFolderName,
        message => { Plugin.Log?.LogWarning(message); });

    public static string RootDirectory    => Paths.RootDirectory;
    public static string GameDirectory    => Paths.GameDirectory;

    public static string FilePath(string fileName)                              => Paths.FilePath(fileName);
    public static string DirectoryPath(string directoryName)                    => Paths.DirectoryPath(directoryName);
    public static string FilePath(string directoryName, string fileName)       => Paths.FilePath(directoryName, fileName);

    public static string LegacyFilePath(string fileName)                        => Paths.LegacyFilePath(fileName);
    public static string LegacyDirectoryPath(string directoryName)              => Paths.LegacyDirectoryPath(directoryName);

    /// <summary>
    /// The "Configs" folder name here is the same literal that MoveConfigSettingsFile passes, so
    /// keep the two in step.
    /// </summary>
    public static void EnsureGameStructure() => Paths.EnsureStructure("Configs");

    public static void MigrateLegacyFile(string fileName) => Paths.MigrateLegacyFile(fileName);
    public static void MigrateFileToDirectory(string fileName, string directoryName) => Paths.MigrateFileToDirectory(fileName, directoryName);
    public static void MoveConfigSettingsFile(string fileName) => Paths.MoveFileToDirectory(fileName, "Configs");
    public static void MigrateLegacyDirectory(string directoryName) => Paths.MigrateLegacyDirectory(directoryName);
}
