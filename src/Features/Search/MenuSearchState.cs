/*
 * Provides menu-wide text search. MenuSearchText writes the typed text into the shared
 * MenuSearchState.Query. MenuSearchDirectoryBase serves as a row provider for the Search category
 * and reads that text to build result rows. Each search matches page names, registered features,
 * and rows from other row providers (reached breadth-first through submenu categories) against the
 * lowercased query, scores each match by where the query falls in its label, sorts them, and keeps
 * at most 35. Rows are cached per manager and query, and an empty query yields one hint row.
 */
using TelvaRen.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TelvaRen.Features.Search;

/// <summary>
/// Shared by the text field and the directory. Category names the page that shows the results, and
/// every scan skips that page so results never list search entries.
/// </summary>
internal static class MenuSearchState
{
    public const string Category = "Search";

    /// <summary>
    /// Holds the raw typed text; GetRows trims it on every read and lowercases it only when
    /// building results.
    /// </summary>
    public static string Query = string.Empty;
}

public class MenuSearchText : TextFeature
{
    public MenuSearchText()
    {
        Name = "Search";
        Description = "Type part of an option, submenu, or page name.";
        EmptyDisplayText = "Type to search";
        MaxLength = 80;
    }

    /// <summary>
    /// Set so the result rows are refreshed while the text is still being edited.
    /// </summary>
    public override bool RefreshRowsWhileEditing => true;

    protected override void OnTextChanged(string newValue)
    {
        // A null value is stored as empty text.
        MenuSearchState.Query = newValue ?? string.Empty;
    }
}

public class MenuSearchDirectory : MenuSearchDirectoryBase
{
    /// <summary>
    /// Only forwards every argument to MenuSearchResult; a null feature type passes through
    /// unchanged.
    /// </summary>
    protected override MenuSearchResultBase CreateResult(
        string name,
        string description,
        string targetCategory,
        string targetChildCategory,
        Type targetFeatureType,
        string targetRowName,
        string kind,
        Color tagColor)
    {
        return new MenuSearchResult(
            name,
            description,
            targetCategory,
            targetChildCategory,
            targetFeatureType,
            targetRowName,
            kind,
            tagColor);
    }
}

internal sealed class MenuSearchResult : MenuSearchResultBase
{
    public MenuSearchResult(
        string name,
        string description,
        string targetCategory,
        string targetChildCategory,
        Type targetFeatureType,
        string targetRowName,
        string kind,
        Color tagColor)
        : base(
            name,
            description,
            targetCategory,
            targetChildCategory,
            targetFeatureType,
            targetRowName,
            kind,
            tagColor)
    {
    }
}

public abstract class MenuSearchDirectoryBase : Feature, IMenuRowProvider
{
    /// <summary>
    /// MaxResults caps the rows returned. MaxScannedCategories caps the categories dequeued per
    /// search and, when a row limit is set, the size of the visited set.
    /// </summary>
    private const int MaxResults = 35;
    private const int MaxScannedCategories = 400;

    /// <summary>
    /// Reused working list, cleared before and after each build so no results are kept between
    /// searches.
    /// </summary>
    private readonly List<ScoredResult> _matches = new();
    /// <summary>
    /// Provider type names already logged; consulted only when ReportProviderOnce is true.
    /// </summary>
    private readonly HashSet<string> _reportedProviders = new(StringComparer.Ordinal);
    /// <summary>
    /// The cache key is manager identity plus the trimmed query; _refreshAt is when cached rows for
    /// a non-empty query expire.
    /// </summary>
    private FeatureManager? _cachedManager;
    private string? _cachedQuery;
    private float _refreshAt;
    private IEnumerable<object> _cachedRows = Array.Empty<object>();

    protected MenuSearchDirectoryBase()
    {
        Name = "Search Directory";
        Description = "Builds menu search result rows.";
    }

