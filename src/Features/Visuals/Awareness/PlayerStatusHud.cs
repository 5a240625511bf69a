/*
 * Draws a "TEAM STATUS" panel at the top left of the IMGUI overlay. It lists the real players
 * nearest the local character, each with name, distance, dead or downed state, a stamina bar and
 * affliction badges. OnRender gets the list from GetPlayers, which rebuilds it when the local
 * character changes or 0.1 s of unscaled time has passed, and otherwise returns the cached list.
 * Row heights are summed before drawing so the background fits, and rows are then stacked using
 * the same heights. The list cache and the GUI styles persist across frames, and OnDisable drops
 * the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TelvaRen.Core;
using TelvaRen.Features.Game;
using TelvaRen.Features.Settings.HUD___UI;
using TelvaRen.UI;
using UnityEngine;
using Zorro.Core;
using Component = UnityEngine.Component;

namespace TelvaRen.Features.Visuals.Awareness
{
    public class PlayerStatusHud : Feature
    {
        public override string KeybindId => "TelvaRen.Features.Visuals.PlayerStatusHud";

        /// <summary>
        /// Seconds of unscaled time between list rebuilds.
        /// </summary>
        private const float PlayerListRefreshInterval = 0.1f;

        private readonly List<HudPlayer> _players = new();
        private Character _playersForLocal;
        private float _nextPlayerListRefreshAt;
        private GUIStyle _headerStyle;
        private GUIStyle _nameStyle;
        private GUIStyle _metaStyle;
        private GUIStyle _shadowStyle;

        public PlayerStatusHud()
        {
            Name = "Player Status HUD";
            Description = "Draws PlayersInfo-style stamina and affliction bars for nearby players in the game HUD.";
        }

        public override void OnRender()
        {
            Character local = Character.localCharacter;
            if (!local)
                return;

            List<HudPlayer> players = GetPlayers(local);
            if (players.Count == 0)
                return;

            // Every size below multiplies by this clamped scale. At 1.0 the panel is 344 wide, 16
            // from the left and 92 from the top.
            float scale = Mathf.Clamp(PlayerStatusHudSettings.Scale, 0.75f, 1.40f);
            EnsureStyles(scale);

            float padding = 16f * scale;
            float top = 92f * scale;
            RoomInfoHud roomInfoHud = FeatureManager.Current?.Find<RoomInfoHud>();
            // When the room info HUD is present, the panel is moved below it, leaving a 10×scale
            // gap.
            if (roomInfoHud != null)
                top = roomInfoHud.ReserveSpaceBelow(top, 10f * scale);

            float width = 344f * scale;
            float headerHeight = 24f * scale;
            float gap = 8f * scale;
            // Header, one gap, and a gap between each pair of rows. For three players at scale 1
            // that is 24 + 8 + 16 = 48, and the three row heights are added next.
            float height = headerHeight + gap + (Mathf.Max(0, players.Count - 1) * gap);
            foreach (HudPlayer player in players)
                height += GetRowHeight(player, scale);

            Rect rect = new(padding, top, width, height);
            Theme.Fill(rect, new Color(0.02f, 0.022f, 0.026f, 0.50f));
            // The shadow text is drawn first in the same rect so the white header paints over it.
            GUI.Label(new Rect(rect.x + 10f * scale, rect.y, rect.width - 20f * scale, headerHeight), "TEAM STATUS", _shadowStyle);
            GUI.Label(new Rect(rect.x + 10f * scale, rect.y, rect.width - 20f * scale, headerHeight), "TEAM STATUS", _headerStyle);

            // Each row advances y by its height plus one gap, matching the sum used for the
            // background height.
            float y = rect.y + headerHeight + gap;
            foreach (HudPlayer player in players)
            {
                float rowHeight = GetRowHeight(player, scale);
                DrawPlayerRow(new Rect(rect.x, y, rect.width, rowHeight), player, scale);
                y += rowHeight + gap;
            }
        }

        /// <summary>
        /// Clearing the cached owner and refresh time forces a full rebuild on the next render.
        /// </summary>
        protected override void OnDisable()
        {
            _players.Clear();
            _playersForLocal = null;
            _nextPlayerListRefreshAt = 0f;
        }

        private List<HudPlayer> GetPlayers(Character local)
        {
            float now = Time.unscaledTime;
            // Reuses the cached list while the same local character is present and the refresh
            // time has not come.
            if (_playersForLocal == local && now < _nextPlayerListRefreshAt)
                return _players;

            _playersForLocal = local;
            _nextPlayerListRefreshAt = now + PlayerListRefreshInterval;
            _players.Clear();

            Vector3 localCenter = VisualPlayerText.GetVisualCenter(local);
            // While the local player is dead, the distance limit below is ignored and every player
            // is listed.
            bool localDead = local.data && local.data.dead;
            // A negative setting becomes 0, and a limit of 0 means no distance filter.
            float maxDistance = Mathf.Max(0f, PlayerStatusHudSettings.MaxDistance);
            float maxDistanceSq = maxDistance * maxDistance;

            foreach (Character character in GameActions.GetCharacters())
            {
                if (!character || !character.data || !VisualPlayerText.IsRealPlayer(character))
                    continue;

                bool isLocal = ReferenceEquals(character, local);
                if (isLocal && MenuFeatures.PlayerStatusHudExcludeSelf)
                    continue;

                Vector3 center = VisualPlayerText.GetVisualCenter(character);
                // The local player keeps distance 0, which sorts it first and makes BuildMeta show
                // "self".
                float distance = 0f;
                if (!isLocal)
                {
                    float distanceSq = (localCenter - center).sqrMagnitude;
                    if (!localDead && maxDistance > 0f && distanceSq > maxDistanceSq)
                        continue;

                    distance = Mathf.Sqrt(distanceSq);
                }

                _players.Add(new HudPlayer(character, distance, PlayerVitalsRenderer.GetActiveAfflictions(character)));
            }

            // Nearest players come first, and the list is cut to MaxPlayers clamped to 1–20; a
            // setting of 0 still keeps one row.
            _players.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            int maxPlayers = Mathf.Clamp(PlayerStatusHudSettings.MaxPlayers, 1, 20);
            if (_players.Count > maxPlayers)
                _players.RemoveRange(maxPlayers, _players.Count - maxPlayers);
            return _players;
        }

        private void DrawPlayerRow(Rect rect, HudPlayer player, float scale)
        {
            Character character = player.Character;
            // For a destroyed character, nothing is drawn in its row, not even the background.
            if (!character)
                return;

            Color accent = PlayerVitalsRenderer.GetPlayerColor(character, Theme.Accent);
            IReadOnlyList<PlayerVitalsRenderer.AfflictionValue> afflictions = player.Afflictions;
            Theme.Fill(rect, new Color(0.035f, 0.036f, 0.040f, 0.82f));
            // A 3×scale strip in the player's color along the row's left edge.
            Theme.Fill(new Rect(rect.x, rect.y, 3f * scale, rect.height), accent);
            DrawOutline(rect, new Color(1f, 1f, 1f, 0.14f), Mathf.Max(1f, scale));

            string name = VisualPlayerText.GetName(character);
            string meta = BuildMeta(character, player.Distance);
            // The name and meta rects overlap (name up to 62% of the width, meta from 48%); meta
            // is right-aligned so the two usually meet without clashing.
            GUI.Label(new Rect(rect.x + 13f * scale, rect.y + 7f * scale, rect.width * 0.62f, 18f * scale), name, _nameStyle);
            GUI.Label(new Rect(rect.x + rect.width * 0.48f, rect.y + 7f * scale, rect.width * 0.47f, 18f * scale), meta, _metaStyle);

            Rect staminaRect = new(rect.x + 13f * scale, rect.y + 31f * scale, rect.width - 26f * scale, 16f * scale);
            PlayerVitalsRenderer.DrawStaminaBar(staminaRect, character, afflictions, scale, accent, includeCarryWeight: true);

            // Badges fill the space from 8×scale below the stamina bar to 10×scale above the row's
            // bottom.
            Rect afflictionsRect = new(
                rect.x + 13f * scale,
                staminaRect.yMax + 8f * scale,
                rect.width - 26f * scale,
                rect.yMax - staminaRect.yMax - 10f * scale);
            PlayerVitalsRenderer.DrawAfflictionBadges(afflictionsRect, afflictions, scale);
        }

        private static float GetRowHeight(HudPlayer player, float scale)
        {
            // 318×scale is the row width 344×scale minus the 26×scale side padding, so badges wrap
            // the same way as when drawn. They are limited to two rows.
            float badgeHeight = PlayerVitalsRenderer.GetAfflictionBadgeHeight(player.Afflictions, 318f * scale, scale, maxRows: 2);
            return (66f * scale) + badgeHeight;
        }

        private static string BuildMeta(Character character, float distance)
        {
            string state = GetState(character);
            // Distance at or below 0.01 shows "self"; otherwise whole meters, so 12.6 becomes
            // "13m".
            string prefix = distance <= 0.01f
                ? "self"
                : distance.ToString("F0", CultureInfo.InvariantCulture) + "m";
            return string.IsNullOrEmpty(state) ? prefix : prefix + "  |  " + state;
        }

        private static string GetState(Character character)
        {
            // Dead is checked before downed, so a dead player never shows "downed".
            if (!character || !character.data)
                return string.Empty;
            if (character.data.dead)
                return "dead";
            if (character.data.fullyPassedOut)
                return "downed";
            return string.Empty;
        }

        /// <summary>
        /// Four strips laid inside the rect's edges, so the outline does not enlarge the row.
        /// </summary>
        private static void DrawOutline(Rect rect, Color color, float thickness)
        {
            Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        private void EnsureStyles(float scale)
        {
            int headerSize = Mathf.RoundToInt(11f * scale);
            // Styles are rebuilt only when the rounded header size changes. Scale 1.0 gives 11 and
            // 1.04 gives 11.44, which also rounds to 11, so no rebuild happens there.
            if (_headerStyle != null && _headerStyle.fontSize == headerSize)
                return;

            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                fontSize = Mathf.Max(8, headerSize),
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
            _nameStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                fontSize = Mathf.Max(8, Mathf.RoundToInt(12f * scale)),
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
            _metaStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleRight,
                clipping = TextClipping.Clip,
                fontSize = Mathf.Max(7, Mathf.RoundToInt(10f * scale)),
                normal = { textColor = new Color(0.74f, 0.77f, 0.82f, 1f) }
            };
            // Copies the header style and differs only in its near-black text color.
            _shadowStyle = new GUIStyle(_headerStyle)
            {
                normal = { textColor = new Color(0f, 0f, 0f, 0.90f) }
            };
        }

        /// <summary>
        /// Snapshot taken when the list is rebuilt, so distance and afflictions can be up to one
        /// refresh interval old when drawn.
        /// </summary>
        private readonly struct HudPlayer
        {
            public HudPlayer(Character character, float distance, IReadOnlyList<PlayerVitalsRenderer.AfflictionValue> afflictions)
            {
                Character = character;
                this.Distance = distance;
                Afflictions = afflictions;
            }

            public Character Character { get; }

            public float Distance { get; }

            public IReadOnlyList<PlayerVitalsRenderer.AfflictionValue> Afflictions { get; }
        }
    }
}
