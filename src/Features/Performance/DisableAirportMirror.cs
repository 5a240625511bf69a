/*
 * Turns off mirror and photo booth camera components in the scene named Airport, and restores
 * their earlier enabled flags when the toggle goes off. Harmony postfixes on Mirror.Start and
 * AirportPhotoboothKiosk.Awake register every instance in static sets and disable it at once if
 * the feature is on, so OnTick has nothing to scan. Each disabled Behaviour's prior flag is stored
 * once, by instance ID, so repeated disables never lose the original value. The sets and the state
 * map are static and shared with the patches.
 */
using TelvaRen.Core;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Features.Performance
{
    public class DisableAirportMirror : MigratedPerformanceFeature
    {
        /// <summary>
        /// Every mirror seen since load, whether in the airport or not; destroyed entries are
        /// pruned only when the feature is enabled.
        /// </summary>
        private static readonly HashSet<Mirror> Mirrors = new();
        private static readonly HashSet<AirportPhotoboothKiosk> Photobooths = new();
        /// <summary>
        /// Maps an instance ID to the enabled flag a Behaviour had before its first disable;
        /// RestoreAll empties it.
        /// </summary>
        private static readonly Dictionary<int, BehaviourState> DisabledBehaviours = new();

        /// <summary>
        /// Static copy of the toggle state, readable by the static Harmony postfixes.
        /// </summary>
        private static bool _featureEnabled;

        public DisableAirportMirror()
        {
            Name = "Disable Airport Mirror";
            Description = "Disables airport mirror reflections and photo booth cameras to reduce render cost.";
        }

        protected override void OnEnable()
        {
            _featureEnabled = true;
            // Drops destroyed entries so the sets do not grow across scene loads; IsAirportObject
            // would also skip them.
            PruneDestroyedObjects();
            ApplyToRegisteredObjects();
        }

        protected override void OnDisable()
        {
            _featureEnabled = false;
            // RestoreAll skips behaviours destroyed in the meantime and clears the map, so a later
            // enable records fresh states.
            RestoreAll();
        }

        public override void OnTick()
        {
            // Mirror startup/photobooth awake patches handle newly loaded scene objects.
        }

        private static bool IsAirportObject(Component component)
        {
            if (!component)
                return false;

            Scene scene = component.gameObject.scene;
            // An object counts only if its scene is valid, loaded and named exactly Airport, using
            // case-sensitive comparison.
            return scene.IsValid() && scene.isLoaded && scene.name == "Airport";
        }

        private static void ApplyToRegisteredObjects()
        {
            foreach (var mirror in Mirrors)
            {
                if (IsAirportObject(mirror))
                    DisableMirror(mirror);
            }

            foreach (var kiosk in Photobooths)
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
            // The mirror's camera is disabled apart from the mirror component; a null camera is
            // skipped by DisableBehaviour.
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

            int id = behaviour.GetInstanceID();
            // Only the first disable records state. Example: a camera that is already off when
            // first seen is stored as false and stays off after restore.
            if (!DisabledBehaviours.ContainsKey(id))
                DisabledBehaviours.Add(id, new BehaviourState(behaviour, behaviour.enabled));

            behaviour.enabled = false;
        }

        private static void RestoreAll()
        {
            foreach (BehaviourState state in DisabledBehaviours.Values)
            {
                if (state.Behaviour)
                    state.Behaviour.enabled = state.WasEnabled;
            }

            DisabledBehaviours.Clear();
        }

        private static void PruneDestroyedObjects()
        {
            // Unity's bool conversion is false for destroyed objects, so this removes them even
            // though the references are not null.
            Mirrors.RemoveWhere(static mirror => !mirror);
            Photobooths.RemoveWhere(static kiosk => !kiosk);
        }

        private static void RegisterMirror(Mirror mirror)
        {
            if (!mirror)
                return;

            Mirrors.Add(mirror);
            // A mirror that starts while the feature is on is disabled at once; while the feature
            // is off it is only remembered for a later enable.
            if (_featureEnabled && IsAirportObject(mirror))
                DisableMirror(mirror);
        }

        private static void RegisterPhotobooth(AirportPhotoboothKiosk kiosk)
        {
            if (!kiosk)
                return;

            Photobooths.Add(kiosk);
            // Awake can run before the scene counts as loaded, so only validity and name are checked.
            Scene scene = kiosk.gameObject.scene;
            if (_featureEnabled && scene.IsValid() && scene.name == "Airport")
                DisablePhotobooth(kiosk);
        }

        /// <summary>
        /// A postfix, so the mirror's own Start has finished before it is registered and possibly
        /// disabled.
        /// </summary>
        [HarmonyPatch(typeof(Mirror), "Start")]
        internal static class MirrorStartPatch
        {
            private static void Postfix(Mirror __instance)
            {
                RegisterMirror(__instance);
            }
        }

        /// <summary>
        /// Runs after the kiosk's own Awake, then registers it the same way as mirrors.
        /// </summary>
        [HarmonyPatch(typeof(AirportPhotoboothKiosk), "Awake")]
        internal static class PhotoboothAwakePatch
        {
            private static void Postfix(AirportPhotoboothKiosk __instance)
            {
                RegisterPhotobooth(__instance);
            }
        }

        /// <summary>
        /// Keeps the component with its flag so restore can skip components that were destroyed.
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
}
