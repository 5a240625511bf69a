/*
 * Static defaults for render distance, LOD bias, mipmap limit and frame rate; the slider features
 * overwrite them with clamped values.
 */
using UnityEngine;

namespace TelvaRen.Features.Performance;

internal static class PerformanceRuntime
{
    public static float RenderDistance = 650f;
    public static float LodBias = 0.6f;
    public static int TextureMipmapLimit = 1;
    public static int TargetFrameRate = 120;
}
