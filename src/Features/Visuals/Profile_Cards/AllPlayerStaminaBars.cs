/*
 * Draws a small screen-space card above each real player during the Repaint pass of OnRender,
 * showing a "current/max" stamina readout and a bar. OnEnable and OnDisable copy the enabled state
 * into MenuFeatures.AllPlayerStaminaBars and clear the cached camera. Rendering is skipped while
 * MenuFeatures.ProfileCardsOverlay is set. For each character, DrawStaminaBar projects an anchor
 * point, sizes the card by distance, fills the background, writes the text with a one-pixel shadow
 * and hands the bar itself to ProfileCardsOverlay.DrawStaminaBar. Label styles are built lazily on
 * the first draw because they copy GUI.skin.label.
 */
using System.Collections.Generic;
using System.Text;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.Features.Visuals.Profile_Cards
{
    public class AllPlayerStaminaBars : Feature
    {
        /// <summary>
        /// Reused for each card's text, so building the label does not create a new builder per
        /// player per frame.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(16);
        /// <summary>
        /// Cached Camera.main. It is cleared on enable and disable so it is looked up again, and it
        /// is also re-fetched whenever Unity reports it destroyed.
        /// </summary>
        private Camera _camera;
        private GUIStyle _labelStyle;
        private GUIStyle _shadowStyle;

        public AllPlayerStaminaBars()
        {
            Name = "Display Stamina Bars";
            Description = "Adds stamina bars inside player profile cards.";
        }

        public override string KeybindId => "TelvaRen.Features.Visuals.AllPlayerStaminaBars";

        protected override void OnEnable()
        {
            MenuFeatures.AllPlayerStaminaBars = true;
            _camera = null;
        }

        protected override void OnDisable()
        {
            MenuFeatures.AllPlayerStaminaBars = false;
            _camera = null;
        }

        public override void OnRender()
        {
            // Merged mode: stamina is part of the same profile card.
            if (MenuFeatures.ProfileCardsOverlay)
                return;

            // Only the Repaint event draws; other IMGUI events return without work, and a null
            // Event.current is treated as drawable.
            if (Event.current != null && Event.current.type != EventType.Repaint)
                return;

            if (!_camera)
                _camera = Camera.main;
            if (!_camera)
                return;

            EnsureStyles();
            float screenWidth = Screen.width;
            float screenHeight = Screen.height;

            IReadOnlyList<Character> characters = Features.Game.GameActions.GetCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                // Unity's overloaded bool check treats a destroyed character or data object as
                // false, so players whose objects are gone are skipped.
                if (!character || !character.data || !VisualPlayerText.IsRealPlayer(character))
                    continue;

                DrawStaminaBar(_camera, character, screenWidth, screenHeight);
            }
        }

        private void DrawStaminaBar(Camera camera, Character character, float screenWidth, float screenHeight)
        {
            Vector3 anchor = GetAnchor(character);
            Vector3 screenPoint = camera.WorldToScreenPoint(anchor);
            // A non-positive z means the anchor is behind the camera, where the projected x and y
            // are meaningless, so no card is drawn.
            if (screenPoint.z <= 0.0f)
                return;
            // A card whose anchor falls outside the screen is dropped rather than clamped to the
            // edge.
            if (screenPoint.x < 0.0f || screenPoint.x > screenWidth || screenPoint.y < 0.0f || screenPoint.y > screenHeight)
                return;

            float max;
            try
            {
                // The 0.01 floor keeps the clamp range below non-empty. If GetMaxStamina throws, a
                // max of 1 is used so the bar still draws.
                max = Mathf.Max(0.01f, character.GetMaxStamina());
            }
            catch
            {
                max = 1.0f;
            }

            float current = Mathf.Clamp(character.data.currentStamina, 0.0f, max);
            float distance = Vector3.Distance(camera.transform.position, anchor);
            // Width shrinks by 0.18 px per metre from 142 and stays between 78 and 142. For
            // example, at 100 m it is 142 - 18 = 124, and from about 356 m onward it stays at 78.
            float width = Mathf.Clamp(142.0f - distance * 0.18f, 78.0f, 142.0f);
            float x = screenPoint.x - width * 0.5f;
            // Screen y grows upward while GUI y grows downward, so the point is flipped, and
            // subtracting the 34 px height puts the card's bottom edge on the anchor. For example,
            // with a height of 1080 and a screen y of 600, y = 446 and the card spans 446 to 480.
            float y = screenHeight - screenPoint.y - 34.0f;
            Rect card = new Rect(x, y, width, 34.0f);
            Color playerColor = GetPlayerColor(character);

            UI.Theme.Fill(card, new Color(0.035f, 0.036f, 0.04f, 0.86f));
            // A 3 px stripe in the player's color runs down the left edge, followed by a faint 1
            // px highlight along the top.
            UI.Theme.Fill(new Rect(card.x, card.y, 3.0f, card.height), playerColor);
            UI.Theme.Fill(new Rect(card.x, card.y, card.width, 1.0f), new Color(1.0f, 1.0f, 1.0f, 0.14f));

            _sb.Clear();
            // Both values are rounded, so 47.6 of 100 shows as "48/100".
            _sb.Append(Mathf.RoundToInt(current));
            _sb.Append('/');
            _sb.Append(Mathf.RoundToInt(max));
            string statText = _sb.ToString();

            Rect statRect = new Rect(card.x + 8.0f, card.y + 4.0f, card.width - 16.0f, 16.0f);
            // The shadow is drawn first, offset by one pixel down and right, so the white label
            // lands on top of it.
            GUI.Label(new Rect(statRect.x + 1.0f, statRect.y + 1.0f, statRect.width, statRect.height), statText, _shadowStyle);
            GUI.Label(statRect, statText, _labelStyle);
            ProfileCardsOverlay.DrawStaminaBar(character, card, 1f, playerColor, false, null);
        }

        private static Vector3 GetAnchor(Character character)
        {
            if (!character)
                return Vector3.zero;

            // Anchor order: the visual position plus 2.05 m up first, then character.Center plus
            // 0.8 m, and if reading Center throws, the transform position plus 1.8 m.
            if (VisualPlayerText.TryGetVisualPosition(character, out Vector3 visualPosition))
                return visualPosition + Vector3.up * 2.05f;

            try
            {
                return character.Center + Vector3.up * 0.8f;
            }
            catch
            {
                return character.transform.position + Vector3.up * 1.8f;
            }
        }

        private static Color GetPlayerColor(Character character)
        {
            try
            {
                if (character)
                {
                    // Any exception while reading the customization falls through to the theme
                    // accent color.
                    CharacterCustomization customization = character.refs?.customization;
                    if (customization)
                        return customization.PlayerColor;
                }
            }
            catch
            {
                // ignored
            }

            return UI.Theme.Accent;
        }

        private void EnsureStyles()
        {
            // _labelStyle serves as the built flag; both styles are created together, so checking
            // one covers both.
            if (_labelStyle != null)
                return;

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white },
            };

            // The shadow copies the label style and changes only the text color, so font, size,
            // alignment and clipping match exactly.
            _shadowStyle = new GUIStyle(_labelStyle)
            {
                normal = { textColor = new Color(0.0f, 0.0f, 0.0f, 0.95f) },
            };
        }
    }
}
