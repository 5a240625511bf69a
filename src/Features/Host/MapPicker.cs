/*
 * Two menu directories built over the map catalog that HostMapSelectionRuntime provides.
 * MapPickerDirectory lists each catalog map as a Select button and shows a side panel for it.
 * TerrainCustomizerDirectory keeps a static list of biome filters, one per segment, and picks a
 * map whose biome sequence satisfies every filter. Rows are built fresh on each GetRows call, so
 * their tags show the selection and filter state at that moment. Each path that changes anything
 * checks EnsureHost first, and map selection always goes through
 * HostMapSelectionRuntime.SelectMap.
 */
namespace TelvaRen.Features.Host;

using System;
using System.Collections.Generic;
using System.Linq;
using TelvaRen.Core;
using TelvaRen.UI;
using UnityEngine;

public sealed class MapPickerDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider
{
    /// <summary>
    /// GetRows and TryGetSidePanel both compare against this string ordinally, so the category must
    /// match it exactly, including case.
    /// </summary>
    internal const string MenuCategory = "Host/Biome/PEAK Map Picker";

    public MapPickerDirectory()
    {
        Name = "PEAK Map Picker Directory";
        Description = "Builds the cached PEAK map list and biome summaries.";
    }

    public IEnumerable<object> GetRows(string category)
    {
        // Any other category gets an empty sequence instead of null, so callers can enumerate the
        // result without checking it.
        if (!string.Equals(category, MenuCategory, StringComparison.Ordinal)) return Array.Empty<object>();

        var maps = HostMapSelectionRuntime.GetMaps();
        // An empty catalog produces a single info row whose description is the runtime's last
        // catalog error.
        if (maps.Count == 0)
            return new object[] { new InfoFeature("Map Catalog", "Unavailable", HostMapSelectionRuntime.LastCatalogError) };

        // The daily index is read once here and passed to every button, so all rows in one build
        // agree on which map gets the DAILY tag.
        int dailyIndex = HostMapSelectionRuntime.GetDailyMapIndex();
        var rows = new List<object>
        {
            new InfoFeature("Mode", HostMapSelectionRuntime.CustomMapEnabled ? "Custom" : "Daily", "Custom selections are injected only when the host starts the expedition."),
            new InfoFeature("Daily Map", HostMapSelectionRuntime.FormatMapCode(dailyIndex), "PEAK's current daily rotation index."),
        };

        // Buttons follow catalog order, one for each entry.
        foreach (var map in maps)
            rows.Add(new SelectMapButton(map, dailyIndex));

        return rows;
    }

    public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
    {
        panel = null;
        // Info rows and rows from other categories get no panel. Only SelectMapButton rows have
        // one.
        if (!string.Equals(category, MenuCategory, StringComparison.Ordinal) || selectedRow is not SelectMapButton row) return false;

        var map = row.Map;
        int dailyIndex = HostMapSelectionRuntime.GetDailyMapIndex();
        var tags = new List<MenuTag>();
        // SELECTED needs custom mode to be on as well as a matching index. A stored selection is
        // left untagged while the mode is Daily. SelectMapButton repeats these same conditions and
        // colours, so the two places must be changed together.
        if (HostMapSelectionRuntime.CustomMapEnabled && HostMapSelectionRuntime.SelectedMapIndex == map.Index)
            tags.Add(new MenuTag("SELECTED", new Color(0.20f, 0.72f, 0.38f, 1f)));
        if (dailyIndex == map.Index)
            tags.Add(new MenuTag("DAILY", new Color(0.24f, 0.56f, 0.90f, 1f)));

        panel = new MenuSidePanel($"MAP {map.Code}", map.SceneName, new List<InfoFeature>
        {
            new("Map Code", map.Code),
            new("Scene", map.SceneName),
            new("Biomes", HostMapSelectionRuntime.FormatBiomes(map.Biomes)),
            new("Sync", "Host scene load", "Vanilla clients load the same scene selected by the host."),
        }, tags: tags);
        return true;
    }