    /// <summary>
    /// Subclass hooks. By default there are no row limits and every provider failure is logged.
    /// With the default zero RefreshInterval, cached non-empty results are reused only while
    /// Time.unscaledTime has not advanced, which in Unity means within the same frame.
    /// </summary>
    protected virtual string RootLabel => "Home";
    protected virtual bool ClassifyInfoRows => false;
    protected virtual int MaxRowsPerProvider => int.MaxValue;
    protected virtual int MaxEnumeratedRows => int.MaxValue;
    protected virtual float RefreshInterval => 0f;
    protected virtual bool ReportProviderOnce => false;

    public IEnumerable<object> GetRows(string category)
    {
        // Rows are supplied only for the Search category; any other category gets an empty
        // sequence.
        if (!string.Equals(category, MenuSearchState.Category, StringComparison.Ordinal))
            return Array.Empty<object>();

        string query = (MenuSearchState.Query ?? string.Empty).Trim();
        FeatureManager? manager = FeatureManager.Current;

        // Cached rows for an empty query never expire, because the hint row does not depend on
        // menu contents. Cached rows for other queries are reused until _refreshAt.
        if (ReferenceEquals(_cachedManager, manager) &&
            string.Equals(_cachedQuery, query, StringComparison.Ordinal) &&
            (query.Length == 0 || Time.unscaledTime < _refreshAt))
        {
            return _cachedRows;
        }

        _cachedManager = manager;
        _cachedQuery = query;
        _refreshAt = Time.unscaledTime + RefreshInterval;

        if (query.Length == 0)
            return _cachedRows = new object[] { new InfoFeature("Results", "Type above", "Search finds pages, submenus, and menu options.") };

        // The query is lowercased once here so AddIfMatch can compare it against lowercased text.
        _matches.Clear();
        if (manager != null)
            BuildResults(query.ToLowerInvariant(), manager);

        // Lower score sorts first, then name ignoring case, then insertion sequence. The sequence
        // tie-break keeps the order deterministic, since List.Sort is not stable.
        _matches.Sort((left, right) =>
        {
            int scoreCompare = left.Score.CompareTo(right.Score);
            if (scoreCompare != 0) return scoreCompare;

            int nameCompare = StringComparer.OrdinalIgnoreCase.Compare(left.Result.Name, right.Result.Name);
            return nameCompare == 0 ? left.Sequence.CompareTo(right.Sequence) : nameCompare;
        });

        var rows = new List<object>(Math.Min(MaxResults, _matches.Count));
        for (int i = 0; i < _matches.Count && i < MaxResults; i++)
            rows.Add(_matches[i].Result);

        _matches.Clear();
        // A search with no matches still returns one row explaining that nothing matched.
        if (rows.Count == 0)
            rows.Add(new InfoFeature("Results", "0", "No menu entries matched the search text."));

        return _cachedRows = rows;
    }

    protected abstract MenuSearchResultBase CreateResult(
        string name,
        string description,
        string targetCategory,
        string targetChildCategory,
        Type? targetFeatureType,
        string targetRowName,
        string kind,
        Color tagColor);

