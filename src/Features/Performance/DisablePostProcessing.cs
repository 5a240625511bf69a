/*
 * Hides CameraQuad objects whose names mark them as post effects, passing each to
 * GameObjectSuppression with this feature as owner so it can release them all later. Scans run on
 * enable, after every scene load, and every ten seconds of unscaled time on tick. Name matching
 * ignores case, and any name containing Fog is rejected before the other words are tested.
 */
using System;
using TelvaRen.Runtime.Visuals;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Features.Performance
{
    /// <summary>
    /// Hides CameraQuad post-effect quads (blur, bloom, vignette, cloud layers)
    /// to remove their render cost. Fog quads are never touched.
    /// Releases all hidden quads when toggled off.
    /// </summary>
    public sealed class DisablePostProcessing : MigratedPerformanceFeature
    {
        /// <summary>
        /// Scene loads trigger an extra scan, so new quads do not wait out this interval.
        /// </summary>
        private const float ScanInterval = 10f;

        private float _nextScanAt;

        public DisablePostProcessing()
        {
            Name = "Disable Post-Processing";
            Description = "Disables loaded camera post-effect quads such as blur, bloom, vignette, and cloud layers.";
        }

        protected override void OnEnable()
        {
            // Subscribed on enable and removed on disable, so a disabled feature never scans on
            // load.
            SceneManager.sceneLoaded += OnSceneLoaded;
            _nextScanAt = 0f;
            Scan();
        }

        protected override void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Every quad hidden with this feature as owner is handed back in one call.
            GameObjectSuppression.ReleaseAll(this);
        }

        public override void OnTick()
        {
            if (Time.unscaledTime < _nextScanAt)
                return;
            Scan();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Scan();
        }

        private void Scan()
        {
            // Every scan pushes the next periodic scan ten seconds later, including scans
            // triggered by scene loads.
            _nextScanAt = Time.unscaledTime + ScanInterval;

            // FindObjectsByType also finds CameraQuads on inactive GameObjects.
            var quads = UnityEngine.Object.FindObjectsByType<CameraQuad>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < quads.Length; i++)
            {
                var quad = quads[i];
                if (!quad) continue;
                var go = quad.gameObject;
                if (IsHeavyPostEffect(go.name))
                    GameObjectSuppression.Hide(go, this);
            }

            GameObjectSuppression.PruneDestroyed();
        }

        private static bool IsHeavyPostEffect(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;

            // Fog is excluded so the player's fog quad is never hidden.
            if (Contains(name, "Fog")) return false;

            // Example: BloomQuad and cloudlayer both match, while FogPost contains Post but is
            // rejected by the Fog test above.
            return Contains(name, "Post")
                   || Contains(name, "Blur")
                   || Contains(name, "Bloom")
                   || Contains(name, "Vignette")
                   || Contains(name, "Cloud");
        }

        private static bool Contains(string source, string value)
        {
            // Ordinal case-insensitive search, so culture settings never change the result.
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
