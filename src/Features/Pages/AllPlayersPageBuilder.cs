/*
 * Adds an "All Players" submenu, holding an exclusion entry and a nested Teleport submenu, to the
 * builder it is given; NetworkPage calls it.
 */
using TelvaRen.Core;
using TelvaRen.Features.Actions;
using TelvaRen.Features.Player.PlayerActions;

namespace TelvaRen.Features.Pages;

internal static class AllPlayersPageBuilder
{
	public static void Build(FeaturePageBuilder page)
	{
		page.AddSubmenu("All Players", delegate(FeaturePageBuilder all)
		{
			all.Add<ExcludeSelfFromAllActions>();
			all.AddSubmenu("Teleport", delegate(FeaturePageBuilder teleport)
			{
				// This uses AddTypeNamed, while HostPage's Lobby Control adds the same type with
				// Add.
				teleport.AddTypeNamed<TeleportAllToMe>();
			});
		});
	}
}
