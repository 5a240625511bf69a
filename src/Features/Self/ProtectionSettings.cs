/*
 * Keeps the on/off toggles for each protection entry in a static dictionary keyed by entry id,
 * loaded lazily from a JSON file and written back after every change. Each public method first
 * calls EnsureLoaded. That reads the file once, adds a default row for each catalog entry it did
 * not read, and writes the file if none existed. Lookups go through GetOrCreate, which normalizes
 * legacy ids and stores a default row for any id it has not seen. Writers change the stored row in
 * place and then save the whole dictionary with the current file version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelvaRen.Core;
using Newtonsoft.Json;

namespace TelvaRen.Features.Self
{
    internal static class ProtectionSettings
    {
        private static readonly string FilePath = AppDataPaths.FilePath("Configs", "Protections.json");
        /// <summary>
        /// Keys are normalized ids compared ordinally. Values are the live, mutable rows; outside
        /// this class they are only handed out as clones or derived values.
        /// </summary>
        private static readonly Dictionary<string, ProtectionEntryState> Entries =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Only ever written by Save. Load passes the version read from the file to MigrateState,
        /// so the version-2 rule touches only rows from older files.
        /// </summary>
        private const int FileVersion = 4;
        private const string FileName = "Protections.json";

        /// <summary>
        /// Set before loading starts, so a failed read is not retried later in the process; the
        /// entries simply fall back to defaults.
        /// </summary>
        private static bool _loaded;

        public static void Initialize()
        {
            EnsureLoaded();
        }

        public static ProtectionEntryState GetState(string entryId)
        {
            EnsureLoaded();
            // Returns a Clone of the stored row, so a caller changing the result does not change
            // the settings; changes must go through SetOption.
            return GetOrCreate(entryId).Clone();
        }

        public static ProtectionOptions GetOptions(string entryId)
        {
            EnsureLoaded();
            return GetOrCreate(entryId).ToOptions();
        }

        /// <summary>
        /// Any option value not listed below reads as false.
        /// </summary>
        public static bool GetOption(string entryId, ProtectionOption option)
        {
            EnsureLoaded();
            ProtectionEntryState state = GetOrCreate(entryId);
            return option switch
            {
                ProtectionOption.ShowNotification => state.ShowNotification,
                ProtectionOption.BlockEvent => state.BlockEvent,
                ProtectionOption.WriteLog => state.WriteLog,
                ProtectionOption.AnnounceChat => state.AnnounceChat,
                ProtectionOption.AddToBlacklist => state.AddToBlacklist,
                ProtectionOption.KickHost => state.KickHost,
                _ => false
            };
        }

        /// <summary>
        /// An option value that is not listed changes nothing, but the file is still saved.
        /// </summary>
        public static void SetOption(string entryId, ProtectionOption option, bool enabled)
        {
            EnsureLoaded();
            ProtectionEntryState state = GetOrCreate(entryId);
            switch (option)
            {
                case ProtectionOption.ShowNotification:
                    state.ShowNotification = enabled;
                    break;
                case ProtectionOption.BlockEvent:
                    state.BlockEvent = enabled;
                    break;
                case ProtectionOption.WriteLog:
                    state.WriteLog = enabled;
                    break;
                case ProtectionOption.AnnounceChat:
                    state.AnnounceChat = enabled;
                    break;
                case ProtectionOption.AddToBlacklist:
                    state.AddToBlacklist = enabled;
                    break;
                case ProtectionOption.KickHost:
                    state.KickHost = enabled;
                    break;
            }
            Save();
        }

        /// <summary>
        /// Applies only to catalog entries; rows loaded for ids outside the catalog keep their
        /// values. Chat announcements and host kicks stay off, and blacklisting is turned on only
        /// for known_cheater_auto_blacklist.
        /// </summary>
        public static void EnableAll()
        {
            EnsureLoaded();
            foreach (ProtectionEntryDefinition definition in ProtectionCatalog.All)
            {
                ProtectionEntryState state = GetOrCreate(definition.Id);
                state.ShowNotification = true;
                state.BlockEvent = true;
                state.WriteLog = true;
                state.AnnounceChat = false;
                state.AddToBlacklist = string.Equals(definition.Id, "known_cheater_auto_blacklist", StringComparison.Ordinal);
                state.KickHost = false;
            }
            Save();
        }

        /// <summary>
        /// Clears all six flags, but only for catalog entries, the same scope as EnableAll.
        /// </summary>
        public static void DisableAll()
        {
            EnsureLoaded();
            foreach (ProtectionEntryDefinition definition in ProtectionCatalog.All)
            {
                ProtectionEntryState state = GetOrCreate(definition.Id);
                state.ShowNotification = false;
                state.BlockEvent = false;
                state.WriteLog = false;
                state.AnnounceChat = false;
                state.AddToBlacklist = false;
                state.KickHost = false;
            }
            Save();
        }

        /// <summary>
        /// Scans every stored row, including ids outside the catalog, and returns on the first row
        /// with blocking enabled.
        /// </summary>
        public static bool AnyBlockEnabled()
        {
            EnsureLoaded();
            foreach (ProtectionEntryState state in Entries.Values)
            {
                if (state.BlockEvent)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Normalizing first makes legacy ids share a row with their current name, so
        /// GetOption("carry_abuse", ...) reads the "unwanted_carry" row. A row created here is
        /// stored but not saved; it reaches the file at the next write.
        /// </summary>
        private static ProtectionEntryState GetOrCreate(string entryId)
        {
            string key = NormalizeEntryId(entryId);
            if (Entries.TryGetValue(key, out ProtectionEntryState state))
                return state;

            state = CreateDefaultState(key);
            Entries[key] = state;
            return state;
        }

        /// <summary>
        /// Starts from a new ProtectionEntryState as constructed. Blacklisting is then turned on
        /// for known_cheater_auto_blacklist, and blocking is turned off for sender_spam_timeout and
        /// kick_shield. kick_shield also gets notifications and logging off.
        /// </summary>
        private static ProtectionEntryState CreateDefaultState(string entryId)
        {
            var state = new ProtectionEntryState();

            if (string.Equals(entryId, "known_cheater_auto_blacklist", StringComparison.Ordinal))
                state.AddToBlacklist = true;

            if (string.Equals(entryId, "sender_spam_timeout", StringComparison.Ordinal) ||
                string.Equals(entryId, "kick_shield", StringComparison.Ordinal))
                state.BlockEvent = false;

            if (string.Equals(entryId, "kick_shield", StringComparison.Ordinal))
                state.ShowNotification = false;

            if (string.Equals(entryId, "kick_shield", StringComparison.Ordinal))
                state.WriteLog = false;

            return state;
        }

        /// <summary>
        /// A null row is replaced by defaults. For files whose version is below 2,
        /// sender_spam_timeout has blocking forced off. All other rows pass through unchanged.
        /// </summary>
        private static ProtectionEntryState MigrateState(string entryId, ProtectionEntryState state, int version)
        {
            if (state == null)
                return CreateDefaultState(entryId);

            if (version < 2 && string.Equals(entryId, "sender_spam_timeout", StringComparison.Ordinal))
                state.BlockEvent = false;
            return state;
        }

        /// <summary>
        /// A null or empty id maps to force_action_rpc. Three legacy names are renamed, for example
        /// "forced_host_actions" becomes "host_control_abuse". Any other id is returned as is.
        /// </summary>
        private static string NormalizeEntryId(string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
                return "force_action_rpc";

            return entryId switch
            {
                "dynamite_explosion_spam" => "dynamite_spawn_spam",
                "forced_host_actions" => "host_control_abuse",
                "carry_abuse" => "unwanted_carry",
                _ => entryId
            };
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
                return;

            _loaded = true;
            // Runs before Load, so anything it does to the settings file is in place before the
            // read.
            AppDataPaths.MoveConfigSettingsFile(FileName);
            Load();

            // Every catalog entry without a loaded row gets a default row.
            foreach (ProtectionEntryDefinition definition in ProtectionCatalog.All)
                GetOrCreate(definition.Id);

            // Saves only when no file exists. An existing file that lacked some catalog rows is
            // not rewritten until the next change.
            if (!System.IO.File.Exists(FilePath))
                Save();
        }

        private static void Load()
        {
            // Clearing first means the load starts empty, and every id not read from the file gets
            // its default in EnsureLoaded.
            Entries.Clear();
            if (!System.IO.File.Exists(FilePath))
                return;

            try
            {
                string json = System.IO.File.ReadAllText(FilePath);
                ProtectionSettingsFile file = JsonConvert.DeserializeObject<ProtectionSettingsFile>(json);
                // JSON that deserializes to null, or has no entries map, leaves the dictionary
                // empty.
                if (file?.Entries == null)
                    return;

                int loadedVersion = file.Version;
                foreach (KeyValuePair<string, ProtectionEntryState> pair in file.Entries)
                {
                    // Empty keys, null rows and the dropped item_spawning entry are skipped.
                    if (string.IsNullOrEmpty(pair.Key) || pair.Value == null)
                        continue;
                    if (string.Equals(pair.Key, "item_spawning", StringComparison.Ordinal))
                        continue;
                    // When the file has both carry_abuse and a non-null unwanted_carry, the newer
                    // name wins. carry_abuse is used only when unwanted_carry is absent or null.
                    if (string.Equals(pair.Key, "carry_abuse", StringComparison.Ordinal) &&
                        file.Entries.TryGetValue("unwanted_carry", out ProtectionEntryState unwantedCarry) &&
                        unwantedCarry != null)
                        continue;

                    string key = NormalizeEntryId(pair.Key);
                    // The first row enumerated for a normalized key is kept. For example, if both
                    // dynamite_explosion_spam and dynamite_spawn_spam exist, whichever comes first
                    // stays.
                    if (!Entries.ContainsKey(key))
                        Entries[key] = MigrateState(key, pair.Value, loadedVersion);
                }
            }
            catch (Exception exception)
            {
                // A read failure is only logged. Rows added before the exception stay, and
                // EnsureLoaded fills in the rest.
                ProtectionLog.Write(
                    "WARNING",
                    "Settings",
                    "Failed to read Protections.json: " + exception.Message);
            }
        }

        private static void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(AppDataPaths.DirectoryPath("Configs"));
                // Writes clones of the rows together with the current FileVersion. Because of that
                // version, the older-file migration in MigrateState does not apply to this file on
                // the next load.
                var file = new ProtectionSettingsFile
                {
                    Version = FileVersion,
                    Entries = Entries.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value.Clone(),
                        StringComparer.Ordinal)
                };
                System.IO.File.WriteAllText(FilePath, JsonConvert.SerializeObject(file, Formatting.Indented));
            }
            catch (Exception exception)
            {
                // A write failure is only logged. The in-memory changes still hold for the rest of
                // the session.
                ProtectionLog.Write(
                    "WARNING",
                    "Settings",
                    "Failed to write Protections.json: " + exception.Message);
            }
        }

        /// <summary>
        /// Shape of the JSON file: a version number plus rows keyed by entry id.
        /// </summary>
        private sealed class ProtectionSettingsFile
        {
            public int Version { get; set; }

            public Dictionary<string, ProtectionEntryState> Entries { get; set; }
        }
    }
}