    /// <summary>
    /// The tags are computed once in the constructor. After Execute they stay stale until the menu
    /// calls GetRows again.
    /// </summary>
    private sealed class SelectMapButton : ButtonFeature, IMenuTagProvider
    {
        public SelectMapButton(HostMapSelectionRuntime.MapEntry map, int dailyIndex)
        {
            Map = map;
            Name = $"Map {map.Code}";
            Description = $"{map.SceneName} | {HostMapSelectionRuntime.FormatBiomes(map.Biomes)}";
            ButtonLabel = "Select";
            Tags = new List<MenuTag>();
            if (HostMapSelectionRuntime.CustomMapEnabled && HostMapSelectionRuntime.SelectedMapIndex == map.Index)
                Tags.Add(new MenuTag("SELECTED", new Color(0.20f, 0.72f, 0.38f, 1f)));
            if (dailyIndex == map.Index)
                Tags.Add(new MenuTag("DAILY", new Color(0.24f, 0.56f, 0.90f, 1f)));
        }

        public HostMapSelectionRuntime.MapEntry Map { get; }
        public List<MenuTag> Tags { get; }
        /// <summary>
        /// The catalog entry's own Index is passed, not the button's position in the row list.
        /// </summary>
        public override void Execute() => HostMapSelectionRuntime.SelectMap(Map.Index, "PEAK Map Picker");
    }
}

public sealed class TerrainCustomizerDirectory : Feature, IMenuRowProvider
{
    private const string RootCategory = "Host/Biome/Terrain Customizer";
    private const string SegmentCategoryPrefix = "Host/Biome/Terrain Customizer/Segment/";
    /// <summary>
    /// Element i holds the biome required for segment i, and null means any biome. The list is
    /// static, so it is shared by every instance and survives row rebuilds. EnsureFilterCount
    /// resizes it to the current segment count.
    /// </summary>
    private static readonly List<Biome.BiomeType?> SegmentFilters = new();

    public TerrainCustomizerDirectory()
    {
        Name = "Terrain Customizer Directory";
        Description = "Finds PEAK maps matching a requested biome layout without regenerating terrain at runtime.";
    }

    public IEnumerable<object> GetRows(string category)
    {
        if (string.Equals(category, RootCategory, StringComparison.Ordinal)) return BuildRootRows();
        // For example, the prefix followed by "2" parses to index 2, which is shown as Segment 3.
        // A non-numeric suffix yields no rows. A suffix like "-1" parses, and BuildSegmentRows
        // then rejects it.
        if (category is not null && category.StartsWith(SegmentCategoryPrefix, StringComparison.Ordinal)
            && int.TryParse(category.Substring(SegmentCategoryPrefix.Length), out int segmentIndex))
            return BuildSegmentRows(segmentIndex);
        return Array.Empty<object>();
    }

    private static IEnumerable<object> BuildRootRows()
    {
        var maps = HostMapSelectionRuntime.GetMaps();
        if (maps.Count == 0) return new object[] { new InfoFeature("Terrain Catalog", "Unavailable", HostMapSelectionRuntime.LastCatalogError) };

        // The segment count is the longest biome list in the catalog. With maps of 3 and 4 biomes
        // there are 4 segments, and the shorter map can never satisfy a filter on segment 4.
        int segmentCount = maps.Max(map => map.Biomes.Count);
        // The list is resized before the loop reads SegmentFilters[i]. This also drops filters for
        // segments that no longer exist.
        EnsureFilterCount(segmentCount);
        var rows = new List<object>
        {
            new InfoFeature("Method", "Pre-baked terrain", "Uses PEAK's synchronized map scenes instead of expensive runtime terrain regeneration."),
            new InfoFeature("Matches", CountMatches(maps).ToString(), "Maps matching every configured segment filter."),
        };

        for (int i = 0; i < segmentCount; i++)
        {
            var filter = SegmentFilters[i];
            // A set filter shows the upper-cased biome name in green. An unset filter shows "ANY"
            // in grey.
            var tags = new List<MenuTag> { new(filter.HasValue ? HostMapSelectionRuntime.FormatBiome(filter.Value).ToUpperInvariant() : "ANY", filter.HasValue ? new Color(0.25f, 0.68f, 0.42f, 1f) : new Color(0.48f, 0.50f, 0.55f, 1f)) };
            // The submenu category is the prefix plus the zero-based index, which is the form
            // GetRows parses back.
            rows.Add(new SubmenuFeature($"Segment {i + 1}", SegmentCategoryPrefix + i, $"Choose the required biome for terrain segment {i + 1}.", tags));
        }

        rows.Add(new SelectMatchingTerrainMap(false));
        rows.Add(new SelectMatchingTerrainMap(true));
        rows.Add(new ClearTerrainFilters());
        return rows;
    }

