/*
 * Defines the "Items" page, a flat page with no submenus: held-item stats, then the inventory
 * directory.
 */
using TelvaRen.Core;
using TelvaRen.Features.Inventory;

namespace TelvaRen.Features.Pages;

public class InventoryPage : FeaturePage
{
	public override string Name => "Items";

	public override int SortOrder => 6;

	protected override void Build(FeaturePageBuilder page)
	{
		page.Add<HeldItemStats>();
		page.Add<InventoryDirectory>();
	}
}
