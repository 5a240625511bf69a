/*
 * Defines the "Search" page, which has the highest SortOrder shown (100) and holds only a
 * search-text entry followed by a search directory.
 */
using TelvaRen.Core;
using TelvaRen.Features.Search;

namespace TelvaRen.Features.Pages;

public class SearchPage : TelvaRen.Core.FeaturePage
{
	public override string Name => "Search";

	public override int SortOrder => 100;

	protected override void Build(FeaturePageBuilder page)
	{
		page.Add<MenuSearchText>();
		page.Add<MenuSearchDirectory>();
	}
}