    private static IEnumerable<object> BuildSegmentRows(int segmentIndex)
    {
        var maps = HostMapSelectionRuntime.GetMaps();
        // An empty catalog gives a count of 0. EnsureFilterCount(0) then clears every filter, and
        // any index is rejected below.
        int segmentCount = maps.Count == 0 ? 0 : maps.Max(map => map.Biomes.Count);
        EnsureFilterCount(segmentCount);
        if (segmentIndex < 0 || segmentIndex >= segmentCount) return new object[] { new InfoFeature("Segment", "Unavailable", "This terrain segment no longer exists.") };

        // Only biomes that at least one map has at this segment are offered, so every choice
        // matches something. They are sorted by enum name rather than by display text.
        var biomes = maps
            .Where(map => map.Biomes.Count > segmentIndex)
            .Select(map => map.Biomes[segmentIndex])
            .Distinct()
            .OrderBy(biome => biome.ToString(), StringComparer.Ordinal)
            .ToList();

        // The null entry comes first and becomes the "Any Biome" button that clears this segment's
        // requirement.
        var rows = new List<object> { new SetSegmentBiome(segmentIndex, null) };
        foreach (var biome in biomes) rows.Add(new SetSegmentBiome(segmentIndex, biome));
        return rows;
    }

    private static void SetFilter(int segmentIndex, Biome.BiomeType? biome)
    {
        // A non-host call returns before anything changes.
        if (!HostMapSelectionRuntime.EnsureHost("Terrain Customizer")) return;
        while (SegmentFilters.Count <= segmentIndex) SegmentFilters.Add(null);
        SegmentFilters[segmentIndex] = biome;
        // The count is taken after the write, so the notification reflects the new filter. It is a
        // warning when nothing matches.
        int matches = CountMatches(HostMapSelectionRuntime.GetMaps());
        string label = biome.HasValue ? HostMapSelectionRuntime.FormatBiome(biome.Value) : "Any";
        // The suffix is pluralised: "1 matching map", "2 matching maps".
        NotificationSystem.Push("Terrain Filter Set", $"Segment {segmentIndex + 1} = {label} | {matches} matching map{(matches == 1 ? string.Empty : "s")}.", matches > 0 ? NotificationKind.Info : NotificationKind.Warning);
    }

    private static void SelectMatch(bool random)
    {
        if (!HostMapSelectionRuntime.EnsureHost("Terrain Customizer")) return;
        var matches = GetMatches(HostMapSelectionRuntime.GetMaps());
        if (matches.Count == 0)
        {
            NotificationSystem.Push("Terrain Customizer", "No baked PEAK map matches the selected biome layout.", NotificationKind.Warning);
            return;
        }

        // The int overload of Random.Range excludes its upper bound, so the index falls in 0 to
        // Count-1. The non-random choice is the first match in catalog order.
        var selected = random ? matches[UnityEngine.Random.Range(0, matches.Count)] : matches[0];
        HostMapSelectionRuntime.SelectMap(selected.Index, "Terrain Customizer");
    }

