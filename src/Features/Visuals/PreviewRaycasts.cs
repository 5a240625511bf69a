/*
 * Raycasts against all layers, ignoring triggers, into a caller-owned buffer that doubles until
 * every hit fits, and returns the hit count.
 */
using System;
using UnityEngine;

namespace TelvaRen.Features.Visuals;

internal static class PreviewRaycasts
{
    public static int Cast(Vector3 origin, Vector3 direction, float distance, ref RaycastHit[] hits)
    {
        if (hits == null || hits.Length == 0)
            hits = new RaycastHit[16];

        while (true)
        {
            var count = Physics.RaycastNonAlloc(origin, direction, hits, distance, ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits; from 1024 slots on, RaycastAll returns an
            // exact-size array instead.
            if (count < hits.Length)
                return count;

            if (hits.Length >= 1024)
            {
                hits = Physics.RaycastAll(origin, direction, distance, ~0, QueryTriggerInteraction.Ignore);
                return hits.Length;
            }

            Array.Resize(ref hits, hits.Length * 2);
        }
    }
}
