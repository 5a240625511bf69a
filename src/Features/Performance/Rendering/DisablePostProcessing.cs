/*
 * Hides post-effect quads chosen by their GameObject names. It scans all CameraQuad objects,
 * inactive ones included, on enable, on every scene load, and every 10 unscaled seconds. Hiding
 * goes through GameObjectSuppression with this feature as owner, and disabling releases everything
 * held under that owner.
 */
using TelvaRen.Core;
using TelvaRen.Runtime.Visuals;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Features.Performance.Rendering;

public sealed class DisablePostProcessing : MigratedPerformanceFeature
{
    public override string KeybindId => "TelvaRen.Features.Performance.DisablePostProcessing";

    private const float ScanInterval = 10f;
    private float _nextScanAt;

    public DisablePostProcessing()
    {
        Name = "Disable Post-Processing";
        Description = "Disables loaded camera post-effect quads such as blur, bloom, vignette, and cloud layers.";
    }

    protected override void OnEnable()
    {
        // Quads in a newly loaded scene are hidden at once, without waiting up to 10 s. The
        // handler is removed on disable so no scans run while off.
        SceneManager.sceneLoaded += OnSceneLoaded;
        _nextScanAt = 0f;
        Scan();
    }

    protected override void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        GameObjectSuppression.ReleaseAll(this);
    }

    public override void OnTick()
    {
        if (Time.unscaledTime < _nextScanAt)
            return;

        Scan();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Scan();

    private void Scan()
    {
        // Any scan, including one from a scene load, pushes the next timed scan 10 s out.
        _nextScanAt = Time.unscaledTime + ScanInterval;
        CameraQuad[] quads = Object.FindObjectsByType<CameraQuad>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int index = 0; index < quads.Length; index++)
        {
            CameraQuad quad = quads[index];
            if (!quad)
                continue;

            GameObject go = quad.gameObject;
            if (IsHeavyPostEffect(go.name))
                GameObjectSuppression.Hide(go, this);
        }

        GameObjectSuppression.PruneDestroyed();
    }

    /// <summary>
    /// The match ignores case. "PostBlurQuad" matches, "postfx" matches, and "CloudFog" is rejected
    /// because the Fog check runs first.
    /// </summary>
    private static bool IsHeavyPostEffect(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;

        // Fog layers stay untouched.
        if (Contains(name, "Fog"))
            return false;

        return Contains(name, "Post") ||
               Contains(name, "Blur") ||
               Contains(name, "Bloom") ||
               Contains(name, "Vignette") ||
               Contains(name, "Cloud");
    }

    private static bool Contains(string source, string value)
        => source.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0;
}