    private static void ClearFilters()
    {
        if (!HostMapSelectionRuntime.EnsureHost("Terrain Customizer")) return;
        // Each filter is set to null, but the list keeps its length, so the segment rows remain.
        for (int i = 0; i < SegmentFilters.Count; i++) SegmentFilters[i] = null;
        NotificationSystem.Push("Terrain Filters Cleared", "Every terrain segment now accepts any biome.", NotificationKind.Success);
    }

    private static int CountMatches(IReadOnlyList<HostMapSelectionRuntime.MapEntry> maps) => GetMatches(maps).Count;

    /// <summary>
    /// A map passes when, for every set filter i, it has at least i+1 biomes and biome i equals the
    /// filter. For example, filters [null, X] accept [A, X, B] but reject [A], because its count of
    /// 1 is not greater than 1. Null filters never reject a map.
    /// </summary>
    private static List<HostMapSelectionRuntime.MapEntry> GetMatches(IReadOnlyList<HostMapSelectionRuntime.MapEntry> maps)
    {
        // A null or empty catalog returns a new empty list instead of null.
        if (maps == null || maps.Count == 0) return new List<HostMapSelectionRuntime.MapEntry>();
        return maps.Where(map =>
        {
            for (int i = 0; i < SegmentFilters.Count; i++)
            {
                var filter = SegmentFilters[i];
                if (filter.HasValue && (map.Biomes.Count <= i || map.Biomes[i] != filter.Value)) return false;
            }
            return true;
        }).ToList();
    }

    private static void EnsureFilterCount(int count)
    {
        while (SegmentFilters.Count < count) SegmentFilters.Add(null);
        // This trims the surplus, so a count of 0 empties the list.
        if (SegmentFilters.Count > count) SegmentFilters.RemoveRange(count, SegmentFilters.Count - count);
    }

    private sealed class ClearTerrainFilters : ButtonFeature
    {
        public ClearTerrainFilters()
        {
            Name = "Clear Terrain Filters";
            Description = "Removes every segment biome requirement.";
            ButtonLabel = "Clear";
        }

        public override void Execute() => ClearFilters();
    }

    private sealed class SelectMatchingTerrainMap : ButtonFeature
    {
        private readonly bool _random;

        public SelectMatchingTerrainMap(bool random)
        {
            _random = random;
            Name = random ? "Random Matching Map" : "Select First Match";
            Description = random ? "Selects a random baked map matching every terrain segment filter." : "Selects the first baked map matching every terrain segment filter.";
            ButtonLabel = "Select";
        }

        public override void Execute() => SelectMatch(_random);
    }

    private sealed class SetSegmentBiome : ButtonFeature, IMenuTagProvider
    {
        private readonly Biome.BiomeType? _biome;
        private readonly int _segmentIndex;

        public SetSegmentBiome(int segmentIndex, Biome.BiomeType? biome)
        {
            _segmentIndex = segmentIndex;
            _biome = biome;
            Name = biome.HasValue ? HostMapSelectionRuntime.FormatBiome(biome.Value) : "Any Biome";
            Description = biome.HasValue ? $"Require {Name} in terrain segment {segmentIndex + 1}." : $"Remove the biome requirement from terrain segment {segmentIndex + 1}.";
            ButtonLabel = "Set";
            Tags = new List<MenuTag>();
            // Nullable equality makes null == null true, so the "Any Biome" button is tagged
            // SELECTED when the segment has no requirement.
            if (segmentIndex < SegmentFilters.Count && SegmentFilters[segmentIndex] == biome) Tags.Add(new MenuTag("SELECTED", new Color(0.20f, 0.72f, 0.38f, 1f)));
        }

        public List<MenuTag> Tags { get; }
        public override void Execute() => SetFilter(_segmentIndex, _biome);
    }
}