    /// <summary>
    /// Runs three passes: page names, features registered with the manager, then rows that other
    /// providers produce for every reachable category.
    /// </summary>
    private void BuildResults(string needle, FeatureManager manager)
    {
        foreach (string category in manager.Categories)
        {
            if (!string.Equals(category, MenuSearchState.Category, StringComparison.Ordinal))
            {
                // Example: category "World" yields the label "Page > World". The needle "world"
                // matches it with score 1, because the lowercased label ends with "> world".
                AddIfMatch(
                    needle,
                    "Page > " + category,
                    category,
                    "Page > " + category,
                    "Open the " + category + " page.",
                    category,
                    null,
                    null,
                    null,
                    "PAGE");
            }
        }

        foreach (Feature feature in manager.All)
        {
            // Search's own entries, separators and provider-type features are never listed as
            // results here.
            if (feature is null ||
                string.Equals(feature.Category, MenuSearchState.Category, StringComparison.Ordinal) ||
                feature is SeparatorFeature ||
                feature is IMenuRowProvider ||
                feature is IMenuSidePanelProvider)
            {
                continue;
            }

            AddFeature(needle, feature, feature.Category, providerRow: false);
        }

        var providers = new List<IMenuRowProvider>();
        foreach (IMenuRowProvider provider in manager.RowProviders)
        {
            // Every search directory, this one included, is left out so the scan never reads
            // search result rows.
            if (!(provider is MenuSearchDirectoryBase))
                providers.Add(provider);
        }
        if (providers.Count == 0)
            return;

        // The walk is seeded with all pages and every registered submenu's child category;
        // submenus found in provider rows are added as the scan meets them.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Queue<string>();
        foreach (string category in manager.Categories)
            Enqueue(category, visited, pending);
        foreach (Feature feature in manager.All)
        {
            if (feature is SubmenuFeature submenu)
                Enqueue(submenu.ChildCategory, visited, pending);
        }

        int rowBudget = MaxEnumeratedRows;
        int scanned = 0;
        // The walk stops when the queue empties, after 400 dequeues, or when the row budget
        // reaches zero. The counter also counts the Search category that is skipped below.
        while (pending.Count > 0 && scanned++ < MaxScannedCategories && rowBudget > 0)
        {
            string category = pending.Dequeue();
            if (string.Equals(category, MenuSearchState.Category, StringComparison.Ordinal))
                continue;

            foreach (IMenuRowProvider provider in providers)
            {
                if (rowBudget <= 0)
                    break;
                ScanProvider(needle, provider, category, visited, pending, ref rowBudget);
            }
        }
    }

    private void ScanProvider(
        string needle,
        IMenuRowProvider provider,
        string category,
        HashSet<string> visited,
        Queue<string> pending,
        ref int rowBudget)
    {
        try
        {
            // Both the call and the enumeration stay inside the try, so an exception thrown lazily
            // during MoveNext is caught as well.
            IEnumerable<object>? rows = provider.GetRows(category);
            if (rows is null)
                return;

            using IEnumerator<object> enumerator = rows.GetEnumerator();
            int scannedRows = 0;
            // Every enumerated row costs one unit of the shared budget, even one skipped below.
            // scannedRows separately caps rows per provider per category.
            while (scannedRows++ < MaxRowsPerProvider && rowBudget > 0 && enumerator.MoveNext())
            {
                rowBudget--;
                if (enumerator.Current is not Feature row ||
                    row is SeparatorFeature ||
                    row is MenuSearchResultBase ||
                    row is IMenuRowProvider ||
                    row is IMenuSidePanelProvider)
                {
                    continue;
                }

                // Submenus found in provider rows extend the breadth-first walk, and the visited
                // set stops cycles.
                if (row is SubmenuFeature submenu)
                    Enqueue(submenu.ChildCategory, visited, pending);

                AddFeature(needle, row, category, providerRow: true);
            }
        }
        catch (Exception ex)
        {
            // Logs every failure unless ReportProviderOnce is set; in that case each provider type
            // name is logged only once.
            if (!ReportProviderOnce || _reportedProviders.Add(provider.GetType().FullName ?? provider.GetType().Name))
                Plugin.Log?.LogWarning("[Search] " + provider.GetType().Name + " failed for " + category + ": " + ex.GetBaseException().Message);
        }
    }

    private void Enqueue(string category, HashSet<string> visited, Queue<string> pending)
    {
        if (string.IsNullOrEmpty(category))
            return;
        // This visited cap applies only when MaxEnumeratedRows is overridden. Otherwise only the
        // dequeue cap in BuildResults bounds the walk.
        if (MaxEnumeratedRows != int.MaxValue && visited.Count >= MaxScannedCategories)
            return;
        if (visited.Add(category))
            pending.Enqueue(category);
    }

