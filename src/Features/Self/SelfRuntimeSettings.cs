namespace TelvaRen.Features.Self
{
    /// <summary>
    /// Runtime switches of the Self part that rows set. Learn mode is the flag the protections read
    /// (MenuFeatures.ProtectionLearnMode), so both names hold one value.
    /// </summary>
    public static class SelfRuntimeSettings
    {
        public static bool ProtectionLearnMode
        {
            get => MenuFeatures.ProtectionLearnMode;
            set => MenuFeatures.ProtectionLearnMode = value;
        }
    }
}
