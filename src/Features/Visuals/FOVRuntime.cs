/*
 * Static switch and value that other code reads for the custom FOV; both readers clamp to 1–130
 * degrees and report nothing or the fallback when disabled.
 */
using UnityEngine;

namespace TelvaRen.Features.Visuals;

internal static class FovRuntime
{
    public static bool Enabled;
    public static float Value = 60f;

    public static bool TryGetFov(out float fov)
    {
        fov = 0f;
        if (!Enabled) return false;
        fov = Mathf.Clamp(Value, 1f, 130f);
        return true;
    }

    public static float GetBaseFov(float fallback)
    {
        return Enabled ? Mathf.Clamp(Value, 1f, 130f) : fallback;
    }
}
