/*
 * Supplies the menu rows for keybind settings: a list with one row per feature that has a bind,
 * and a detail page for each of those features. GetRows picks the builder from the category
 * string. A category under the feature prefix carries the feature id after the prefix. Building a
 * detail page stores the chosen id and name in static properties. RemoveSelectedFeatureKeybind
 * reads those properties, so the detail rows must be built before its button runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelvaRen.Core;

namespace TelvaRen.Features.Settings
{
    public class FeatureKeybindDirectory : Feature, IMenuRowProvider
    {
        private const string KeybindsCategory = "Settings/Keybinds";
        /// <summary>
        /// List rows link to this prefix plus the feature id, and GetRows strips it back off;
        /// "Settings/Keybinds/Feature/abc" yields "abc".
        /// </summary>
        private const string FeatureKeybindPrefix = "Settings/Keybinds/Feature/";

        public FeatureKeybindDirectory()
        {
            Name = "Feature Keybind Directory";
            Description = "Builds rows for keybinds assigned to menu features.";
        }

        /// <summary>
        /// Static, so every instance shares it; set when a detail page is built and reset to null
        /// when that id has no bind.
        /// </summary>
        public static string SelectedFeatureId { get; private set; }
        public static string SelectedFeatureName { get; private set; }

        public IEnumerable<object> GetRows(string category)
        {
            if (string.Equals(category, KeybindsCategory, StringComparison.Ordinal))
                return BuildKeybindRows();

            // The null check is needed because StartsWith would throw on null, while the
            // string.Equals above accepts it.
            if (category != null && category.StartsWith(FeatureKeybindPrefix, StringComparison.Ordinal))
                return BuildKeybindActionRows(category.Substring(FeatureKeybindPrefix.Length));

            return Array.Empty<object>();
        }

        private static IEnumerable<object> BuildKeybindRows()
        {
            var rows = new List<object>();
            var binds = RuntimeKeybinds.GetFeatureBinds();
            if (binds.Count == 0)
            {
                rows.Add(new InfoFeature("Feature Keybinds", "None", "Hover a feature and press F8 to assign a keybind."));
                return rows;
            }

            // Maps feature id to feature, keeping only the first feature when several share an id;
            // without a current FeatureManager the map is empty, so every name falls back to
            // RuntimeKeybinds.
            var features = FeatureManager.Current?.All
                .Where(feature => feature != null)
                .GroupBy(RuntimeKeybinds.GetFeatureId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal)
                ?? new Dictionary<string, Feature>(StringComparer.Ordinal);

            // Rows are ordered by display name, ignoring case, and the name is looked up again
            // inside the loop for the label.
            foreach (var pair in binds.OrderBy(pair => GetFeatureName(features, pair.Key), StringComparer.OrdinalIgnoreCase))
            {
                var name = GetFeatureName(features, pair.Key);
                var keyName = pair.Value.ToString();
                // Each row opens that feature's detail category, and its key name is shown
                // upper-cased in a tag.
                rows.Add(new SubmenuFeature(name, FeatureKeybindPrefix + pair.Key, $"Manage keybind for {name}.", new List<MenuTag>
                {
                    new MenuTag(keyName.ToUpperInvariant(), new UnityEngine.Color(0.18f, 0.62f, 0.86f, 1f))
                }));
            }

            return rows;
        }

        private static IEnumerable<object> BuildKeybindActionRows(string featureId)
        {
            // An empty id or a bind that no longer exists clears the selection, so the remove
            // button does not act on an old id.
            if (string.IsNullOrEmpty(featureId) || !RuntimeKeybinds.TryGetFeatureBind(featureId, out var key))
            {
                SelectedFeatureId = null;
                SelectedFeatureName = null;
                return Array.Empty<object>().Concat(new object[]
                {
                    new InfoFeature("Keybind", "Not found", "This keybind is no longer assigned.")
                });
            }

            // Scans all features for an ordinal id match; this is null when no loaded feature has
            // the id.
            var feature = FeatureManager.Current?.All.FirstOrDefault(current => current != null && string.Equals(RuntimeKeybinds.GetFeatureId(current), featureId, StringComparison.Ordinal));
            SelectedFeatureId = featureId;
            SelectedFeatureName = feature?.KeybindDisplayName ?? RuntimeKeybinds.GetFeatureName(featureId);
            return new object[]
            {
                new InfoFeature("Feature", SelectedFeatureName, ""),
                new InfoFeature("Key", key.ToString(), ""),
                new RemoveSelectedFeatureKeybind()
            };
        }

        private static string GetFeatureName(Dictionary<string, Feature> features, string featureId)
        {
            // Falls back to RuntimeKeybinds when the id is missing from the map or maps to null.
            return features.TryGetValue(featureId, out var feature) && feature != null
                ? feature.KeybindDisplayName
                : RuntimeKeybinds.GetFeatureName(featureId);
        }
    }
}
