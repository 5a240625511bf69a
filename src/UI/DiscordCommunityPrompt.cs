/*
 * Shows a one-time modal invite to the community server, drawn with IMGUI on every Render call and
 * held back while the first-time tutorial is pending. Either button hides it for the rest of the
 * session and writes a marker file so later launches skip it, and Join also opens the invite link.
 * The marker check runs lazily, once, after AppDataPaths.MigrateFileToDirectory is called for the
 * marker name, and the result is cached in a nullable flag that Dismiss also sets.
 */
using System;
using System.IO;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.UI
{
    internal static class DiscordCommunityPrompt
    {
        private const string InviteUrl = "https://discord.gg/exampleinvite";
        private const string StateFolderName = "State";
        /// <summary>
        /// Set on dismissal, and hides the prompt for the rest of the process even if the marker
        /// file could not be written.
        /// </summary>
        private static bool _dismissedThisSession;
        /// <summary>
        /// Null until the first check, then fixed for the session, so the file is checked at most
        /// once.
        /// </summary>
        private static bool? _dismissedPersisted;
        /// <summary>
        /// Built once by EnsureStyles from the active GUI.skin, and a null title style means none
        /// are built yet.
        /// </summary>
        private static GUIStyle _titleStyle;
        private static GUIStyle _bodyStyle;
        private static GUIStyle _buttonStyle;

        private static string StatePath => AppDataPaths.FilePath(StateFolderName, "discord_prompt_seen");
        /// <summary>
        /// &amp;&amp; short-circuits, so while the tutorial is pending the marker file is not
        /// touched.
        /// </summary>
        private static bool ShouldRender => !_dismissedThisSession && !FirstTimeTutorial.IsPending && !IsDismissedPersisted();

        internal static void OpenInvite()
        {
            Application.OpenURL(InviteUrl);
        }

        public static void Render()
        {
            // When hidden, nothing is drawn and no event is used, so other GUI still gets its
            // input.
            if (!ShouldRender) return;

            EnsureStyles();

            // Example: Screen.width 1920 gives min(420, max(280, 1884)) = 420; Screen.width 300
            // gives 280, which leaves x = (300 - 280) / 2 = 10.
            var width = Mathf.Min(420f, Mathf.Max(280f, Screen.width - 36f));
            const float height = 168f;
            // Top edge sits at 18% of screen height but never closer than 24 px, so at 1080 high
            // it is 194.4.
            var rect = new Rect((Screen.width - width) * 0.5f, Mathf.Max(24f, Screen.height * 0.18f), width, height);

            // Draw order matters, because each Theme.Fill paints over the earlier ones: dimmed
            // screen, then panel, accent strip and outline.
            Theme.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.42f));
            Theme.Fill(rect, new Color(0.035f, 0.035f, 0.04f, 0.96f));
            Theme.Fill(new Rect(rect.x, rect.y, 4f, rect.height), MenuConfig.AccentColor);
            DrawOutline(rect, new Color(1f, 1f, 1f, 0.14f), 1f);

            GUI.Label(new Rect(rect.x + 20f, rect.y + 18f, rect.width - 40f, 28f), "Join the TelvaRen Discord?", _titleStyle);
            GUI.Label(new Rect(rect.x + 20f, rect.y + 52f, rect.width - 40f, 46f), "Get updates, support, and community help from the Discord server.", _bodyStyle);

            // Both buttons sit 52 px above the bottom. Not Now spans width-114 to width-20 and
            // Join spans width-220 to width-124, which leaves a 10 px gap.
            var joinRect = new Rect(rect.x + rect.width - 220f, rect.yMax - 52f, 96f, 32f);
            var notNowRect = new Rect(rect.x + rect.width - 114f, rect.yMax - 52f, 94f, 32f);
            if (GUI.Button(joinRect, "Join", _buttonStyle))
            {
                Dismiss();
                OpenInvite();
                // Using the event stops controls drawn later in this pass from reacting to the
                // same click.
                Event.current.Use();
            }
            if (GUI.Button(notNowRect, "Not Now", _buttonStyle))
            {
                Dismiss();
                Event.current.Use();
            }
        }

        private static void Dismiss()
        {
            // The in-memory flags are set before the write, so a failed write only loses the
            // dismissal for later launches. The failure is logged, not thrown.
            _dismissedThisSession = true;
            _dismissedPersisted = true;
            try
            {
                Directory.CreateDirectory(AppDataPaths.DirectoryPath(StateFolderName));
                // Only the file's existence is checked later, never its content.
                File.WriteAllText(StatePath, "1");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Discord Prompt] Failed to persist dismissal: " + ex.Message);
            }
        }

        private static bool IsDismissedPersisted()
        {
            if (_dismissedPersisted.HasValue) return _dismissedPersisted.Value;

            try
            {
                AppDataPaths.MigrateFileToDirectory("discord_prompt_seen", StateFolderName);
                _dismissedPersisted = File.Exists(StatePath);
            }
            catch
            {
                // Any exception from the migration or the check counts as not dismissed, so the
                // prompt shows rather than breaking the GUI pass.
                _dismissedPersisted = false;
            }

            return _dismissedPersisted.Value;
        }

        private static void EnsureStyles()
        {
            if (_titleStyle != null) return;

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white },
                clipping = TextClipping.Clip
            };
            _bodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) },
                wordWrap = true
            };
            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold
            };
        }

        /// <summary>
        /// Draws the top, bottom, left and right strips inside the rect, so the outline does not
        /// grow the box, and each corner pixel is painted twice.
        /// </summary>
        private static void DrawOutline(Rect rect, Color color, float thickness)
        {
            Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }
    }
}
