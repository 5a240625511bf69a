using TelvaRen.Features;

namespace TelvaRen.Patches.Misc
{
    /// <summary>
    /// What VersionCompatibilityPatch reads: Misc > Network > Bypass Login Version Check writes
    /// MenuFeatures.BypassLoginVersionCheck, and this passes it on.
    /// </summary>
    internal static class CompatibilitySettings
    {
        public static bool VersionCheckCompatibility => MenuFeatures.BypassLoginVersionCheck;
    }
}
