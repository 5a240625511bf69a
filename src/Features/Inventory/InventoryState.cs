/*
 * Keeps a static catalogue of spawnable item prefabs and backs it with a JSON cache file that is
 * tied to the game version. The first lookup or refresh loads that file once. Later refreshes
 * compare the file's game version with the current one. On a mismatch the code scans the game's
 * item database, assigns each item to a group using keyword heuristics and reflection-read tags
 * and actions, sorts and saves the records, and then rebuilds the in-memory lists and lookup maps.
 * Version goes up when entries are rebuilt from a complete cache or cleared, and SearchVersion
 * goes up when a per-slot search string changes. Per-slot search text and group ids filter the
 * entries for display, and helpers format slot labels and group tags and colours.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using TelvaRen.Features.Game;
using Newtonsoft.Json;
using UnityEngine;

namespace TelvaRen.Features.Inventory
{
    internal static class InventoryState
    {
        /// <summary>
        /// A file whose stored Version differs from this value is discarded on load, which forces a
        /// rebuild from the item database.
        /// </summary>
        private const int ItemCacheFileVersion = 2;
        /// <summary>
        /// A scan or file with fewer records than this is treated as incomplete. At 1, any
        /// non-empty list passes.
        /// </summary>
        private const int MinimumExpectedCachedItems = 1;
        /// <summary>
        /// Seconds of unscaled time between non-forced refresh attempts. The timer is restarted by
        /// every attempt that gets past the throttle.
        /// </summary>
        private const float RefreshInterval = 5f;
        private const string CacheFolderName = "Cache";
        private const string ItemCacheFileName = "spawn_item_cache.json";
        /// <summary>
        /// Used by FindField and FindProperty. It matches public and non-public instance members,
        /// with the name compared case-insensitively.
        /// </summary>
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;

        /// <summary>
        /// Holds only prefabs that loaded while entries were rebuilt from a cache file. Prefabs
        /// loaded later through ItemEntry.ResolveItem are not added here.
        /// </summary>
        private static readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// Holds one entry per usable cache record, even when that record's prefab failed to load,
        /// in which case the entry's Item is null.
        /// </summary>
        private static readonly List<ItemEntry> Entries = new List<ItemEntry>();
        /// <summary>
        /// Maps only loaded prefabs to their entries. It is filled during the rebuild and again
        /// whenever ItemEntry.ResolveItem loads a prefab later.
        /// </summary>
        private static readonly Dictionary<Item, ItemEntry> EntryByItem = new Dictionary<Item, ItemEntry>();
        /// <summary>
        /// Case-insensitive, keyed by trimmed prefab name. If two records share a name, the later
        /// one wins here, but both stay in Entries.
        /// </summary>
        private static readonly Dictionary<string, ItemEntry> EntryByPrefabName = new Dictionary<string, ItemEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly string ItemCachePath = TelvaRen.Core.AppDataPaths.FilePath(CacheFolderName, ItemCacheFileName);
        /// <summary>
        /// CountVisibleItems counts only entries that resolve to a Backpack for this slot.
        /// </summary>
        public const int BackpackSlotId = 3;
        /// <summary>
        /// Lies outside SearchText's range, so searches for this slot always match everything.
        /// </summary>
        public const int TempSlotId = 250;
        /// <summary>
        /// One search string per slot index 0 to 3. Out-of-range slots are ignored by SetSearchText
        /// and match everything in MatchesSearch.
        /// </summary>
        public static readonly string[] SearchText = { string.Empty, string.Empty, string.Empty, string.Empty };
        public static float CookLevel;
        /// <summary>
        /// The game version of the cache file that the current Entries were built from. It is empty
        /// after a clear. Refreshes compare it with the file's version to skip rebuilding entries
        /// that are already current.
        /// </summary>
        private static string _entrySourceGameVersion = string.Empty;
        private static ItemCacheFile _cacheFile;
        /// <summary>
        /// Set before the load, so a missing or unreadable file is not read again on every call.
        /// </summary>
        private static bool _cacheLoadAttempted;
        /// <summary>
        /// Compared against Time.unscaledTime to throttle non-forced refreshes.
        /// </summary>
        private static float _nextRefreshAt;

        public static IReadOnlyList<Item> ItemPrefabs => Items;
        public static IReadOnlyList<ItemEntry> ItemEntries => Entries;
        public static IReadOnlyList<ItemGroup> ItemGroups => Groups;
        /// <summary>
        /// Raised when entries are rebuilt from a complete cache or cleared, so callers can tell
        /// that the catalogue changed.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// Raised only when a slot's search text actually changes.
        /// </summary>
        public static int SearchVersion { get; private set; }
        public static string CacheGameVersion => _cacheFile?.GameVersion ?? string.Empty;
        public static string LastRefreshBlockedReason { get; private set; } = string.Empty;
        public static string CurrentGameVersion => GameVersionState.CurrentVersionText;
        public static int CachedItemCount => Entries.Count;
        /// <summary>
        /// Returns false while the game version is still blank. It returns true only when a version
        /// is known and the cache is missing, empty or built for another version.
        /// </summary>
        public static bool IsCacheRebuildPending
        {
            get
            {
                EnsureCacheLoaded();
                var currentGameVersion = GameVersionState.CurrentVersionText;
                return !string.IsNullOrWhiteSpace(currentGameVersion) &&
                    !CacheMatchesCurrentGameVersion(currentGameVersion);
            }
        }
        /// <summary>
        /// Returns empty when no rebuild is pending. Otherwise it prefers the last recorded block
        /// reason over the generic message.
        /// </summary>
        public static string CachePendingHint
        {
            get
            {
                if (!IsCacheRebuildPending)
                {
                    return string.Empty;
                }

                return !string.IsNullOrWhiteSpace(LastRefreshBlockedReason)
                    ? LastRefreshBlockedReason
                    : "Rebuilding the item cache from the game's item database.";
            }
        }

        /// <summary>
        /// "All" is a pseudo-group that the MatchesGroup overloads treat as matching everything,
        /// and DetermineItemGroupId never returns it. The other ids must match the cases in
        /// GetGroupTag and GetGroupColor.
        /// </summary>
        private static readonly ItemGroup[] Groups =
        {
            new("All", "All Items", "Every assignable item prefab."),
            new("Food", "Food & Drinks", "Berries, mushrooms, packaged food, and edible items."),
            new("Medicine", "Medicine & Buffs", "Healing, status clears, stamina, and temporary buff items."),
            new("Climbing", "Climbing Gear", "Ropes, pitons, chalk, and climbing tools."),
            new("Light", "Light & Fire", "Torches, lanterns, flares, firewood, and fire starters."),
            new("Tools", "Tools & Utility", "Navigation, traversal, and utility items."),
            new("Throwables", "Throwables", "Items mainly used by throwing, launching, or exploding."),
            new("Valuables", "Valuables", "Mystical, collectible, and special objective items."),
            new("Misc", "Misc Items", "Items that do not fit another category.")
        };

        /// <summary>
        /// A forced check skips both the interval throttle and the early return for an
        /// already-matching cache.
        /// </summary>
        public static void RefreshItems()
        {
            RefreshItemsIfNeeded(forceCheck: true);
        }

        public static void RefreshItemsIfNeeded()
        {
            RefreshItemsIfNeeded(forceCheck: false);
        }

        /// <summary>
        /// Looks up the trimmed name in the cache first. Names that are not cached fall back to
        /// loading the prefab directly, using the untrimmed name.
        /// </summary>
        public static Item ResolveItem(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                return null;
            }

            EnsureCacheLoaded();
            return EntryByPrefabName.TryGetValue(prefabName.Trim(), out var entry)
                ? entry.ResolveItem()
                : GameActions.LoadItemPrefab(prefabName);
        }

        /// <summary>
        /// Returns null for blank names and for names that are not in the cache. Unlike
        /// ResolveItem, it never loads a prefab.
        /// </summary>
        internal static ItemEntry FindEntryByPrefabName(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                return null;
            }

            EnsureCacheLoaded();
            return EntryByPrefabName.GetValueOrDefault(prefabName.Trim());
        }

        /// <summary>
        /// When not forced, this returns at once if entries exist and match the current version, or
        /// if fewer than RefreshInterval seconds have passed since the last attempt. For example,
        /// with a mismatched cache, calls every frame reach the rebuild logic at most once per 5
        /// seconds. A matching cache only rebuilds entries if they came from a different file
        /// version. Otherwise the code either waits for the game version or scans the live item
        /// database.
        /// </summary>
        private static void RefreshItemsIfNeeded(bool forceCheck)
        {
            EnsureCacheLoaded();

            var currentGameVersion = GameVersionState.CurrentVersionText;
            if (!forceCheck)
            {
                if ((Entries.Count > 0 && CacheMatchesCurrentGameVersion(currentGameVersion)) ||
                    Time.unscaledTime < _nextRefreshAt)
                {
                    return;
                }
            }

            // Set before any work, so failed or blocked attempts are also throttled.
            _nextRefreshAt = Time.unscaledTime + RefreshInterval;

            if (CacheMatchesCurrentGameVersion(currentGameVersion))
            {
                // This avoids clearing and reloading every prefab when the entries already came
                // from this file.
                if (!string.Equals(_entrySourceGameVersion, _cacheFile.GameVersion, StringComparison.Ordinal))
                {
                    RebuildEntriesFromCache(_cacheFile);
                }

                return;
            }

            if (!CanRebuildItemCache(out var blockedReason))
            {
                LastRefreshBlockedReason = blockedReason;
                // While the game version is unknown, an empty catalogue is still filled from any
                // complete cache. HasUsableCacheForCurrentState accepts a blank version.
                if (Entries.Count == 0 && HasUsableCacheForCurrentState(currentGameVersion))
                {
                    RebuildEntriesFromCache(_cacheFile);
                }
                else if (!string.IsNullOrWhiteSpace(currentGameVersion) &&
                    HasCachedItems(_cacheFile) &&
                    !CacheMatchesCurrentGameVersion(currentGameVersion))
                {
                    ClearItemEntriesForVersionMismatch(currentGameVersion);
                }

                return;
            }

            RebuildLiveItemCache(currentGameVersion);
        }

        /// <summary>
        /// Runs once per process. A complete file both becomes _cacheFile and populates the
        /// entries. A null or incomplete result leaves the entries empty.
        /// </summary>
        private static void EnsureCacheLoaded()
        {
            if (_cacheLoadAttempted)
            {
                return;
            }

            _cacheLoadAttempted = true;
            _cacheFile = LoadItemCache();
            if (HasCompleteCachedItems(_cacheFile))
            {
                RebuildEntriesFromCache(_cacheFile);
            }
        }

        /// <summary>
        /// Compares the stored version with the trimmed current version, ordinally and
        /// case-sensitively. A missing or empty cache never matches.
        /// </summary>
        private static bool CacheMatchesCurrentGameVersion(string currentGameVersion)
        {
            return HasCachedItems(_cacheFile) &&
                !string.IsNullOrWhiteSpace(currentGameVersion) &&
                string.Equals(_cacheFile.GameVersion, currentGameVersion.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// True only for a non-null file with a non-null, non-empty Items list.
        /// </summary>
        private static bool HasCachedItems(ItemCacheFile file)
        {
            return file?.Items is { Count: > 0 };
        }

        /// <summary>
        /// The stored ItemCount must also reach the minimum. For example, a file with 10 records
        /// but ItemCount 0 counts as incomplete.
        /// </summary>
        private static bool HasCompleteCachedItems(ItemCacheFile file)
        {
            return HasCachedItems(file) &&
                file.Items.Count >= MinimumExpectedCachedItems &&
                !(file.ItemCount < MinimumExpectedCachedItems);
        }

        /// <summary>
        /// A complete cache is usable either when no game version is known yet or when it matches
        /// the known version.
        /// </summary>
        private static bool HasUsableCacheForCurrentState(string currentGameVersion)
        {
            return HasCompleteCachedItems(_cacheFile) &&
                (string.IsNullOrWhiteSpace(currentGameVersion) || CacheMatchesCurrentGameVersion(currentGameVersion));
        }

        /// <summary>
        /// Returns early when the lists are already empty, no source version is recorded, and the
        /// block reason already names this version. Example: the first call for version X clears
        /// everything, sets the reason to "waiting to rebuild item cache for X" and raises Version.
        /// A second call for X finds that state and returns without raising Version again.
        /// </summary>
        private static void ClearItemEntriesForVersionMismatch(string currentGameVersion)
        {
            if (Entries.Count == 0 &&
                Items.Count == 0 &&
                string.IsNullOrEmpty(_entrySourceGameVersion) &&
                LastRefreshBlockedReason.IndexOf(currentGameVersion.Trim(), StringComparison.Ordinal) >= 0)
            {
                return;
            }

            Items.Clear();
            Entries.Clear();
            EntryByItem.Clear();
            EntryByPrefabName.Clear();
            _entrySourceGameVersion = string.Empty;
            LastRefreshBlockedReason = "waiting to rebuild item cache for " + currentGameVersion.Trim();
            Version++;
        }

        /// <summary>
        /// The only condition checked is a non-blank game version text.
        /// </summary>
        private static bool CanRebuildItemCache(out string blockedReason)
        {
            blockedReason = string.Empty;
            if (!string.IsNullOrWhiteSpace(GameVersionState.CurrentVersionText))
            {
                return true;
            }

            blockedReason = "waiting for game version";
            return false;
        }

        /// <summary>
        /// Clears the block reason first. If the database returns nothing, this records a reason
        /// and keeps the existing entries and file untouched.
        /// </summary>
        private static void RebuildLiveItemCache(string currentGameVersion)
        {
            LastRefreshBlockedReason = string.Empty;
            var discovered = GameActions.FindItemPrefabs();
            if (discovered.Count == 0)
            {
                LastRefreshBlockedReason = "item database not available yet";
                return;
            }

            // Records are de-duplicated and sorted before the count is checked against the
            // minimum.
            var records = BuildCacheRecords(discovered);
            if (records.Count >= MinimumExpectedCachedItems)
            {
                _cacheFile = new ItemCacheFile
                {
                    Version = ItemCacheFileVersion,
                    GameVersion = currentGameVersion.Trim(),
                    CachedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    ItemCount = records.Count,
                    Items = records
                };
                // The file is written before entries are rebuilt. A failed write is only logged,
                // so the in-memory _cacheFile is still used.
                SaveItemCache(_cacheFile);
                RebuildEntriesFromCache(_cacheFile);
                return;
            }

            LastRefreshBlockedReason = "item database returned only " +
                records.Count.ToString(CultureInfo.InvariantCulture) +
                " usable items; expected at least " +
                MinimumExpectedCachedItems.ToString(CultureInfo.InvariantCulture);
            // _cacheFile and the file on disk are left as they were. Only the in-memory entries
            // are cleared, through ClearItemEntriesForVersionMismatch.
            Plugin.Log?.LogWarning("[Item Cache] " + LastRefreshBlockedReason + ". Existing cache was not overwritten.");
            ClearItemEntriesForVersionMismatch(currentGameVersion);
        }

        /// <summary>
        /// Skips destroyed, null and unnamed items. It keeps the first item for each trimmed name,
        /// compared case-insensitively. For example, "Rope" followed by "rope " yields one record
        /// taken from "Rope". Each record stores the group, chosen by DetermineItemGroupId, along
        /// with reflection-read tags and action type names.
        /// </summary>
        private static List<ItemCacheRecord> BuildCacheRecords(IReadOnlyList<Item> discovered)
        {
            var records = new List<ItemCacheRecord>();
            var seenPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in discovered)
            {
                if (!item || string.IsNullOrWhiteSpace(item.name))
                {
                    continue;
                }

                var prefabName = item.name.Trim();
                if (!seenPrefabNames.Add(prefabName))
                {
                    continue;
                }

                var displayName = GameActions.GetItemName(item);
                var groupId = DetermineItemGroupId(item, displayName);
                records.Add(new ItemCacheRecord
                {
                    DisplayName = displayName,
                    PrefabName = prefabName,
                    ResourcePath = GameActions.GetItemResourcePath(prefabName),
                    GroupId = groupId,
                    GroupName = GetGroupName(groupId),
                    ItemType = item.GetType().FullName,
                    TotalUses = item.totalUses,
                    ItemTags = ReadMemberText(item, "itemTags"),
                    ActionTypes = ReadActionText(item)
                });
            }

            // Sorting here fixes the order of Entries, because RebuildEntriesFromCache keeps the
            // record order.
            records.Sort(CompareCacheRecords);
            return records;
        }

        /// <summary>
        /// Sorts by display name, then breaks ties by prefab name, both case-insensitive.
        /// string.Compare puts null before any string, so records without names come first.
        /// </summary>
        private static int CompareCacheRecords(ItemCacheRecord a, ItemCacheRecord b)
        {
            var displayComparison = string.Compare(a?.DisplayName, b?.DisplayName, StringComparison.OrdinalIgnoreCase);
            return displayComparison != 0
                ? displayComparison
                : string.Compare(a?.PrefabName, b?.PrefabName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears all four collections first. For an incomplete file it returns with them empty and
        /// does not touch Version or _entrySourceGameVersion.
        /// </summary>
        private static void RebuildEntriesFromCache(ItemCacheFile file)
        {
            Items.Clear();
            Entries.Clear();
            EntryByItem.Clear();
            EntryByPrefabName.Clear();

            if (!HasCompleteCachedItems(file))
            {
                return;
            }

            foreach (var record in file.Items)
            {
                if (record == null || string.IsNullOrWhiteSpace(record.PrefabName))
                {
                    continue;
                }

                // A record whose prefab cannot load still becomes an entry with a null Item.
                // ItemEntry.ResolveItem retries the load later.
                var item = GameActions.LoadItemPrefab(record.PrefabName);
                if (item)
                {
                    Items.Add(item);
                }

                // Blank stored fields fall back to defaults: group "Misc", the prefab name as the
                // display name, a path computed from the prefab name, and the name looked up from
                // the group id.
                var groupId = string.IsNullOrWhiteSpace(record.GroupId) ? "Misc" : record.GroupId.Trim();
                var entry = new ItemEntry(
                    item,
                    string.IsNullOrWhiteSpace(record.DisplayName) ? record.PrefabName : record.DisplayName.Trim(),
                    record.PrefabName.Trim(),
                    string.IsNullOrWhiteSpace(record.ResourcePath)
                        ? GameActions.GetItemResourcePath(record.PrefabName)
                        : record.ResourcePath.Trim(),
                    groupId,
                    string.IsNullOrWhiteSpace(record.GroupName) ? GetGroupName(groupId) : record.GroupName.Trim(),
                    record.ItemType,
                    record.TotalUses,
                    record.ItemTags,
                    record.ActionTypes);
                Entries.Add(entry);
                // The indexer overwrites rather than throwing, so a duplicate prefab name keeps
                // the later entry.
                EntryByPrefabName[entry.PrefabName] = entry;
                if (item)
                {
                    EntryByItem[item] = entry;
                }
            }

            _entrySourceGameVersion = file.GameVersion ?? string.Empty;
            Version++;
        }

        /// <summary>
        /// Returns null when the file is missing, uses another format version, is incomplete, or
        /// cannot be read or parsed. Each of these cases leads to a rebuild once a game version is
        /// known.
        /// </summary>
        private static ItemCacheFile LoadItemCache()
        {
            if (!File.Exists(ItemCachePath))
            {
                return null;
            }

            try
            {
                var file = JsonConvert.DeserializeObject<ItemCacheFile>(File.ReadAllText(ItemCachePath));
                // A file that deserializes to null passes this check and is then rejected as
                // incomplete.
                if (file != null && file.Version != ItemCacheFileVersion)
                {
                    Plugin.Log?.LogInfo("[Item Cache] Discarding cache written in format v" + file.Version.ToString(CultureInfo.InvariantCulture) + "; it will be rebuilt from the item database.");
                    return null;
                }

                if (!HasCompleteCachedItems(file))
                {
                    Plugin.Log?.LogWarning("[Item Cache] Ignoring incomplete item cache at " + ItemCachePath + ".");
                    return null;
                }

                return file;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Item Cache] Failed to read " + ItemCachePath + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Files without items are never written. Write failures are logged and swallowed, so the
        /// caller continues with the in-memory file.
        /// </summary>
        private static void SaveItemCache(ItemCacheFile file)
        {
            if (!HasCachedItems(file))
            {
                return;
            }

            try
            {
                // Creates the cache folder if needed, so the first write does not fail on a
                // missing directory.
                Directory.CreateDirectory(TelvaRen.Core.AppDataPaths.DirectoryPath(CacheFolderName));
                File.WriteAllText(ItemCachePath, JsonConvert.SerializeObject(file, Formatting.Indented));
                Plugin.Log?.LogInfo("[Item Cache] Cached " + file.Items.Count.ToString(CultureInfo.InvariantCulture) + " spawnable items for " + file.GameVersion + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Item Cache] Failed to write " + ItemCachePath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Shows slot numbers one-based, so slot 0 becomes "Slot 1" and slot 3 becomes "Slot 4".
        /// TempSlotId keeps its raw number.
        /// </summary>
        private static string GetSlotName(int slot)
        {
            return slot == TempSlotId ? "Slot 250" : "Slot " + (slot + 1);
        }

        /// <summary>
        /// The backpack slot and TempSlotId get special labels. All other slots use GetSlotName.
        /// </summary>
        public static string GetSlotDisplayName(int slot)
        {
            switch (slot)
            {
                case BackpackSlotId:
                    return "Slot 4 / Backpack";
                case TempSlotId:
                    return "Extra Slot";
                default:
                    return GetSlotName(slot);
            }
        }

        /// <summary>
        /// Both branches produce the same text for TempSlotId, so every slot ends up with
        /// GetSlotName's label here.
        /// </summary>
        public static string GetSlotCategoryName(int slot)
        {
            return slot == TempSlotId ? "Slot 250" : GetSlotName(slot);
        }

        /// <summary>
        /// Out-of-range slots are ignored, and null counts as empty. SearchVersion is raised only
        /// on a real change, so UI code can cache filtered results between changes.
        /// </summary>
        public static void SetSearchText(int slot, string value)
        {
            if (slot < 0 || slot >= SearchText.Length)
            {
                return;
            }

            value ??= string.Empty;
            if (SearchText[slot] == value)
            {
                return;
            }

            SearchText[slot] = value;
            SearchVersion++;
        }

        /// <summary>
        /// Known items are matched against their entry's precomputed lowercase names. Unknown items
        /// fall back to their live display name and prefab name. Unlike the entry overload, this
        /// one never searches the resource path.
        /// </summary>
        public static bool MatchesSearch(int slot, Item item)
        {
            if (!item)
            {
                return false;
            }

            if (slot < 0 || slot >= SearchText.Length)
            {
                return true;
            }

            var search = SearchText[slot];
            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            var entry = GetEntry(item);
            if (entry != null)
            {
                return entry.LowerDisplayName.Contains(search.ToLowerInvariant()) ||
                    entry.LowerPrefabName.Contains(search.ToLowerInvariant());
            }

            var displayName = GameActions.GetItemName(item);
            if (displayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var prefabName = item.name;
            return !string.IsNullOrEmpty(prefabName) && prefabName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches a lowercased search as a substring of the display name, prefab name or resource
        /// path. For example, "rope" matches an entry whose prefab name is "RopeSpool".
        /// </summary>
        public static bool MatchesSearch(int slot, ItemEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            if (slot < 0 || slot >= SearchText.Length)
            {
                return true;
            }

            var search = SearchText[slot];
            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            var loweredSearch = search.ToLowerInvariant();
            return entry.LowerDisplayName.Contains(loweredSearch) ||
                entry.LowerPrefabName.Contains(loweredSearch) ||
                entry.LowerResourcePath.Contains(loweredSearch);
        }

        /// <summary>
        /// For items without an entry, the group is computed on the fly. That runs the
        /// reflection-based classification on each call.
        /// </summary>
        private static bool MatchesGroup(Item item, string groupId)
        {
            if (!item)
            {
                return false;
            }

            if (string.IsNullOrEmpty(groupId) || groupId == "All")
            {
                return true;
            }

            var entry = GetEntry(item);
            return entry == null
                ? GetItemGroupId(item) == groupId
                : entry.GroupId == groupId;
        }

        /// <summary>
        /// Null, empty or "All" match every non-null entry. Other ids are compared ordinally.
        /// </summary>
        private static bool MatchesGroup(ItemEntry entry, string groupId)
        {
            if (entry == null)
            {
                return false;
            }

            return string.IsNullOrEmpty(groupId) || groupId == "All" ||
                string.Equals(entry.GroupId, groupId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Counts entries that pass the slot restriction, the group filter and the slot's search
        /// text. Calling this for the backpack slot resolves each entry's prefab, which may load
        /// prefabs and fill EntryByItem as a side effect.
        /// </summary>
        public static int CountVisibleItems(int slot, string groupId)
        {
            var count = 0;
            foreach (var entry in Entries)
            {
                if (entry == null)
                {
                    continue;
                }

                // Every slot other than the backpack accepts any entry, even one whose prefab
                // cannot be loaded.
                var resolvedForSlot = slot != BackpackSlotId || entry.ResolveItem() is Backpack;
                if (!resolvedForSlot)
                {
                    continue;
                }

                if (MatchesGroup(entry, groupId) && MatchesSearch(slot, entry))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Prefers the cached group and otherwise classifies the live item. Null or destroyed items
        /// become "Misc".
        /// </summary>
        private static string GetItemGroupId(Item item)
        {
            if (!item)
            {
                return "Misc";
            }

            var entry = GetEntry(item);
            return entry == null
                ? DetermineItemGroupId(item, GameActions.GetItemName(item))
                : entry.GroupId;
        }

        /// <summary>
        /// Uses the entry's stored group name when one exists. Otherwise it maps the computed group
        /// id through GetGroupName.
        /// </summary>
        public static string GetItemGroupName(Item item)
        {
            if (!item)
            {
                return "Misc Items";
            }

            var entry = GetEntry(item);
            return entry != null
                ? entry.GroupName
                : GetGroupName(GetItemGroupId(item));
        }

        /// <summary>
        /// Null items, or items without an entry, go through GetItemGroupId, so a null item yields
        /// "MISC".
        /// </summary>
        public static string GetItemGroupTag(Item item)
        {
            return GetGroupTag(GetItemGroupId(item));
        }

        /// <summary>
        /// Unknown ids, including "All", fall through to "MISC".
        /// </summary>
        public static string GetGroupTag(string groupId)
        {
            switch (groupId)
            {
                case "Food":
                    return "FOOD";
                case "Medicine":
                    return "MEDICINE";
                case "Climbing":
                    return "CLIMBING";
                case "Light":
                    return "LIGHT";
                case "Tools":
                    return "TOOLS";
                case "Throwables":
                    return "THROWABLES";
                case "Valuables":
                    return "VALUABLES";
                default:
                    return "MISC";
            }
        }

        /// <summary>
        /// Colour components are Unity's 0 to 1 RGBA floats, all fully opaque. Unknown ids,
        /// including "All", get the grey default.
        /// </summary>
        public static Color GetGroupColor(string groupId)
        {
            switch (groupId)
            {
                case "Food":
                    return new Color(0.24f, 0.68f, 0.36f, 1f);
                case "Medicine":
                    return new Color(0.78f, 0.24f, 0.28f, 1f);
                case "Climbing":
                    return new Color(0.26f, 0.48f, 0.86f, 1f);
                case "Light":
                    return new Color(0.88f, 0.58f, 0.16f, 1f);
                case "Tools":
                    return new Color(0.18f, 0.58f, 0.48f, 1f);
                case "Throwables":
                    return new Color(0.72f, 0.34f, 0.18f, 1f);
                case "Valuables":
                    return new Color(0.66f, 0.42f, 0.86f, 1f);
                default:
                    return new Color(0.46f, 0.48f, 0.54f, 1f);
            }
        }

        /// <summary>
        /// Unity's bool conversion treats destroyed objects as false, so destroyed items get null
        /// instead of a stale entry.
        /// </summary>
        private static ItemEntry GetEntry(Item item)
        {
            return item ? EntryByItem.GetValueOrDefault(item) : null;
        }

        /// <summary>
        /// Checks groups in a fixed order and returns the first that matches. The checks use
        /// lowercase substring tests on the display name plus prefab name, on the itemTags member's
        /// text, and on the type names of the item's actions. Because matching is by substring,
        /// "med" or "gold" can match inside longer words. Order also matters: an item whose name
        /// contains both "honey" and "rope" becomes Food, because Food is tested before Climbing.
        /// </summary>
        private static string DetermineItemGroupId(Item item, string displayName)
        {
            if (!item)
            {
                return "Misc";
            }

            var prefabName = item.name;
            var searchText = (displayName + " " + prefabName).ToLowerInvariant();
            var tags = ReadMemberText(item, "itemTags").ToLowerInvariant();
            var actions = ReadActionText(item).ToLowerInvariant();

            // Tag checks, name keywords, or a RestoreHunger-named action type can each place an
            // item in Food.
            if (tags.Contains("packagedfood") ||
                tags.Contains("berry") ||
                tags.Contains("mushroom") ||
                ContainsAny(searchText, "berry", "mushroom", "shroom", "fungus", "banana", "berrynana", "trail mix", "food", "ration", "egg", "honey", "coconut", "drink", "juice", "soda") ||
                actions.Contains("restorehunger"))
            {
                return "Food";
            }

            if (ContainsAny(searchText, "med", "bandage", "antidote", "cure", "remedy", "sunscreen", "tonic", "healing") ||
                ContainsAny(actions, "clearallstatus", "applyinfinitestamina", "giveextrastamina", "modifystatus", "applyaffliction"))
            {
                return "Medicine";
            }

            if (ContainsAny(searchText, "rope", "piton", "chalk", "climb"))
            {
                return "Climbing";
            }

            if (ContainsAny(searchText, "torch", "lantern", "flare", "firewood", "campfire", "match", "lamp"))
            {
                return "Light";
            }

            // Throwables is tested before Valuables, so a name containing both "stone" and "gem"
            // lands in Throwables.
            if (ContainsAny(searchText, "dynamite", "bomb", "stone", "rock", "dart", "cannon", "spear", "snowball")) return "Throwables";
            if (tags.Contains("mystical") || tags.Contains("bingbong") || tags.Contains("goldenidol") || tags.Contains("bookofbones") || ContainsAny(searchText, "idol", "gem", "gold", "skull", "bone", "bing bong", "crown")) return "Valuables";
            // Tools is the last keyword group. Anything unmatched becomes "Misc".
            return ContainsAny(searchText, "compass", "binocular", "map", "guidebook", "passport", "bugle", "parasol", "umbrella", "balloon", "warp") ? "Tools" : "Misc";
        }

        /// <summary>
        /// Linear ordinal search over Groups. Unknown ids, including null, return "Misc Items".
        /// </summary>
        private static string GetGroupName(string id)
        {
            foreach (var group in Groups)
            {
                if (group.Id == id)
                {
                    return group.Name;
                }
            }

            return "Misc Items";
        }

        /// <summary>
        /// Contains is ordinal and case-sensitive, so callers lowercase the text first and pass
        /// lowercase terms. Null or empty terms are skipped.
        /// </summary>
        private static bool ContainsAny(string text, params string[] terms)
        {
            if (string.IsNullOrEmpty(text) || terms == null)
            {
                return false;
            }

            foreach (var term in terms)
            {
                if (!string.IsNullOrEmpty(term) && text.Contains(term))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries a field first, then a non-indexed property, searching up the base-class chain for
        /// each. Any reflection or ToString exception is swallowed, and missing members or null
        /// values give an empty string.
        /// </summary>
        private static string ReadMemberText(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            try
            {
                var field = FindField(target.GetType(), name);
                if (field != null)
                {
                    return field.GetValue(target)?.ToString() ?? string.Empty;
                }

                var property = FindProperty(target.GetType(), name);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property.GetValue(target, null)?.ToString() ?? string.Empty;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Joins the runtime type names of the non-null elements of the itemActions field with
        /// single spaces. For example, actions of types A and B give "A B". A missing field, a
        /// failed read or a non-enumerable value gives an empty string.
        /// </summary>
        private static string ReadActionText(Item item)
        {
            object listValue = null;
            try
            {
                listValue = FindField(item.GetType(), "itemActions")?.GetValue(item);
            }
            catch
            {
            }

            if (listValue is not IEnumerable enumerable)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var action in enumerable)
            {
                if (action == null)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(action.GetType().Name);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Walks up from the runtime type because Type.GetField does not return private fields
        /// declared on base classes.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, MemberFlags);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up the base-class chain in the same way as FindField, returning the first
        /// declaring type's property.
        /// </summary>
        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, MemberFlags);
                if (property != null)
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// The JSON shape is read and written by Newtonsoft with default settings. ItemCount
        /// duplicates Items.Count so that completeness can be checked against both.
        /// </summary>
        private sealed class ItemCacheFile
        {
            public int Version { get; set; }
            public string GameVersion { get; set; }
            public string CachedAtUtc { get; set; }
            public int ItemCount { get; set; }
            public List<ItemCacheRecord> Items { get; set; }
        }

        /// <summary>
        /// One record per unique prefab name. GroupName is stored alongside GroupId, and rebuilding
        /// prefers the stored name when it is not blank.
        /// </summary>
        private sealed class ItemCacheRecord
        {
            public string DisplayName { get; set; }
            public string PrefabName { get; set; }
            public string ResourcePath { get; set; }
            public string GroupId { get; set; }
            public string GroupName { get; set; }
            public string ItemType { get; set; }
            public int TotalUses { get; set; }
            public string ItemTags { get; set; }
            public string ActionTypes { get; set; }
        }

        /// <summary>
        /// All fields are fixed at construction except Item, which can be loaded later. Lowercased
        /// copies are precomputed so that searches avoid allocating per entry.
        /// </summary>
        public sealed class ItemEntry
        {
            public ItemEntry(Item item, string displayName, string prefabName, string resourcePath, string groupId, string groupName, string itemType, int totalUses, string itemTags, string actionTypes)
            {
                Item = item;
                DisplayName = displayName ?? string.Empty;
                PrefabName = prefabName ?? string.Empty;
                // A blank path is recomputed from the already null-coalesced prefab name.
                ResourcePath = string.IsNullOrWhiteSpace(resourcePath)
                    ? GameActions.GetItemResourcePath(PrefabName)
                    : resourcePath;
                GroupId = groupId ?? "Misc";
                GroupName = groupName ?? "Misc Items";
                ItemType = itemType ?? string.Empty;
                TotalUses = totalUses;
                ItemTags = itemTags ?? string.Empty;
                ActionTypes = actionTypes ?? string.Empty;
                LowerDisplayName = DisplayName.ToLowerInvariant();
                LowerPrefabName = PrefabName.ToLowerInvariant();
                LowerResourcePath = ResourcePath.ToLowerInvariant();
            }

            public Item Item { get; private set; }
            public string DisplayName { get; }
            public string PrefabName { get; }
            public string ResourcePath { get; }
            public string GroupId { get; }
            public string GroupName { get; }
            public string ItemType { get; }
            public int TotalUses { get; }
            public string ItemTags { get; }
            public string ActionTypes { get; }
            public string LowerDisplayName { get; }
            public string LowerPrefabName { get; }
            public string LowerResourcePath { get; }

            /// <summary>
            /// Returns the loaded prefab or retries loading it by prefab name. On success it also
            /// registers the entry in EntryByItem, so later GetEntry lookups find it. It does not
            /// add the prefab to the Items list.
            /// </summary>
            public Item ResolveItem()
            {
                if (Item)
                {
                    return Item;
                }

                Item = GameActions.LoadItemPrefab(PrefabName);
                if (Item)
                {
                    EntryByItem[Item] = this;
                }

                return Item;
            }
        }

        /// <summary>
        /// Immutable id, display name and description for one category. Id is the key compared by
        /// the group helpers.
        /// </summary>
        public sealed class ItemGroup
        {
            public ItemGroup(string id, string name, string description)
            {
                Id = id;
                Name = name;
                Description = description;
            }

            public string Id { get; }
            public string Name { get; }
            public string Description { get; }
        }

    }
}
