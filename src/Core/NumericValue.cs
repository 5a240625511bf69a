namespace TelvaRen.Core;

public static class NumericValue
{
    public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// NaN or infinite input gives the fallback; anything else is clamped to min..max.
    /// </summary>
    public static float Clamp(float value, float min, float max, float fallback) =>
        IsFinite(value) ? UnityEngine.Mathf.Clamp(value, min, max) : fallback;
}
