/*
 * Defines the "Host" page. Its Build override fills nested submenus for ascent, biome map and
 * terrain pickers, extra scouts, kiosk and lobby control. Each submenu callback receives its own
 * FeaturePageBuilder, and AddBreak calls sit between groups of entries.
 */
using TelvaRen.Core;
using TelvaRen.Features.Actions;
using TelvaRen.Features.Host;

namespace TelvaRen.Features.Pages;

public class HostPage : TelvaRen.Core.FeaturePage
{
	public override string Name => "Host";

	/// <summary>
	/// SortOrder ranks this page among the others; the pages here use 1, 2, 5, 6, 98, 99 and 100.
	/// </summary>
	public override int SortOrder => 2;

	protected override void Build(FeaturePageBuilder page)
	{
		page.AddSubmenu("Ascent", delegate(FeaturePageBuilder ascent)
		{
			ascent.Add<HostAscentLevel>();
			ascent.Add<ApplyHostAscent>();
		});
		page.AddSubmenu("Biome", delegate(FeaturePageBuilder biome)
		{
			biome.AddSubmenu("PEAK Map Picker", delegate(FeaturePageBuilder maps)
			{
				maps.Add<UseDailyMap>();
				maps.Add<SelectRandomMap>();
				maps.Add<MapPickerDirectory>();
			});
			biome.AddSubmenu("Terrain Customizer", delegate(FeaturePageBuilder terrain)
			{
				terrain.Add<TerrainCustomizerDirectory>();
			});
		});
		page.AddSubmenu("More Scouts", delegate(FeaturePageBuilder scouts)
		{
			scouts.Add<MoreScouts>();
			scouts.Add<MaxScouts>();
			scouts.AddBreak();
			// Campfire Food and Late Join are submenus nested one level below More Scouts, placed
			// after the break.
			scouts.AddSubmenu("Campfire Food", delegate(FeaturePageBuilder food)
			{
				food.Add<ExtraCampfireFood>();
				food.AddBreak();
				food.Add<FoodPerExtraScout>();
				food.Add<SpareFoodBundles>();
			});
			scouts.AddSubmenu("Late Join", delegate(FeaturePageBuilder lateJoin)
			{
				lateJoin.Add<ReviveLateJoinPlayers>();
				lateJoin.AddBreak();
				lateJoin.Add<LateJoinAntiFling>();
				lateJoin.Add<LateJoinAntiFlingSpeed>();
			});
		});
		page.AddSubmenu("Kiosk", delegate(FeaturePageBuilder kiosk)
		{
			kiosk.Add<HostOnlyKiosk>();
		});
		page.AddSubmenu("Lobby Control", delegate(FeaturePageBuilder lobby)
		{
			lobby.Add<LoadAirport>();
			lobby.Add<SteamLobbyLock>();
			// TeleportAllToMe is also reachable through All Players > Teleport on the Network
			// page.
			lobby.Add<TeleportAllToMe>();
			lobby.Add<ForceAllGhostsToMe>();
			lobby.Add<RefreshAllCharacterWeight>();
			lobby.Add<SkipEndScreen>();
		});
	}
}
