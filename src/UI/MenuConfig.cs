/*
 * Holds the menu's settings as static state, which the static constructor fills with defaults
 * through ResetToDefaults on first use. The accent color comes from a Presets entry through
 * ApplyPreset, or is set directly, and in both cases its alpha is forced to 1. UI scale exists in
 * two forms: SetUIScale stores a value through NumericValue.Clamp with bounds 0.5 and 4, and
 * GetResolvedUIScale narrows that value further to a maximum that depends on the current screen
 * height.
 */
using UnityEngine;

namespace TelvaRen.UI
{
    /// <summary>
    /// Menu-wide settings. ConfigService saves and loads them as the "menu" section.
    /// </summary>
    public static class MenuConfig
    {
        private const float MinUIScale = 0.5f;
        private const float ReferenceHeight = 1080f;

        /// <summary>
        /// Entries are addressed by position through PresetIndex and ApplyPreset, so reordering
        /// them changes saved indices, and ResetToDefaults picks entry 0.
        /// </summary>
        public static readonly ColorPreset[] Presets =
        {
            new ColorPreset("Crimson", new Color(0.86f, 0.08f, 0.24f, 1f)),
            new ColorPreset("Orange", new Color(1f, 0.55f, 0.1f, 1f)),
            new ColorPreset("Gold", new Color(1f, 0.8f, 0.2f, 1f)),
            new ColorPreset("Lime", new Color(0.55f, 0.9f, 0.2f, 1f)),
            new ColorPreset("Teal", new Color(0.1f, 0.75f, 0.7f, 1f)),
            new ColorPreset("Sky", new Color(0.25f, 0.6f, 1f, 1f)),
            new ColorPreset("Violet", new Color(0.6f, 0.35f, 1f, 1f)),
            new ColorPreset("Pink", new Color(1f, 0.4f, 0.7f, 1f)),
            new ColorPreset("White", new Color(0.95f, 0.95f, 0.95f, 1f))
        };

        /// <summary>
        /// Setting PresetIndex directly does not change AccentColor; only ApplyPreset updates the
        /// two together.
        /// </summary>
        public static Color AccentColor { get; private set; }
        public static int PresetIndex { get; set; }
        public static float MenuWidth { get; set; }
        public static float UIScale { get; private set; }
        public static float HighlightLerpSpeed { get; set; }
        public static int MaxVisibleRows { get; set; }
        public static bool ShowBreadcrumb { get; set; }
        public static bool ShowDescription { get; set; }
        public static bool ShowFooter { get; set; }
        public static bool ShowScrollbar { get; set; }
        public static bool AutoSave { get; set; }
        public static bool AutoLoadOnStart { get; set; }
        public static bool OpenMenuOnLaunch { get; set; }
        public static bool UseClickGui { get; set; }

        static MenuConfig() => ResetToDefaults();

        public static void SetAccentColor(Color color) => AccentColor = new Color(color.r, color.g, color.b, 1f);

        public static void ApplyPreset(int index)
        {
            // An out-of-range index leaves both PresetIndex and AccentColor as they were: with
            // nine presets, index 9 or -1 does nothing.
            if (index < 0 || index >= Presets.Length)
                return;
            PresetIndex = index;
            SetAccentColor(Presets[index].Color);
        }

        /// <summary>
        /// 1920x1080 is 1.0x and allows up to 2.0x; taller screens allow proportionally more.
        /// </summary>
        public static float GetMaxUIScale() => Mathf.Clamp(2f * Screen.height / ReferenceHeight, 2f, 4f);

        /// <summary>
        /// The stored scale is kept as given (NaN becomes 1); the resolved scale fits the screen.
        /// </summary>
        public static void SetUIScale(float scale) => UIScale = TelvaRen.Core.NumericValue.Clamp(scale, MinUIScale, 4f, 1f);

        /// <summary>
        /// Worked values: at 1080 high the maximum is 2, so a stored 3 resolves to 2. At 2160 high
        /// the maximum is 4, so 3 stays 3. At 720 high the maximum is still 2, because 1.33 is
        /// raised to the floor of 2.
        /// </summary>
        public static float GetResolvedUIScale() => Mathf.Clamp(UIScale, MinUIScale, GetMaxUIScale());

        public static void ResetToDefaults()
        {
            // Going through ApplyPreset resets PresetIndex and AccentColor together.
            ApplyPreset(0);
            MenuWidth = 480f;
            // This assigns the backing value directly, without SetUIScale; 1 is within range
            // anyway.
            UIScale = 1f;
            HighlightLerpSpeed = 18f;
            MaxVisibleRows = 10;
            ShowBreadcrumb = true;
            ShowDescription = true;
            ShowFooter = true;
            ShowScrollbar = true;
            AutoSave = true;
            AutoLoadOnStart = true;
            OpenMenuOnLaunch = false;
            UseClickGui = false;
        }
    }
}