    private void AddFeature(string needle, Feature feature, string category, bool providerRow)
    {
        string kind = GetKind(feature);
        // Example: category "World/Environment" and a feature named "Fog" give "World >
        // Environment > Fog"; an empty category uses RootLabel instead.
        string label = (string.IsNullOrEmpty(category) ? RootLabel : category.Replace("/", " > ")) +
                       " > " + feature.Name;
        // The searchable text also includes the description and kind, so typing "action" matches
        // every button.
        AddIfMatch(
            needle,
            label + " " + feature.Description + " " + kind,
            label,
            label,
            feature.Description,
            category,
            (feature as SubmenuFeature)?.ChildCategory,
            providerRow || feature is SubmenuFeature ? null : feature.GetType(),
            feature.Name,
            kind);
    }

    private void AddIfMatch(
        string needle,
        string searchable,
        string label,
        string name,
        string description,
        string category,
        string? childCategory,
        Type? featureType,
        string rowName,
        string kind)
    {
        // Anything that does not contain the needle is dropped, so a description-only match still
        // appears but gets score 4.
        if (!((searchable ?? string.Empty).ToLowerInvariant().Contains(needle)))
            return;

        string lowerLabel = (label ?? string.Empty).ToLowerInvariant();
        string separator = "> " + needle;
        // Example with needle "fog": label "fog" scores 0, "world > fog" scores 1, "world > fog >
        // x" scores 2, "fog > x" scores 3, and "world > dense fog" scores 4.
        int score =
            lowerLabel.Equals(needle, StringComparison.Ordinal) ? 0 :
            lowerLabel.EndsWith(separator, StringComparison.Ordinal) ? 1 :
            lowerLabel.Contains(separator, StringComparison.Ordinal) ? 2 :
            lowerLabel.StartsWith(needle, StringComparison.Ordinal) ? 3 : 4;

        // The current _matches count serves as the insertion sequence used for the final
        // tie-break.
        _matches.Add(new ScoredResult(
            score,
            _matches.Count,
            CreateResult(name, description, category, childCategory, featureType, rowName, kind, GetKindColor(kind))));
    }

    /// <summary>
    /// The checks run in this order, so a feature matching several bases takes the first kind.
    /// Anything unmatched, including InfoFeature unless ClassifyInfoRows is set, is tagged TOGGLE.
    /// </summary>
    private string GetKind(Feature feature)
    {
        if (feature is SubmenuFeature) return "MENU";
        if (feature is ButtonFeature) return "ACTION";
        if (feature is NumberFeature) return "VALUE";
        if (feature is TextFeature) return "TEXT";
        if (feature is ColorFeature) return "COLOR";
        if (ClassifyInfoRows && feature is InfoFeature) return "INFO";
        return "TOGGLE";
    }

    /// <summary>
    /// Maps each kind to its tag color; TOGGLE and any unknown kind fall through to the red
    /// default.
    /// </summary>
    private static Color GetKindColor(string kind)
    {
        return kind switch
        {
            "PAGE" => new Color(0.180f, 0.360f, 0.880f, 1f),
            "MENU" => new Color(0.560f, 0.360f, 0.780f, 1f),
            "ACTION" => new Color(0.180f, 0.580f, 0.480f, 1f),
            "VALUE" => new Color(0.780f, 0.420f, 0.080f, 1f),
            "TEXT" => new Color(0.840f, 0.200f, 0.420f, 1f),
            "COLOR" => new Color(0.063f, 0.808f, 0.851f, 1f),
            "INFO" => new Color(0.450f, 0.500f, 0.600f, 1f),
            _ => new Color(0.720f, 0.160f, 0.160f, 1f),
        };
    }

    /// <summary>
    /// Pairs a result with its sort score and its insertion sequence for the sort in GetRows.
    /// </summary>
    private readonly struct ScoredResult
    {
        public ScoredResult(int score, int sequence, MenuSearchResultBase result)
        {
            Score = score;
            Sequence = sequence;
            Result = result;
        }

        public int Score { get; }
        public int Sequence { get; }
        public MenuSearchResultBase Result { get; }
    }
}
