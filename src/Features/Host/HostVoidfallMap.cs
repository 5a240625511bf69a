/*
 * Lets the host choose which of PEAK's baked maps the next expedition loads.
 * HostMapSelectionRuntime reads the MapBaker singleton into a cached list of MapEntry rows and
 * rebuilds it only when the baker instance, scene count or biome-result count changes. The chosen
 * index is kept in SelectedMapIndex and the override switch in MenuFeatures.CustomMap. Selecting a
 * map only records it and snapshots the daily index. ApplySelectedMapForStart pushes the index
 * into NextLevelService as a synthetic LoginResponse, and UseDailyMap pushes the snapshot back the
 * same way. The two button features only call into the runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Host
{
    internal static class HostMapSelectionRuntime
    {
        /// <summary>
        /// The baker reference and the two counts form the cache key that GetMaps checks; the -1
        /// starting values force a rebuild on the first call.
        /// </summary>
        private static MapBaker _cachedBaker;
        private static readonly List<MapEntry> CachedMaps = new List<MapEntry>();
        private static int _cachedSceneCount = -1;
        private static int _cachedBiomeResultCount = -1;
        /// <summary>
        /// Daily index captured before any custom map is applied, so UseDailyMap can restore it
        /// after the override has changed what NextLevelService reports; -1 means not captured yet.
        /// </summary>
        private static int _dailyMapIndexSnapshot = -1;

        /// <summary>
        /// -1 means no selection; NormalizeSelection fills it in whenever the catalog is rebuilt.
        /// </summary>
        public static int SelectedMapIndex { get; private set; } = -1;
        public static string LastCatalogError { get; private set; } = string.Empty;

        public static bool CustomMapEnabled
        {
            get => MenuFeatures.CustomMap;
            private set => MenuFeatures.CustomMap = value;
        }

        /// <summary>
        /// Returns the shared CachedMaps list itself, so callers see later clears and rebuilds. If
        /// the baker is missing, there are no scenes, or anything throws, the list is emptied and
        /// LastCatalogError is set; callers treat Count == 0 as the catalog being unavailable.
        /// </summary>
        public static IReadOnlyList<MapEntry> GetMaps()
        {
            try
            {
                var baker = SingletonAsset<MapBaker>.Instance;
                int sceneCount = baker?.ScenePaths?.Length ?? 0;
                int biomeResultCount = baker?.selectedBiomes?.Count ?? 0;
                // ReferenceEquals bypasses Unity's overloaded null check, so only a real null
                // reference takes this branch.
                if (ReferenceEquals(baker, null) || sceneCount <= 0)
                {
                    LastCatalogError = "PEAK's baked map catalog is not loaded.";
                    CachedMaps.Clear();
                    return CachedMaps;
                }

                // A cache hit needs the same baker instance, the same counts and a full list.
                // After an exception mid-build the key fields are already updated but the list was
                // cleared, so the Count test forces a rebuild.
                if (ReferenceEquals(_cachedBaker, baker) && _cachedSceneCount == sceneCount && _cachedBiomeResultCount == biomeResultCount && CachedMaps.Count == sceneCount)
                    return CachedMaps;

                CachedMaps.Clear();
                _cachedBaker = baker;
                _cachedSceneCount = sceneCount;
                _cachedBiomeResultCount = biomeResultCount;
                for (int index = 0; index < sceneCount; index++)
                {
                    string sceneName;
                    // A scene that GetLevel can't resolve gets an empty name, which MapEntry shows
                    // as "Unknown", so one bad entry doesn't drop the whole catalog.
                    try
                    {
                        sceneName = baker.GetLevel(index);
                    }
                    catch
                    {
                        sceneName = string.Empty;
                    }

                    List<Biome.BiomeType> biomes = new List<Biome.BiomeType>();
                    // selectedBiomes may be shorter than ScenePaths; maps past its end get an
                    // empty biome list.
                    if (baker.selectedBiomes != null && index < baker.selectedBiomes.Count)
                    {
                        var biomeResult = baker.selectedBiomes[index];
                        if (biomeResult?.biomeTypes != null) biomes.AddRange(biomeResult.biomeTypes);
                    }

                    CachedMaps.Add(new MapEntry(index, sceneName, biomes));
                }

                LastCatalogError = string.Empty;
                // This runs only after a rebuild, so the selection is revalidated whenever the map
                // count may have changed.
                NormalizeSelection();
                return CachedMaps;
            }
            catch (Exception ex)
            {
                LastCatalogError = GetBaseMessage(ex);
                CachedMaps.Clear();
                return CachedMaps;
            }
        }

        /// <summary>
        /// Prefers the snapshot, because after SetNextLevelIndex the service reports the custom map
        /// instead. Otherwise it adds debugLevelIndexOffset and wraps the result into range.
        /// Returns -1 for an empty catalog or a service failure.
        /// </summary>
        public static int GetDailyMapIndex()
        {
            var maps = GetMaps();
            if (maps.Count == 0) return -1;
            if (_dailyMapIndexSnapshot >= 0) return NormalizeIndex(_dailyMapIndexSnapshot, maps.Count);

            try
            {
                // Example: with 12 maps, a fallback of 25 and an offset of 0, 25 % 12 gives daily
                // map 1.
                return NormalizeIndex(GameHandler.GetService<NextLevelService>().NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset, maps.Count);
            }
            catch
            {
                return -1;
            }
        }

        public static void UseDailyMap()
        {
            if (!EnsureHost("Daily Map")) return;

            // If no snapshot was taken, this falls back to whatever the service currently reports.
            int dailyMapIndex = _dailyMapIndexSnapshot >= 0 ? _dailyMapIndexSnapshot : GetDailyMapIndex();
            // The override is switched off before the push, so ApplySelectedMapForStart stops
            // applying the custom map even if the restore below throws.
            CustomMapEnabled = false;
            // With no known index, nothing is pushed to NextLevelService and only the generic
            // "rotation restored" message is shown.
            if (dailyMapIndex >= 0)
            {
                try
                {
                    SetNextLevelIndex(dailyMapIndex, "TelvaRen restored PEAK's daily map.");
                }
                catch (Exception ex)
                {
                    NotificationSystem.Push("Daily Map", "Could not restore the daily map: " + GetBaseMessage(ex), NotificationKind.Warning);
                    return;
                }
            }

            string message = dailyMapIndex >= 0
                ? $"Daily map {FormatMapCode(dailyMapIndex)} restored."
                : "Daily rotation restored.";
            NotificationSystem.Push("Daily Map", message, NotificationKind.Success);
        }

        public static bool SelectMap(int mapIndex, string notificationTitle = "PEAK Map Picker")
        {
            if (!EnsureHost(notificationTitle)) return false;

            var maps = GetMaps();
            // An empty catalog or an out-of-range index changes nothing; the warning gives either
            // the catalog error or the valid range, for example "0 and 11" for 12 maps.
            if (mapIndex < 0 || mapIndex >= maps.Count)
            {
                NotificationSystem.Push(
                    notificationTitle,
                    maps.Count == 0 ? "Map catalog unavailable: " + LastCatalogError : "Map index must be between 0 and " + (maps.Count - 1) + ".",
                    NotificationKind.Warning);
                return false;
            }

            // Only the first selection takes the snapshot, before any apply overwrites the
            // service's value; later selections keep that original daily index.
            if (_dailyMapIndexSnapshot < 0) _dailyMapIndexSnapshot = GetDailyMapIndex();
            SelectedMapIndex = mapIndex;
            CustomMapEnabled = true;
            var map = maps[mapIndex];
            NotificationSystem.Push(notificationTitle, "Map " + map.Code + " selected" + FormatBiomeSuffix(map.Biomes) + ". It will apply when the host starts the next expedition.", NotificationKind.Success);
            return true;
        }

        public static void SelectRandomMap()
        {
            if (!EnsureHost("Random Map")) return;
            var maps = GetMaps();
            if (maps.Count == 0)
            {
                NotificationSystem.Push("Random Map", "Map catalog unavailable: " + LastCatalogError, NotificationKind.Warning);
                return;
            }

            // Range(int, int) excludes its maximum, so the pick is 0 to Count - 1; SelectMap
            // repeats the host check and fetches the list again.
            SelectMap(UnityEngine.Random.Range(0, maps.Count), "Random Map");
        }

        /// <summary>
        /// Returns true only when the override is on, this client is master in a room, no load is
        /// running, the selection is still in the catalog and the push succeeds.
        /// </summary>
        public static bool ApplySelectedMapForStart()
        {
            if (!CustomMapEnabled) return false;
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return false;
            if (LoadingScreenHandler.loading) return false;

            var maps = GetMaps();
            if (SelectedMapIndex < 0 || SelectedMapIndex >= maps.Count)
            {
                NotificationSystem.Push("Map Apply Failed", "The selected map is no longer present in PEAK's map catalog.", NotificationKind.Warning);
                // A selection that is no longer in the catalog also switches the override off, so
                // later starts don't repeat this warning.
                CustomMapEnabled = false;
                return false;
            }

            try
            {
                SetNextLevelIndex(SelectedMapIndex, "TelvaRen custom map selection.");
                var map = maps[SelectedMapIndex];
                NotificationSystem.Push("Map Applied", "Map " + map.Code + " will load for every scout" + FormatBiomeSuffix(map.Biomes) + ".", NotificationKind.Success);
                return true;
            }
            catch (Exception ex)
            {
                NotificationSystem.Push("Map Apply Failed", GetBaseMessage(ex), NotificationKind.Error);
                return false;
            }
        }

        public static MapEntry GetMap(int mapIndex)
        {
            var maps = GetMaps();
            // Returns null for any index outside the catalog, including every index when the
            // catalog is empty.
            return mapIndex >= 0 && mapIndex < maps.Count ? maps[mapIndex] : null;
        }

        public static string FormatMapCode(int mapIndex)
        {
            // Two-digit zero-padded code, for example 3 becomes "03" and 12 stays "12"; negative
            // indexes show "--".
            return mapIndex < 0 ? "--" : mapIndex.ToString("00");
        }

        public static string FormatBiomes(IEnumerable<Biome.BiomeType> biomes)
        {
            if (biomes == null) return "Unknown";
            string[] names = biomes.Select(FormatBiome).ToArray();
            // Both null and an empty sequence give "Unknown"; otherwise biome names are joined by
            // arrows in list order.
            return names.Length == 0 ? "Unknown" : string.Join(" → ", names);
        }

        public static string FormatBiome(Biome.BiomeType biome)
        {
            return biome.ToString();
        }

        /// <summary>
        /// Requires both being in a room and being master, which is stricter than the
        /// IsMasterClient-only checks in LoadAirport and SkipEndScreen.
        /// </summary>
        public static bool EnsureHost(string actionName)
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) return true;
            NotificationSystem.Push(actionName, "Only the host can configure the expedition map.", NotificationKind.Warning);
            return false;
        }

        /// <summary>
        /// With no maps, the selection and the override are cleared. An unset selection defaults to
        /// the daily map, and an existing one is wrapped rather than reset, so index 14 with 12
        /// maps becomes 2.
        /// </summary>
        private static void NormalizeSelection()
        {
            if (CachedMaps.Count == 0)
            {
                SelectedMapIndex = -1;
                CustomMapEnabled = false;
                return;
            }

            if (SelectedMapIndex < 0)
            {
                SelectedMapIndex = GetDailyMapIndexWithoutRefresh(CachedMaps.Count);
                return;
            }

            SelectedMapIndex = NormalizeIndex(SelectedMapIndex, CachedMaps.Count);
        }

        /// <summary>
        /// Same calculation as GetDailyMapIndex, but it takes the count as a parameter and avoids
        /// calling GetMaps during a rebuild. It falls back to 0 rather than -1, so a non-empty
        /// catalog always gets a usable selection.
        /// </summary>
        private static int GetDailyMapIndexWithoutRefresh(int mapCount)
        {
            try
            {
                return NormalizeIndex(GameHandler.GetService<NextLevelService>().NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset, mapCount);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so a negative result is shifted up; for example, -1
        /// with a count of 12 becomes 11.
        /// </summary>
        private static int NormalizeIndex(int index, int count)
        {
            if (count <= 0) return -1;
            int normalized = index % count;
            return normalized < 0 ? normalized + count : normalized;
        }

        /// <summary>
        /// Hands NextLevelService a synthetic LoginResponse so the game's own level flow picks the
        /// map. The offset is subtracted here because GetDailyMapIndex adds debugLevelIndexOffset
        /// back, so mapIndex stays the baked catalog index.
        /// </summary>
        private static void SetNextLevelIndex(int mapIndex, string message)
        {
            var response = new LoginResponse
            {
                VersionOkay = true,
                HoursUntilLevel = 24,
                MinutesUntilLevel = 0,
                SecondsUntilLevel = 0,
                LevelIndex = mapIndex - NextLevelService.debugLevelIndexOffset,
                Message = message
            };
            GameHandler.GetService<NextLevelService>().NewData(response);
        }

        private static string FormatBiomeSuffix(IReadOnlyCollection<Biome.BiomeType> biomes)
        {
            return biomes != null && biomes.Count > 0 ? " (" + FormatBiomes(biomes) + ")" : string.Empty;
        }

        /// <summary>
        /// Walks to the innermost exception; if its message is blank, the exception type name is
        /// used instead.
        /// </summary>
        private static string GetBaseMessage(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
        }

        /// <summary>
        /// Immutable catalog row; Code and the "Unknown" fallback for SceneName are worked out
        /// once, at construction.
        /// </summary>
        internal sealed class MapEntry
        {
            public MapEntry(int index, string sceneName, List<Biome.BiomeType> biomes)
            {
                Index = index;
                Code = HostMapSelectionRuntime.FormatMapCode(index);
                SceneName = string.IsNullOrWhiteSpace(sceneName) ? "Unknown" : sceneName;
                Biomes = biomes ?? new List<Biome.BiomeType>();
            }

            public int Index { get; }
            public string Code { get; }
            public string SceneName { get; }
            public IReadOnlyList<Biome.BiomeType> Biomes { get; }
        }
    }

    /// <summary>
    /// Menu button that delegates to the runtime, which does its own host and catalog checks.
    /// </summary>
    public sealed class SelectRandomMap : ButtonFeature
    {
        public SelectRandomMap()
        {
            Name = "Random Map";
            Description = "Selects a random map from PEAK's baked rotation for the next expedition.";
            ButtonLabel = "Select";
        }

        public override void Execute()
        {
            HostMapSelectionRuntime.SelectRandomMap();
        }
    }

    /// <summary>
    /// Menu button that delegates to HostMapSelectionRuntime.UseDailyMap; the host check happens
    /// there.
    /// </summary>
    public sealed class UseDailyMap : ButtonFeature
    {
        public UseDailyMap()
        {
            Name = "Use Daily Map";
            Description = "Stops overriding PEAK's daily map rotation for the next expedition.";
            ButtonLabel = "Use";
        }

        public override void Execute()
        {
            HostMapSelectionRuntime.UseDailyMap();
        }
    }
}
