using UnityEngine;

namespace TelvaRen.Features.Performance
{
    /// <summary>
    /// Live values written by the number settings. Defaults: 5 updates/s up to 30 m, 2/s beyond
    /// that, and 1/s beyond 60 m.
    /// </summary>
    internal static class EntityPerformanceSettings
    {
        public static float MobSimulationDistance = 500f;
        public static float CharacterUpdateSpeed = 5f;
        public static float CharacterMediumDistance = 30f;
        public static float CharacterMediumUpdateSpeed = 2f;
        public static float CharacterFarDistance = 60f;
        public static float CharacterFarUpdateSpeed = 1f;
    }

    /// <summary>
    /// KeybindId is built from the runtime class name, so renaming a subclass also changes its
    /// saved key.
    /// </summary>
    public abstract class MigratedPerformanceFeature : Core.Feature
    {
        // Preserve historical saved-state keys from the Visuals namespace.
        // Changing the returned ID must accompany a saved key migration or
        // users will lose their hotkeys/enabled state.
        private string LegacyId => "TelvaRen.Features.Visuals." + GetType().Name;
        public override string KeybindId => LegacyId;
    }

    public abstract class MigratedPerformanceNumberBoolFeature : Core.NumberBoolFeature
    {
        // Preserve historical saved-state keys from the Visuals namespace.
        // Changing the returned ID must accompany a saved key migration or
        // users will lose their hotkeys/enabled state.
        private string LegacyId => "TelvaRen.Features.Visuals." + GetType().Name;
        public override string KeybindId => LegacyId;
    }

    public abstract class MigratedPerformanceNumberFeature : Core.NumberFeature
    {
        // Preserve historical saved-state keys from the Visuals namespace.
        // Changing the returned ID must accompany a saved key migration or
        // users will lose their hotkeys/enabled state.
        private string LegacyId => "TelvaRen.Features.Visuals." + GetType().Name;
        public override string KeybindId => LegacyId;
    }
}
