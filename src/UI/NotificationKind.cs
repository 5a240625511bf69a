namespace TelvaRen.UI;

public enum NotificationKind
{
    Info,
    Success,
    Warning,
    Error
}

public static class NotificationSettings
{
    /// <summary>
    /// Toast when a feature keybind runs or toggles a feature.
    /// </summary>
    public static bool KeybindToggles { get; set; } = true;
}
