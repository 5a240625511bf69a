/*
 * Provides settings rows for choosing the menu toggle key and for whether the menu opens at
 * launch. KeybindCaptureFeature starts key capture for its target on Execute. It then drives that
 * capture from OnTick and refreshes its label and hint to match the capture state.
 * OpenMenuOnLaunchSetting mirrors MenuConfig.OpenMenuOnLaunch through Enabled and saves the config
 * after each toggle.
 */
using TelvaRen.Core;
using TelvaRen.UI;

namespace TelvaRen.Features.Settings
{
    public abstract class KeybindCaptureFeature : ButtonFeature
    {
        private readonly KeybindTarget _target;

        protected KeybindCaptureFeature(KeybindTarget target)
        {
            _target = target;
            ButtonLabel = RuntimeKeybinds.GetDisplayName(target);
        }

        /// <summary>
        /// Keeps OnTick running while the row is disabled, so a capture already in progress can
        /// still finish.
        /// </summary>
        public override bool TickWhenDisabled => true;

        public override void Execute()
        {
            RuntimeKeybinds.BeginCapture(_target);
            SyncLabel();
        }

        public override void OnTick()
        {
            // Capture advances once per tick; re-reading the label afterwards shows the newly
            // captured key as soon as it lands.
            RuntimeKeybinds.TickCapture();
            SyncLabel();
        }

        private void SyncLabel()
        {
            ButtonLabel = RuntimeKeybinds.GetDisplayName(_target);
            Description = RuntimeKeybinds.IsCapturingTarget(_target)
                ? "Release Enter, then press any keyboard key, including numpad and function keys."
                : "Press Enter, then press the key to use for this bind.";
        }
    }

    public class MenuBindSetting : KeybindCaptureFeature
    {
        public MenuBindSetting()
            : base(KeybindTarget.Menu)
        {
            Name = "Set Menu Bind";
            Description = "Press Enter, then press the key to use for the menu toggle.";
        }
    }

    public class OpenMenuOnLaunchSetting : Feature, TelvaRen.UI.Features.ISettingsFeature
    {
        public OpenMenuOnLaunchSetting()
        {
            Name = "Open Menu On Launch";
            Description = "Choose whether TelvaRen starts with the menu open or closed when the game launches.";
            // Starts from the stored config value; SyncFromConfig repeats this after the config
            // changes.
            Enabled = MenuConfig.OpenMenuOnLaunch;
        }

        public void SyncFromConfig()
        {
            Enabled = MenuConfig.OpenMenuOnLaunch;
        }

        protected override void OnEnable()
        {
            MenuConfig.OpenMenuOnLaunch = true;
            SaveSettingChange();
        }

        protected override void OnDisable()
        {
            MenuConfig.OpenMenuOnLaunch = false;
            SaveSettingChange();
        }

        private static void SaveSettingChange()
        {
            // No save happens while ConfigService is applying settings or shutting down, so
            // toggles caused by those phases are not written back.
            if (!ConfigService.IsApplying && !ConfigService.IsShuttingDown)
                ConfigService.SaveCurrent(false);
        }
    }
}
