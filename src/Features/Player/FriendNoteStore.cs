/*
 * Keeps one text note per player, keyed by the decimal string of a Steam ID, in a dictionary that
 * is loaded from a JSON file on first use and kept in memory. Both Get and Set call EnsureLoaded
 * first, so the file is read at most once per process. Each Set rewrites the whole file. Load and
 * save errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelvaRen.Core;
using Newtonsoft.Json;

namespace TelvaRen.Features.Player
{
    internal static class FriendNoteStore
    {
        private const string FolderName = "Notes";
        private const string FileName = "friend_notes.json";
        private static readonly string FilePath = AppDataPaths.FilePath(FolderName, FileName);
        private static Dictionary<string, string> _notes;

        public static string Get(ulong steamId)
        {
            EnsureLoaded();
            // A missing key yields string.Empty, which fits with Set never storing an empty note.
            return _notes.TryGetValue(steamId.ToString(), out string note)
                ? note
                : string.Empty;
        }

        public static void Set(ulong steamId, string note)
        {
            EnsureLoaded();
            string key = steamId.ToString();
            // A null or empty note deletes the entry, so the file holds only real notes; a note of
            // only spaces is still kept.
            if (string.IsNullOrEmpty(note))
                _notes.Remove(key);
            else
                _notes[key] = note;

            Save();
        }

        private static void EnsureLoaded()
        {
            if (_notes != null)
                return;

            // Starting from an empty ordinal dictionary leaves a usable store when the file does
            // not exist yet.
            _notes = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(FilePath))
                return;

            try
            {
                // A file whose content is the JSON literal null deserializes to null, which is
                // replaced by an empty dictionary.
                _notes = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                         ?? new Dictionary<string, string>(StringComparer.Ordinal);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[FriendNotes] Failed to load: {ex.Message}");
                // After a failed load the store starts empty, and the next Set rewrites the file
                // from this dictionary alone.
                _notes = new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        private static void Save()
        {
            try
            {
                // Creating the folder first lets the first save work on a fresh install.
                Directory.CreateDirectory(AppDataPaths.DirectoryPath(FolderName));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_notes, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[FriendNotes] Failed to save: {ex.Message}");
            }
        }
    }
}
