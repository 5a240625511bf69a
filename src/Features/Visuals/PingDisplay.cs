using System.Collections.Generic;
using System.Globalization;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals
{
    /// <summary>
    /// Writes the distance from the camera above every ping marker.
    /// </summary>
    public sealed class PingDistanceDisplay : Feature
    {
        private GUIStyle _style, _shadowStyle;

        public PingDistanceDisplay()
        {
            Name = "Ping Distance";
            Description = "Shows how far away each ping is, in meters, above its marker.";
        }

        protected override void OnEnable() => PingVisualRuntime.ShowDistance = true;
        protected override void OnDisable() => PingVisualRuntime.ShowDistance = false;

        public override void OnRender()
        {
            // Labels are drawn on Repaint only, as GhostPing draws its tags.
            if (Event.current.type != EventType.Repaint) return;
            Camera camera = Camera.main;
            if (!camera) return;
            EnsureStyles();

            IReadOnlyList<PointPing> pings = PingVisualRuntime.GetActivePings();
            for (int i = 0; i < pings.Count; i++)
            {
                PointPing ping = pings[i];
                if (!ping) continue;
                Vector3 screen = camera.WorldToScreenPoint(ping.transform.position + Vector3.up * 0.25f);
                if (screen.z <= 0f) continue;
                float distance = Vector3.Distance(camera.transform.position, ping.transform.position);
                string text = Mathf.RoundToInt(distance).ToString(CultureInfo.InvariantCulture) + " m";
                // Drawn just below GhostPing's tag, so both fit above one marker.
                Rect rect = new Rect(screen.x - 50f, Screen.height - screen.y - 30f, 100f, 20f);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, _shadowStyle);
                GUI.Label(rect, text, _style);
            }
        }

        private void EnsureStyles()
        {
            if (_style != null) return;
            _style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
            _shadowStyle = new GUIStyle(_style)
            {
                normal = { textColor = new Color(0f, 0f, 0f, 0.92f) }
            };
        }
    }

    /// <summary>
    /// Scales every ping marker by PingVisualRuntime.ScaleMultiplier. Each marker's own scale is
    /// captured when it is first seen and restored when the multiplier goes back to 1.
    /// </summary>
    public sealed class PingPointScale : NumberFeature
    {
        private readonly Dictionary<PointPing, Vector3> _originalScales = new();
        private float _nextDiscoveryAt;

        public PingPointScale()
        {
            Name = "Ping Point Scale";
            Description = "Makes ping markers larger or smaller on this client.";
            Min = 0.25f; Max = 4f; Step = 0.25f; Decimals = 2; Unit = "x"; Value = 1f;
        }

        /// <summary>Markers appear at any time, so the scale is kept up while the row is off.</summary>
        public override bool TickWhenDisabled => true;

        protected override void OnValueChanged(float newValue)
        {
            PingVisualRuntime.ScaleMultiplier = NumericValue.Clamp(newValue, Min, Max, 1f);
            _nextDiscoveryAt = 0f;
        }

        public override void OnTick()
        {
            // Nothing is scaled at 1, and nothing is left to restore once the markers are known.
            bool scaled = !Mathf.Approximately(PingVisualRuntime.ScaleMultiplier, 1f);
            if ((!scaled && _originalScales.Count == 0) || Time.unscaledTime < _nextDiscoveryAt) return;
            _nextDiscoveryAt = Time.unscaledTime + 0.25f;

            if (!scaled)
            {
                foreach (KeyValuePair<PointPing, Vector3> pair in _originalScales)
                    if (pair.Key) pair.Key.transform.localScale = pair.Value;
                _originalScales.Clear();
                return;
            }

            foreach (PointPing ping in Object.FindObjectsByType<PointPing>(FindObjectsSortMode.None))
            {
                if (!ping) continue;
                if (!_originalScales.TryGetValue(ping, out Vector3 original))
                    _originalScales[ping] = original = ping.transform.localScale;
                ping.transform.localScale = original * PingVisualRuntime.ScaleMultiplier;
            }

            // Markers the game removed are forgotten.
            foreach (PointPing ping in new List<PointPing>(_originalScales.Keys))
                if (!ping) _originalScales.Remove(ping);
        }
    }
}
