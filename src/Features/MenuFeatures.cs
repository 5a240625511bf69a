namespace TelvaRen.Features;

/// <summary>
/// Shared on/off state between the menu rows (which write it in OnEnable/OnDisable) and the
/// runtimes and patches that read it.
/// </summary>
public static class MenuFeatures
{
    public static bool NumericalHud { get; set; }
    public static bool NumericalHudAfflictions { get; set; }
    public static bool NumericalHudAltitude { get; set; }
}
