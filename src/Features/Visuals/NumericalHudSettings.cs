namespace TelvaRen.Features.Visuals;

/// <summary>
/// Settings shared by the Numerical HUD rows and its runtime.
/// </summary>
public static class NumericalHudSettings
{
    /// <summary>
    /// Label scale, 0.7 to 1.6.
    /// </summary>
    public static float Scale { get; set; } = 1f;
}
