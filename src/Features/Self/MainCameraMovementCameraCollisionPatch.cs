/*
 * After MainCameraMovement.CharacterCam, while Display Full Body is active, this pulls the camera
 * back toward the local character's head when terrain lies between them. It runs a sphere line
 * check from the head to the camera position. On a hit, it places the camera on the same ray at
 * the hit distance minus a small backoff, so the final position reflects the earlier postfixes'
 * changes.
 */
using HarmonyLib;
using UnityEngine;

namespace TelvaRen.Features.Self
{
    // Runs after the other camera postfixes and keeps the camera out of terrain.
    [HarmonyPatch(typeof(MainCameraMovement), nameof(MainCameraMovement.CharacterCam))]
    internal static class MainCameraMovementCameraCollisionPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MainCameraMovement __instance)
        {
            if (!TelvaRen.Features.Self.DisplayFullBody.Active || !__instance)
                return;

            Character localCharacter = Character.localCharacter;
            if (!localCharacter)
                return;

            try
            {
                Bodypart head = localCharacter.refs?.head;
                if (!head)
                    return;

                Transform cameraTransform = __instance.transform;

                // With both offsets at zero, these two branches are skipped.
                if (Mathf.Abs(DisplayFullBody.CameraSideOffset) > 0.0001f)
                    cameraTransform.position += cameraTransform.right * DisplayFullBody.CameraSideOffset;

                if (Mathf.Abs(DisplayFullBody.CameraVerticalOffset) > 0.0001f)
                    cameraTransform.position += Vector3.up * DisplayFullBody.CameraVerticalOffset;

                Vector3 headPosition = head.transform.position;
                Vector3 cameraPosition = cameraTransform.position;
                Vector3 rayDelta = cameraPosition - headPosition;
                // Head and camera are in the same place, so there is no direction to cast along.
                if (rayDelta.sqrMagnitude < 0.000001f)
                    return;

                RaycastHit hit = HelperFunctions.LineCheck(
                    headPosition,
                    cameraPosition,
                    HelperFunctions.LayerType.TerrainMap,
                    DisplayFullBody.CameraCollisionRadius,
                    QueryTriggerInteraction.Ignore);

                if (!hit.transform)
                    return;

                // Example: a hit at 0.6 places the camera 0.55 from the head. A hit closer than
                // 0.05 places it on the head.
                float radialDistance = Mathf.Max(
                    hit.distance - DisplayFullBody.CameraCollisionBackoff,
                    0f);

                cameraTransform.position = headPosition + rayDelta.normalized * radialDistance;
            }
            catch
            {
                // Prevent occasional camera exceptions from throwing inside Unity Update.
            }
        }
    }
}
