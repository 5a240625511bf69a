/*
 * Builds the whole menu from the plug-in's assembly and then runs it. The constructor creates
 * every concrete FeaturePage and orders the pages by SortOrder. Each page fills its category
 * through a FeaturePageBuilder, whose rows all pass through Register. Tick, FixedTick and Render
 * then walk the rows in registration order, so page order is also update order. Current points at
 * the newest manager until that manager is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TelvaRen.Core
{
    /// <summary>
    /// One top-level menu page. Pages are found in the plug-in's assembly and built in SortOrder.
    /// </summary>
    public abstract class FeaturePage
    {
        public abstract string Name { get; }
        public abstract int SortOrder { get; }

        /// <summary>
        /// Kept protected so that only the manager starts a build, through BuildInto.
        /// </summary>
        protected abstract void Build(FeaturePageBuilder page);

        internal void BuildInto(FeaturePageBuilder page) => Build(page);
    }

    /// <summary>
    /// Adds rows to one category. A submenu's rows go to "parent/name".
    /// </summary>
    public class FeaturePageBuilder
    {
        private readonly FeatureManager _manager;
        private readonly string _category;

        internal FeaturePageBuilder(FeatureManager manager, string category)
        {
            _manager = manager;
            _category = category;
        }

        public T Add<T>() where T : Feature, new()
        {
            var feature = new T();
            Add(feature);
            return feature;
        }

        public void Add(Feature feature) => _manager.Register(feature, _category);

        /// <summary>
        /// A row of a type that another page also adds; each place gets its own instance.
        /// </summary>
        public T AddTypeNamed<T>() where T : Feature, new() => Add<T>();

        public void AddBreak() => Add(new SeparatorFeature());

        public void AddSubmenu(string name, Action<FeaturePageBuilder> build)
        {
            // A page "Host" with a submenu "Lobby Control" gives "Host/Lobby Control". Nesting
            // appends again, so one level deeper gives "Host/Lobby Control/name".
            var child = _category + "/" + name;
            Add(new SubmenuFeature(name, child));
            // The submenu row sits in the parent category and its rows in the child. With a null
            // build, the child category stays empty.
            build?.Invoke(new FeaturePageBuilder(_manager, child));
        }
    }

    /// <summary>
    /// Holds every row of every page, in page order, and drives their ticks and overlays.
    /// </summary>
    public class FeatureManager : IDisposable
    {
        private readonly List<Feature> _all = new();
        private readonly List<string> _categories = new();
        /// <summary>
        /// Ordinal comparison, so category lookups are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, List<Feature>> _byCategory = new(StringComparer.Ordinal);

        public static FeatureManager? Current { get; private set; }

        public IReadOnlyList<Feature> All => _all;
        public IReadOnlyList<string> Categories => _categories;
        public IEnumerable<IMenuRowProvider> RowProviders => _all.OfType<IMenuRowProvider>();
        public IEnumerable<IMenuSidePanelProvider> SidePanelProviders => _all.OfType<IMenuSidePanelProvider>();

        public FeatureManager(Assembly assembly)
        {
            // Set before any page is created, so constructors and Build code can already reach
            // this manager.
            Current = this;
            // Activator needs a parameterless constructor on each page type. OrderBy is stable, so
            // pages with equal SortOrder keep the order GetTypes returned.
            var pages = assembly.GetTypes()
                .Where(type => typeof(FeaturePage).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (FeaturePage)Activator.CreateInstance(type)!)
                .OrderBy(page => page.SortOrder);
            foreach (var page in pages)
            {
                // Holds page names only; submenu paths appear as keys of _byCategory.
                _categories.Add(page.Name);
                page.BuildInto(new FeaturePageBuilder(this, page.Name));
            }

            // Runs after every page is built. Rows registered later get no defaults captured here.
            foreach (var feature in _all)
                feature.CaptureDefaults();
        }

        /// <summary>
        /// Row and side-panel providers are registered but are no rows themselves: the menu asks
        /// them for rows and panels instead.
        /// </summary>
        internal void Register(Feature feature, string category)
        {
            feature.Category = category;
            _all.Add(feature);
            // Providers stay in _all, so they still tick and can be found by Find and the provider
            // lists.
            if (feature is IMenuRowProvider or IMenuSidePanelProvider)
                return;
            if (!_byCategory.TryGetValue(category, out var rows))
                _byCategory[category] = rows = new List<Feature>();
            rows.Add(feature);
        }

        public IEnumerable<Feature> InCategory(string category) =>
            _byCategory.TryGetValue(category, out var rows) ? rows : Enumerable.Empty<Feature>();

        /// <summary>
        /// With AddTypeNamed, several rows share a type; this returns the first one registered.
        /// </summary>
        public T? Find<T>() where T : Feature => _all.OfType<T>().FirstOrDefault();

        public void Tick() => Run(feature => feature.Enabled || feature.TickWhenDisabled, feature => feature.OnTick());

        public void FixedTick() => Run(feature => feature.Enabled || feature.TickWhenDisabled, feature => feature.OnFixedTick());

        /// <summary>
        /// Unlike the ticks, Render ignores TickWhenDisabled.
        /// </summary>
        public void Render() => Run(feature => feature.Enabled, feature => feature.OnRender());

        private void Run(Func<Feature, bool> when, Action<Feature> action)
        {
            // Indexed, so a row added while ticking cannot break the loop.
            for (var i = 0; i < _all.Count; i++)
            {
                var feature = _all[i];
                if (!when(feature))
                    continue;
                try
                {
                    action(feature);
                }
                catch (Exception ex)
                {
                    // One failing row is logged under its name, and the remaining rows still run
                    // this pass.
                    Plugin.Log?.LogError("[" + feature.Name + "] " + ex);
                }
            }
        }

        public void Dispose()
        {
            foreach (var disposable in _all.OfType<IDisposable>())
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception ex)
                {
                    // Each disposal is guarded, so one failure does not stop the others.
                    Plugin.Log?.LogWarning("Failed to dispose " + disposable.GetType().Name + ": " + ex.Message);
                }
            }

            // Only clears Current if no newer manager has replaced this one.
            if (Current == this)
                Current = null;
        }
    }
}
