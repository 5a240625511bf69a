/*
 * Works out and prepares the folders where game data is stored on disk. A root folder holds legacy
 * files, and a per-game folder beneath it holds current ones. The path helpers only combine
 * strings and never touch the disk. EnsureStructure and the Migrate and Move methods do touch the
 * disk, and each runs inside Try, so an IO or access error becomes a warning through the optional
 * callback instead of an exception. Migration copies a file only when its destination is missing,
 * so repeated runs never overwrite data that is already in place.
 */
using System;
using System.IO;

namespace TelvaRen.Core
{
    internal sealed class GameDataPaths
    {
        /// <summary>
        /// Receives the warning text built by Try; when it is null, caught failures are dropped
        /// silently.
        /// </summary>
        private readonly Action<string>? _warn;

        public GameDataPaths(string gameFolderName, Action<string>? warn, string? rootDirectory = null)
        {
            // With no root given, data lives in a "TelvaRen" folder under the roaming application
            // data folder. Legacy files sit directly in that root, and current ones sit one level
            // down in the game folder.
            RootDirectory = rootDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TelvaRen");
            // Path.Combine returns the second argument unchanged when it is rooted, so an absolute
            // gameFolderName replaces the root; otherwise root "R" with folder "G" gives "R/G".
            GameDirectory = Path.Combine(RootDirectory, gameFolderName);
            _warn = warn;
        }

        public string RootDirectory { get; }
        public string GameDirectory { get; }

        public string FilePath(string fileName)
        {
            return Path.Combine(GameDirectory, fileName);
        }

        public string DirectoryPath(string directoryName)
        {
            return Path.Combine(GameDirectory, directoryName);
        }

        /// <summary>
        /// Resolves a file inside a subfolder of the game folder; this is the destination that
        /// MigrateFileToDirectory and MoveFileToDirectory use.
        /// </summary>
        public string FilePath(string directoryName, string fileName)
        {
            return Path.Combine(DirectoryPath(directoryName), fileName);
        }

        public string LegacyFilePath(string fileName)
        {
            return Path.Combine(RootDirectory, fileName);
        }

        public string LegacyDirectoryPath(string directoryName)
        {
            return Path.Combine(RootDirectory, directoryName);
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist, so this can run
        /// on every start; if one creation fails, the remaining folders are skipped and a single
        /// warning is issued.
        /// </summary>
        public void EnsureStructure(params string[] directories)
        {
            Try("create game data folders", () =>
            {
                Directory.CreateDirectory(GameDirectory);
                foreach (var directory in directories)
                    Directory.CreateDirectory(DirectoryPath(directory));
            });
        }

        public void MigrateLegacyFile(string fileName)
        {
            Try("migrate " + fileName,
                () => CopyMissingFile(LegacyFilePath(fileName), FilePath(fileName)));
        }

        /// <summary>
        /// The game-folder copy is tried first, so when both sources exist it wins and the legacy
        /// copy is skipped because the target now exists; neither source is deleted.
        /// </summary>
        public void MigrateFileToDirectory(string fileName, string directoryName)
        {
            Try("migrate " + fileName, () =>
            {
                var target = FilePath(directoryName, fileName);
                CopyMissingFile(FilePath(fileName), target);
                CopyMissingFile(LegacyFilePath(fileName), target);
            });
        }

        /// <summary>
        /// Merges the legacy tree into the game folder file by file, keeping any file that already
        /// exists at the destination.
        /// </summary>
        public void MigrateLegacyDirectory(string directoryName)
        {
            Try("migrate " + directoryName, () =>
            {
                var legacy = LegacyDirectoryPath(directoryName);
                if (Directory.Exists(legacy))
                    CopyMissingDirectory(legacy, DirectoryPath(directoryName));
            });
        }

        /// <summary>
        /// Unlike the migrate methods, this removes the source; it prefers the game-folder file
        /// over the legacy one and leaves the other untouched.
        /// </summary>
        public void MoveFileToDirectory(string fileName, string directoryName)
        {
            Try("move " + fileName, () =>
            {
                var target = FilePath(directoryName, fileName);
                if (File.Exists(target))
                    return;

                var source = File.Exists(FilePath(fileName))
                    ? FilePath(fileName)
                    : LegacyFilePath(fileName);
                if (!File.Exists(source))
                    return;

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(source, target);
            });
        }

        /// <summary>
        /// Copies to a uniquely named temporary file beside the destination and then renames it, so
        /// the destination name only appears once the copy is complete; if another writer creates
        /// the destination first, File.Move throws an IOException, which Try turns into a warning.
        /// </summary>
        private static void CopyMissingFile(string source, string destination)
        {
            if (!File.Exists(source) || File.Exists(destination))
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporarySource = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(source, temporarySource, false);
                File.Move(temporarySource, destination);
            }
            finally
            {
                // Removes a leftover temporary file when the copy or the rename failed partway.
                if (File.Exists(temporarySource))
                    File.Delete(temporarySource);
            }
        }

        /// <summary>
        /// Skips reparse points such as symbolic links and junctions, so the recursion never
        /// follows a link into another tree or loops; the check runs again at every level.
        /// </summary>
        private static void CopyMissingDirectory(string source, string destination)
        {
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                return;

            Directory.CreateDirectory(destination);
            foreach (var file in Directory.EnumerateFiles(source))
                CopyMissingFile(file,
                    Path.Combine(destination, Path.GetFileName(file)!));
            foreach (var child in Directory.EnumerateDirectories(source))
                CopyMissingDirectory(child,
                    Path.Combine(destination, Path.GetFileName(child)!));
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are caught; e.g. a denied copy warns
        /// "[AppData] Failed to migrate x.json: …", and any other exception type propagates to the
        /// caller.
        /// </summary>
        private void Try(string operation, Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _warn?.Invoke("[AppData] Failed to " + operation + ": " + ex.Message);
            }
        }
    }
}
