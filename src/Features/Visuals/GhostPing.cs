/*
 * Switches the shared ghost-ping flag in PingVisualRuntime on and off, and during the GUI repaint
 * pass draws a text label over each active ping whose sender is dead or downed. The pings come
 * from PingVisualRuntime.GetActivePings, which rescans the scene at most twice a second. Each
 * label's text comes from GetPingTag, and pings without a tag get no label. Every label is drawn
 * twice: a dark copy offset by one pixel sits under light-blue text, using styles that are built
 * on the first repaint.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;

namespace TelvaRen.Features.Visuals
{
    public class GhostPing : Core.Feature
    {
        /// <summary>
        /// Both stay null until EnsureStyles runs from inside OnRender, where GUI.skin is available
        /// to copy from.
        /// </summary>
        private GUIStyle _style, _shadowStyle;

        public GhostPing()
        {
            Name = "Ghost Ping";
            Description = "Allows pinging while downed or dead, keeps received pings visible through terrain, and tags those pings so they are not mistaken for a live scout's.";
        }

        /// <summary>
        /// Only the flag is set here; the PingVisualRuntime setter also attaches or detaches scene
        /// handlers, and on disable it drops the ping cooldowns.
        /// </summary>
        protected override void OnEnable() => PingVisualRuntime.GhostPing = true;
        protected override void OnDisable() => PingVisualRuntime.GhostPing = false;

        public override void OnRender()
        {
            // Layout and input events are skipped so the labels are drawn once per frame.
            if (Event.current.type != EventType.Repaint) return;
            Camera camera = Camera.main;
            if (!camera) return;
            EnsureStyles();

            var pings = PingVisualRuntime.GetActivePings();
            for (int i = 0; i < pings.Count; i++)
            {
                PointPing ping = pings[i];
                if (!ping) continue;
                string tag = PingVisualRuntime.GetPingTag(ping);
                if (string.IsNullOrEmpty(tag)) continue;

                // The anchor is lifted 0.25 units above the ping. A z at or below zero means the
                // point is behind the camera and would otherwise project mirrored onto the screen.
                Vector3 screen = camera.WorldToScreenPoint(ping.transform.position + Vector3.up * 0.25f);
                if (screen.z <= 0f) continue;
                // Screen y points up and GUI y points down, so y is flipped. For example, a ping
                // at screen (640, 300) on a 720-pixel-high screen gives a 100x20 box at (590,
                // 370), centred across the point and sitting above it.
                Rect rect = new Rect(screen.x - 50f, Screen.height - screen.y - 50f, 100f, 20f);
                // The shadow is drawn first, one pixel down and right, so the coloured text lands
                // on top of it.
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), tag, _shadowStyle);
                GUI.Label(rect, tag, _style);
            }
        }

        private void EnsureStyles()
        {
            // Both styles are created together, so checking one of them is enough.
            if (_style != null) return;
            _style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.68f, 0.87f, 1f, 1f) }
            };
            // The shadow copies the main style, so it matches the font, size and alignment and
            // differs only in colour.
            _shadowStyle = new GUIStyle(_style)
            {
                normal = { textColor = new Color(0f, 0f, 0f, 0.92f) }
            };
        }
    }
}
