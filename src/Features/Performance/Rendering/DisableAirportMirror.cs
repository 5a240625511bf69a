/*
 * Harmony postfixes on Mirror.Start and AirportPhotoboothKiosk.Awake register every instance in
 * static sets. If the shared flag is set and the object belongs to the scene named "Airport", the
 * component and its camera or cameras are disabled right away. Enabling the feature prunes
 * destroyed entries and applies the same step to everything registered. Before a component is
 * turned off, its earlier enabled state is stored by instance ID. Disabling writes those states
 * back and clears the map, but keeps the registered sets so a later enable can apply again.
 */
using System.Collections.Generic;
using TelvaRen.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Features.Performance.Rendering;

public class DisableAirportMirror : MigratedPerformanceFeature
{
    public override string KeybindId => "TelvaRen.Features.Performance.DisableAirportMirror";

    /// <summary>
    /// Static because the static Harmony postfixes register into these sets, whether or not the
    /// feature is on.
    /// </summary>
    private static readonly HashSet<Mirror> Mirrors = new HashSet<Mirror>();
    private static readonly HashSet<AirportPhotoboothKiosk> Photobooths = new HashSet<AirportPhotoboothKiosk>();
    /// <summary>
    /// Keeps only the state seen the first time, so calling DisableBehaviour again cannot replace a
    /// true with the false it set itself.
    /// </summary>
    private static readonly Dictionary<int, BehaviourState> DisabledBehaviours = new Dictionary<int, BehaviourState>();

    public DisableAirportMirror()
    {
        Name = "Disable Airport Mirror";
        Description = "Disables airport mirror reflections and photo booth cameras to reduce render cost.";
    }

    protected override void OnEnable()
    {
        MenuFeatures.DisableAirportMirror = true;
        PruneDestroyedObjects();
        ApplyToRegisteredObjects();
    }

    protected override void OnDisable()
    {
        MenuFeatures.DisableAirportMirror = false;
        RestoreAll();
    }

    /// <summary>
    /// Empty: all work comes from the patches and from enable and disable.
    /// </summary>
    public override void OnTick()
    {
    }

    private static bool IsAirportObject(Component component)
    {
        if (!component)
            return false;

        Scene scene = component.gameObject.scene;
        // All three must hold: a valid scene that is loaded and named exactly "Airport".
        return scene.IsValid() && scene.isLoaded && scene.name == "Airport";
    }

    private static void ApplyToRegisteredObjects()
    {
        foreach (Mirror mirror in Mirrors)
        {
            if (IsAirportObject(mirror))
                DisableMirror(mirror);
        }

        foreach (AirportPhotoboothKiosk kiosk in Photobooths)
        {
            if (IsAirportObject(kiosk))
                DisablePhotobooth(kiosk);
        }
    }

    private static void DisableMirror(Mirror mirror)
    {
        if (!mirror)
            return;

        DisableBehaviour(mirror);
        DisableBehaviour(mirror.mirrorCamera);
    }

    private static void DisablePhotobooth(AirportPhotoboothKiosk kiosk)
    {
        if (!kiosk)
            return;

        DisableBehaviour(kiosk);
        DisableBehaviour(kiosk.displayCamera);
        DisableBehaviour(kiosk.actualCamera);
    }

    private static void DisableBehaviour(Behaviour behaviour)
    {
        if (!behaviour)
            return;

        int instanceId = behaviour.GetInstanceID();
        // Only the first sighting is recorded; later calls just set enabled to false again.
        if (!DisabledBehaviours.ContainsKey(instanceId))
            DisabledBehaviours.Add(instanceId, new BehaviourState(behaviour, behaviour.enabled));

        behaviour.enabled = false;
    }

    private static void RestoreAll()
    {
        foreach (BehaviourState state in DisabledBehaviours.Values)
        {
            if (state.Behaviour)
                state.Behaviour.enabled = state.WasEnabled;
        }

        // Cleared so the next enable records fresh states.
        DisabledBehaviours.Clear();
    }

    private static void PruneDestroyedObjects()
    {
        // Removes entries whose Unity objects were destroyed, using Unity's overloaded null check.
        Mirrors.RemoveWhere(mirror => !mirror);
        Photobooths.RemoveWhere(kiosk => !kiosk);
    }

    internal static void RegisterMirror(Mirror mirror)
    {
        if (!mirror)
            return;

        Mirrors.Add(mirror);
        // Objects created while the feature is on are disabled as they start.
        if (MenuFeatures.DisableAirportMirror && IsAirportObject(mirror))
            DisableMirror(mirror);
    }

    internal static void RegisterPhotobooth(AirportPhotoboothKiosk kiosk)
    {
        if (!kiosk)
            return;

        Photobooths.Add(kiosk);
        // Awake can run before the scene counts as loaded, so only validity and name are checked.
        Scene scene = kiosk.gameObject.scene;
        if (MenuFeatures.DisableAirportMirror && scene.IsValid() && scene.name == "Airport")
            DisablePhotobooth(kiosk);
    }

    /// <summary>
    /// Pairs a component with the enabled value it had before it was first turned off here.
    /// </summary>
    private readonly struct BehaviourState
    {
        public BehaviourState(Behaviour behaviour, bool wasEnabled)
        {
            Behaviour = behaviour;
            WasEnabled = wasEnabled;
        }

        public Behaviour Behaviour { get; }
        public bool WasEnabled { get; }
    }
}

[HarmonyPatch(typeof(Mirror), "Start")]
internal static class MirrorStartPatch
{
    private static void Postfix(Mirror __instance) => DisableAirportMirror.RegisterMirror(__instance);
}

[HarmonyPatch(typeof(AirportPhotoboothKiosk), "Awake")]
internal static class PhotoboothAwakePatch
{
    private static void Postfix(AirportPhotoboothKiosk __instance) => DisableAirportMirror.RegisterPhotobooth(__instance);
}
