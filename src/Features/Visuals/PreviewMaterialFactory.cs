/*
 * Creates alpha-blended copies of materials for preview rendering and caches them per source
 * material and alpha level, with an unlit material standing in for missing sources. GetTransparent
 * keys each copy by the source's instance ID and the alpha quantized to 4096 steps. Configure sets
 * the alpha and switches blend, depth-write and queue settings on whatever properties the shader
 * exposes. Every created material is hidden and not saved, so Clear is what destroys them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelvaRen.Features.Visuals;

internal static class PreviewMaterialFactory
{
    private static readonly Dictionary<long, Material> Cache = new Dictionary<long, Material>();
    private static readonly Dictionary<int, Material> FallbackCache = new Dictionary<int, Material>();

    /// <summary>
    /// Returns one replacement per material slot, in the same order; null or empty input gets a
    /// single fallback material.
    /// </summary>
    public static Material[] BuildTransparent(Material[] originals, float alpha)
    {
        if (originals == null || originals.Length == 0)
            return new[] { GetFallback(alpha) };

        var replacements = new Material[originals.Length];
        for (var i = 0; i < originals.Length; i++)
            replacements[i] = GetTransparent(originals[i], alpha);

        return replacements;
    }

    public static Material GetTransparent(Material original, float alpha)
    {
        if (!original)
            return GetFallback(alpha);

        // Alpha 0.5 gives step 2047; steps 0–4095 fit in the low 12 bits freed by the shift, so
        // each source and alpha level gets its own key.
        var alphaStep = (int)(Mathf.Clamp01(alpha) * 4095f);
        var key = ((long)original.GetInstanceID() << 12) | alphaStep;
        // A cached material that has been destroyed tests false and is rebuilt.
        if (Cache.TryGetValue(key, out var cached) && cached)
            return cached;

        var material = new Material(original);
        material.hideFlags = HideFlags.HideAndDontSave;
        material.name = original.name + "_TelvaRenPreview";
        Configure(material, alpha);
        Cache[key] = material;
        return material;
    }

    public static Material GetFallback(float alpha)
    {
        var alphaStep = Mathf.RoundToInt(Mathf.Clamp01(alpha) * 4095f);
        if (FallbackCache.TryGetValue(alphaStep, out var cached) && cached)
            return cached;

        var material = CreateUnlit("TelvaRen_PreviewFallbackMaterial");
        Configure(material, alpha);
        FallbackCache[alphaStep] = material;
        return material;
    }

    public static Material CreateUnlit(string name)
    {
        // Uses Sprites/Default, or Unlit/Color if that shader is not found; queue 3000 places the
        // material with transparent geometry.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        var material = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave,
            name = name,
            renderQueue = 3000
        };

        return material;
    }

    public static void Configure(Material material, float alpha)
    {
        if (!material)
            return;

        SetColorAlpha(material, "_Color", alpha);
        SetColorAlpha(material, "_BaseColor", alpha);
        SetColorAlpha(material, "_TintColor", alpha);

        // Switches to transparent mode on shaders that expose these properties, and turns off
        // depth writes so objects behind the preview stay visible.
        if (material.HasProperty("_Mode"))
            material.SetFloat("_Mode", 3);
        if (material.HasProperty("_Surface"))
            material.SetFloat("_Surface", 1);
        if (material.HasProperty("_SrcBlend"))
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend"))
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (material.HasProperty("_ZWrite"))
            material.SetInt("_ZWrite", 0);
        if (material.HasProperty("_Cull"))
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);

        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = 3000;
    }

    /// <summary>
    /// Destroys every cached material and empties both caches; later requests build new ones.
    /// </summary>
    public static void Clear()
    {
        foreach (var material in Cache.Values)
        {
            if (material)
                Object.Destroy(material);
        }

        foreach (var material in FallbackCache.Values)
        {
            if (material)
                Object.Destroy(material);
        }

        Cache.Clear();
        FallbackCache.Clear();
    }

    private static void SetColorAlpha(Material material, string propertyName, float alpha)
    {
        if (!material.HasProperty(propertyName))
            return;

        var color = material.GetColor(propertyName);
        color.a = Mathf.Clamp01(alpha);
        material.SetColor(propertyName, color);
    }
}
