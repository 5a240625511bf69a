/*
 * Defines the "Misc" page, which groups startup, network, interface, notification and community
 * entries into five submenus. Each submenu is filled by a callback that receives its own nested
 * builder. The page has no top-level entries outside those submenus.
 */
using TelvaRen.Core;
using TelvaRen.Features.Misc;
using TelvaRen.Features.Misc.Discord_Community;
using TelvaRen.Features.Misc.PauseMenuFeatures;
using TelvaRen.Features.Misc.Startup;
using TelvaRen.Features.Network;

namespace TelvaRen.Features.Pages;

public class MiscPage : FeaturePage
{
	public override string Name => "Misc";

	/// <summary>
	/// 98 puts this page just before Settings (99) and Search (100) among the shown SortOrder
	/// values.
	/// </summary>
	public override int SortOrder => 98;

	protected override void Build(FeaturePageBuilder page)
	{
		page.AddSubmenu("Startup", delegate(FeaturePageBuilder startup)
		{
			startup.Add<SkipIntroOnStartup>();
		});
		// This submenu sits on the Misc page and is separate from the "Network" page that
		// NetworkPage builds.
		page.AddSubmenu("Network", delegate(FeaturePageBuilder network)
		{
			network.Add<CrossplayNetworkFix>();
			network.Add<DisableClientSideTimeout>();
			network.Add<BypassLoginVersionCheck>();
		});
		page.AddSubmenu("Interface", delegate(FeaturePageBuilder ui)
		{
			ui.Add<PauseMenuPlayerList>();
			ui.Add<RemovePauseBackground>();
		});
		page.AddSubmenu("Notifications", delegate(FeaturePageBuilder notifications)
		{
			notifications.Add<JoinLeaveNotifications>();
			notifications.Add<HostChangeNotifications>();
			notifications.Add<GameTextTagNotifications>();
			notifications.Add<PlayerLifeNotifications>();
			notifications.Add<RpcNotifications>();
			notifications.Add<KeybindToggleNotifications>();
		});
		page.AddSubmenu("Discord Community", delegate(FeaturePageBuilder discord)
		{
			discord.Add<JoinDiscord>();
		});
	}
}
