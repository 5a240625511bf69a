/*
 * Keeps the spectate picture-in-picture rectangle on screen with minimum sizes and turns NaN or
 * infinite inputs into defaults.
 */
using System;

namespace TelvaRen.Features.Player;

/// <summary>
/// Small pure-geometry helpers for the Spectate PiP.
/// </summary>
internal static class SpectatePipGeometry
{
    public static void Clamp(ref float x, ref float y, ref float width, ref float height,
        float screenWidth, float screenHeight)
    {
        screenWidth = Math.Max(1f, screenWidth);
        screenHeight = Math.Max(1f, screenHeight);
        width = Math.Clamp(Finite(width, 400f), Math.Min(200f, screenWidth), screenWidth);
        height = Math.Clamp(Finite(height, 250f), Math.Min(130f, screenHeight), screenHeight);
        x = Math.Clamp(Finite(x, 20f), 0f, screenWidth - width);
        y = Math.Clamp(Finite(y, 28f), 0f, screenHeight - height);
    }

    public static int TextureSize(float pixels)
    {
        // Rounds up to a multiple of 32 within 64 to 1536: 300 gives 320, 20 gives 64.
        return (int)Math.Clamp(Math.Ceiling(Finite(pixels, 256f) / 32f) * 32d, 64d, 1536d);
    }

    private static float Finite(float value, float fallback)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback;
    }
}
