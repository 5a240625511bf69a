/*
 * Defines the "Settings" page. It has submenus for config save and load, appearance, layout, HUD
 * elements, keybinds and credits, then a break and two page-level entries. The two credit entries
 * are private nested InfoFeature subclasses that pass three fixed strings to the base constructor.
 * They are added as instances rather than by type.
 */
using TelvaRen.Core;
using TelvaRen.Features.Settings;
using TelvaRen.Features.Settings.HUD___UI;
using TelvaRen.Features.Visuals;
using TelvaRen.UI.Features;

namespace TelvaRen.Features.Pages;

public class SettingsPage : FeaturePage
{
	private sealed class DevelopedByCredit : InfoFeature
	{
		public DevelopedByCredit()
			: base("Developed by", "Mivenia", "Fully developed the mod from scratch, including all features, UI, and core systems.")
		{
		}
	}

	private sealed class UserCredit : InfoFeature
	{
		public UserCredit()
			: base("YOU", "User", "Thank you for using the mod!")
		{
		}
	}

	public override string Name => "Settings";

	public override int SortOrder => 99;

	protected override void Build(FeaturePageBuilder page)
	{
		page.AddSubmenu("Config", delegate(FeaturePageBuilder config)
		{
			config.Add<SaveConfig>();
			config.Add<LoadConfig>();
			// Custom Saves is nested inside Config, between the manual save and load entries and
			// the break before the auto options.
			config.AddSubmenu("Custom Saves", delegate(FeaturePageBuilder custom)
			{
				custom.Add<CustomConfigDirectory>();
			});
			config.AddBreak();
			config.Add<AutoSaveConfig>();
			config.Add<AutoLoadOnStartConfig>();
		});
		page.AddSubmenu("Appearance", delegate(FeaturePageBuilder appearance)
		{
			appearance.Add<ClickGuiMode>();
			appearance.Add<AccentColor>();
			appearance.Add<UIScale>();
			appearance.Add<HighlightSpeed>();
		});
		page.AddSubmenu("Layout", delegate(FeaturePageBuilder layout)
		{
			layout.Add<MenuWidth>();
			layout.Add<VisibleRows>();
			layout.Add<ShowBreadcrumb>();
			layout.Add<ShowDescription>();
			layout.Add<ShowFooter>();
			layout.Add<ShowScrollbar>();
		});
		page.AddSubmenu("HUD & UI", delegate(FeaturePageBuilder hud)
		{
			hud.Add<NumericalHud>();
			hud.Add<NumericalHudAltitude>();
			hud.Add<NumericalHudAfflictions>();
			hud.AddBreak();
			hud.Add<DayNightTimeHud>();
			hud.Add<Watermark>();
			// RoomInfoHud positions its panel below the Watermark whenever that feature is
			// enabled.
			hud.Add<RoomInfoHud>();
			hud.Add<ItemCacheStatusHud>();
		});
		page.AddSubmenu("Keybinds", delegate(FeaturePageBuilder keybinds)
		{
			keybinds.Add<MenuBindSetting>();
			keybinds.Add<OpenMenuOnLaunchSetting>();
			keybinds.AddBreak();
			keybinds.Add<FeatureKeybindDirectory>();
		});
		page.AddSubmenu("Credits", delegate(FeaturePageBuilder credits)
		{
			// These are passed as constructed objects through Add, not through the generic
			// Add<T>() used elsewhere.
			credits.Add(new DevelopedByCredit());
			credits.AddBreak();
			credits.Add(new UserCredit());
		});
		// After the submenus, a break sets apart the tutorial-replay and customization-reset
		// entries at page level.
		page.AddBreak();
		page.Add<ReplayTutorial>();
		page.Add<ResetCustomization>();
	}
}
