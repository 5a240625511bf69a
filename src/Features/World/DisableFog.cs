using System;
using TelvaRen.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Features.World
{
    /// <summary>
    /// Turns off the active scene's fog locally. The scene's own fog setting is captured when the
    /// row is enabled and again for each scene loaded while it stays on, and is restored when the
    /// row is turned off or disposed.
    /// </summary>
    public sealed class DisableFog : Feature, IDisposable
    {
        private Scene _capturedScene;
        private bool _capturedFog;
        private bool _captured;

        /// <summary>Creates the fog toggle.</summary>
        public DisableFog()
        {
            Name = "Disable Fog";
            Description = "Turns off the active scene's fog on this client only, and restores it when turned off.";
        }

        /// <summary>Captures the scene's fog and turns it off.</summary>
        protected override void OnEnable() => Apply();

        /// <summary>Restores the fog captured for the active scene.</summary>
        protected override void OnDisable() => Restore();

        /// <summary>Restores the scene's fog when the carrier is disposed.</summary>
        public void Dispose()
        {
            if (Enabled) Restore();
        }

        /// <summary>A newly loaded scene brings its own fog, which is captured and turned off again.</summary>
        public override void OnTick() => Apply();

        private void Apply()
        {
            Scene scene = SceneManager.GetActiveScene();
            if (!_captured || _capturedScene != scene)
            {
                _capturedScene = scene;
                _capturedFog = RenderSettings.fog;
                _captured = true;
            }

            if (RenderSettings.fog)
                RenderSettings.fog = false;
        }

        private void Restore()
        {
            // A scene loaded since the capture keeps its own setting; only the captured scene gets
            // its fog back.
            if (_captured && _capturedScene == SceneManager.GetActiveScene())
                RenderSettings.fog = _capturedFog;
            _captured = false;
        }
    }
}
