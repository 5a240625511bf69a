/*
 * Puts the main camera behind and above the local character by patching the game's camera
 * LateUpdate, which moves it after the game's own placement each frame. The camera position is
 * pulled in along a sphere cast so it stops before terrain or map geometry, and the rotation is
 * left to the game. Distance and height are static fields shared with the two slider features
 * below.
 */
using TelvaRen.UI;
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self.Camera
{
    public class ThirdPersonCamera : Core.Feature
    {
        /// <summary>
        /// Computed once when the class is first used, from the layers named Terrain and Map.
        /// </summary>
        private static readonly int CollisionMask = GetCollisionMask();

        public static float Distance = 3.2f;
        public static float Height = 0.35f;

        public ThirdPersonCamera()
        {
            Name = "Third Person";
            Description = "Moves the local camera behind your character while enabled.";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.ThirdPersonCamera";

        protected override void OnEnable()
        {
            MenuFeatures.ThirdPersonCamera = true;
        }

        protected override void OnDisable()
        {
            MenuFeatures.ThirdPersonCamera = false;
        }

        private static int GetCollisionMask()
        {
            var mask = LayerMask.GetMask("Terrain", "Map");
            // GetMask returns 0 when neither layer exists, and in that case the cast tests against
            // every layer instead.
            return mask != 0 ? mask : Physics.AllLayers;
        }

        private static void Apply(MainCameraMovement movement)
        {
            var local = Character.localCharacter;
            var mainCamera = UnityEngine.Camera.main;
            // Does nothing without a live local character and a main camera, so the game's camera
            // placement stands when the character is dead.
            if (!local || !mainCamera || local.data == null || local.data.dead)
            {
                return;
            }

            var anchor = GetAnchor(local);
            var forward = local.data.lookDirection;
            // A near-zero look direction can't be normalized, so the camera's current forward is
            // used instead.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = mainCamera.transform.forward;
            }

            forward.Normalize();

            // These clamps match the slider ranges of ThirdPersonDistance and ThirdPersonHeight,
            // which bounds values written directly to the fields as well.
            var distance = Mathf.Clamp(Distance, 1.2f, 8f);
            var height = Mathf.Clamp(Height, -1f, 2f);
            // With anchor (0,1,0), forward (0,0,1), distance 3.2 and height 0.35, desired is
            // (0,1.35,-3.2).
            var desired = anchor - forward * distance + Vector3.up * height;
            var segment = desired - anchor;
            var segmentDistance = segment.magnitude;

            if (segmentDistance > 0.001f &&
                Physics.SphereCast(anchor, 0.08f, segment / segmentDistance, out var hit, segmentDistance, CollisionMask, QueryTriggerInteraction.Ignore))
            {
                // Pulls the camera to the hit point and 0.12 along the surface normal, so the near
                // plane doesn't clip into the wall.
                desired = hit.point + hit.normal * 0.12f;
            }

            mainCamera.transform.position = desired;
        }

        private static Vector3 GetAnchor(Character character)
        {
            try
            {
                // If reading Center throws, the fallback uses the transform position plus a fixed
                // 1.3 up.
                return character.Center + Vector3.up * 0.35f;
            }
            catch
            {
                return character.transform.position + Vector3.up * 1.3f;
            }
        }

        /// <summary>
        /// As a postfix on LateUpdate, this runs after the game has positioned the camera, so it
        /// overwrites the game's position for that frame.
        /// </summary>
        [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
        internal static class ThirdPersonLateUpdatePatch
        {
            private static void Postfix(MainCameraMovement __instance)
            {
                if (!__instance || !MenuFeatures.ThirdPersonCamera)
                {
                    return;
                }

                Apply(__instance);
            }
        }
    }

    /// <summary>
    /// A slider that writes straight into the shared static Distance, which Apply reads on the next
    /// frame.
    /// </summary>
    public class ThirdPersonDistance : Core.NumberFeature
    {
        public ThirdPersonDistance()
        {
            Name = "Third Person Distance";
            Description = "Controls how far behind your character the third-person camera sits.";
            Min = 1.2f;
            Max = 8f;
            Value = ThirdPersonCamera.Distance;
            Step = 0.1f;
            Decimals = 1;
            Unit = "m";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.ThirdPersonDistance";

        protected override void OnValueChanged(float newValue)
        {
            ThirdPersonCamera.Distance = newValue;
        }
    }

    /// <summary>
    /// A slider that writes straight into the shared static Height, which Apply clamps to between
    /// -1 and 2.
    /// </summary>
    public class ThirdPersonHeight : Core.NumberFeature
    {
        public ThirdPersonHeight()
        {
            Name = "Third Person Height";
            Description = "Controls the vertical offset for the third-person camera.";
            Min = -1f;
            Max = 2f;
            Value = ThirdPersonCamera.Height;
            Step = 0.05f;
            Decimals = 2;
            Unit = "m";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.ThirdPersonHeight";

        protected override void OnValueChanged(float newValue)
        {
            ThirdPersonCamera.Height = newValue;
        }
    }
}
