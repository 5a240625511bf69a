/*
 * Attaches a component to each pause-menu player row that chooses the row's avatar image and
 * restores the row's original image state when torn down. Bind creates or reuses the component,
 * captures the image's original sprite, enabled flag and scale on first use, and resets state when
 * the row's player changes. Refresh runs at most once every three seconds: it re-reads the
 * player's platform family and user ID, shows a platform icon or the placeholder, then loads a
 * Steam avatar or asks the current platform for the avatar asynchronously. A static set of bound
 * rows lets DisposeAll release every sprite and restore each image. The file also holds list
 * sizing and scrolling math, a player snapshot component and a fixed row layout.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Portningsbolaget;
using Portningsbolaget.Platforms;
using UnityEngine;
using UnityEngine.UI;

namespace TelvaRen.Patches.Misc
{
    using Player = Photon.Realtime.Player;
    /// <summary>Portrait ownership and decoded-source selection for one pause-menu row.
    /// The row stays portrait-ready, and native Steam remains authoritative for Steam peers.</summary>
    internal sealed class PauseMenuPlayerAvatar : MonoBehaviour
    {
        /// <summary>
        /// Every bound row component; Bind adds to it, OnDestroy removes from it, and DisposeAll
        /// walks it and then clears it.
        /// </summary>
        private static readonly HashSet<PauseMenuPlayerAvatar> Rows = new HashSet<PauseMenuPlayerAvatar>();
        /// <summary>
        /// Private PlayerUI fields found by reflection; either can be null if not found, which is
        /// why DisposeAll writes to them through a null check.
        /// </summary>
        private static readonly FieldInfo NativeLoaded = typeof(PlayerUI).GetField("loadedSprite", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo NativeLoading = typeof(PlayerUI).GetField("loadingSprite", BindingFlags.Instance | BindingFlags.NonPublic);
        private const float RetrySeconds = 3f;
        private string _identity, _family;
        private Image _image;
        private float _nextAttempt;
        private bool _originalEnabled;
        private Vector3 _originalScale;
        private bool _ownsTexture, _portraitFlip, _released;
        private Sprite _placeholder, _sprite;
        private Player _player;
        private int _request;
        private Texture2D _texture;
        private void OnDestroy() { Release(); Rows.Remove(this); }
        public static void Bind(AudioLevelSlider row, Player player)
        {
            if (!row || !row.m_PlayerUI || !row.m_PlayerUI.playerAvatar) return;
            // Reuses an existing component so repeated binds of the same row never stack
            // components.
            var state = row.m_PlayerUI.GetComponent<PauseMenuPlayerAvatar>() ?? row.m_PlayerUI.gameObject.AddComponent<PauseMenuPlayerAvatar>();
            // Originals are captured only on the first bind, so later binds cannot overwrite them
            // with a sprite or scale this component set.
            if (!state._image)
            {
                state._image = row.m_PlayerUI.playerAvatar; state._placeholder = state._image.sprite;
                // Sprites named with this prefix are ones SetPortrait created, so one left on the
                // image is not kept as the placeholder.
                if (state._placeholder && state._placeholder.name.StartsWith("TelvaRen_", StringComparison.Ordinal)) state._placeholder = null;
                state._originalEnabled = state._image.enabled; state._originalScale = state._image.rectTransform.localScale;
                state._image.sprite = state._placeholder;
            }
            Rows.Add(state);
            // Same player: the current portrait and retry timer are kept.
            if (state._player == player) return;
            // New player: Release bumps _request so pending avatar callbacks are dropped, and a
            // zero _nextAttempt makes the next Refresh run at once.
            state.Release(); state._released = false; state._player = player; state._family = state._identity = null; state._nextAttempt = 0f;
        }
        internal bool HasPortrait => _sprite;
        internal void Refresh()
        {
            if (_released || _player == null || !isActiveAndEnabled || !_image) return;
            // Between attempts the only work is re-enabling an image that has a sprite but was
            // switched off.
            if (Time.unscaledTime < _nextAttempt) { if (!_image.enabled && _image.sprite) _image.enabled = true; return; }
            _nextAttempt = Time.unscaledTime + RetrySeconds;
            string family = _player.CustomProperties?["PlatformFamily"]?.ToString(), identity = _player.CustomProperties?["UserID"]?.ToString();
            // A changed family or user ID drops the portrait and bumps _request so callbacks for
            // the old identity are ignored.
            if (_family != family || _identity != identity) { ReleasePortrait(); _family = family; _identity = identity; _request++; }
            // An existing portrait is re-applied with its flip on every attempt, so the image
            // keeps that sprite and orientation.
            if (_sprite) { Apply(_sprite, _portraitFlip); return; }
            ulong steamId = 0;
            // When the user ID is not a positive number, a Steam ID is looked up from the stored
            // record for this player instead.
            if (OwnsSteamAvatar && (!ulong.TryParse(identity, out steamId) || steamId == 0)) steamId = Features.Player.RecentPlayersStore.TryGetSteamId(_player);
            var icon = Features.Player.PlayerPlatformIcons.GetSprite(Features.Player.PlayerPlatform.Detect(family, steamId != 0));
            // The icon, or else the placeholder, is shown first so the row has an image while the
            // real portrait loads.
            if (icon) Apply(icon, false); else if (_placeholder) Apply(_placeholder, false);
            // The Steam path always returns here, so the platform request below is never made for
            // a player in this branch; the texture is marked not owned, so ReleasePortrait will
            // not destroy it.
            if (OwnsSteamAvatar) { if (steamId == 0) return; Texture2D steamAvatar = Features.Player.PlayerDirectory.LoadSteamAvatarFromCacheOrSteam(steamId); if (steamAvatar) SetPortrait(steamAvatar, false, false); return; }
            // Never ask the current platform for another peer's PSN/XBL/SessionManager account.
            var platform = PlatformManager.Platform;
            // The request is made only when the player's family parses and equals the local
            // platform's family and the user ID is a positive number.
            if (platform == null || !Enum.TryParse<PlatformUtility.PlatformFamily>(family, out var parsedFamily) || parsedFamily != platform.PlatformFamily || !ulong.TryParse(identity, out ulong platformId) || platformId == 0) return;
            int request = ++_request;
            // The callback checks the captured token: if Refresh took 5 and a later Bind or
            // identity change made _request 6, the result is discarded. It also rechecks the live
            // identity. Platform textures are shown flipped.
            platform.GetAvatarAsync(platformId, texture => { if (!this || _released || request != _request || !texture || !_image || _player.CustomProperties?["PlatformFamily"]?.ToString() != family || _player.CustomProperties?["UserID"]?.ToString() != identity) return; SetPortrait(texture, false, true); });
        }
        private void SetPortrait(Texture2D texture, bool ownsTexture, bool flip)
        {
            ReleasePortrait(); _texture = texture; _ownsTexture = ownsTexture; _portraitFlip = flip;
            // The sprite spans the whole texture with a centered pivot.
            _sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f)); _sprite.name = "TelvaRen_PauseAvatar_" + _player.UserId;
            Apply(_sprite, flip);
        }
        private void Apply(Sprite sprite, bool flip)
        {
            _image.sprite = sprite; _image.overrideSprite = null; _image.type = Image.Type.Simple; _image.preserveAspect = true; _image.color = Color.white; _image.enabled = true;
            // Flip is done with a negative Y scale; taking the absolute value first keeps it
            // repeatable, so -1 with flip false becomes 1 again.
            Vector3 scale = _image.rectTransform.localScale; scale.y = Mathf.Abs(scale.y) * (flip ? -1f : 1f); _image.rectTransform.localScale = scale;
        }
        private void ReleasePortrait()
        {
            // The placeholder is put back only if this portrait is what the image currently shows.
            if (_image && _sprite && _image.sprite == _sprite) _image.sprite = _placeholder;
            // The texture is destroyed only when ownsTexture was set; both SetPortrait callers
            // pass false.
            if (_sprite) Destroy(_sprite); if (_texture && _ownsTexture) Destroy(_texture); _sprite = null; _texture = null; _ownsTexture = false;
        }
        private void Release() { _request++; ReleasePortrait(); if (_image) _image.sprite = _placeholder; }
        internal static void DisposeAll()
        {
            // Iterates a copy so the set can change during the loop; it is cleared afterwards.
            foreach (var row in new List<PauseMenuPlayerAvatar>(Rows))
            {
                // Setting _released first makes any later Refresh or pending callback return
                // without touching the image.
                if (!row) continue; row._released = true; row.Release();
                // Sets both native PlayerUI fields to false, each only if reflection found it.
                var ui = row.GetComponent<PlayerUI>(); if (ui) { NativeLoaded?.SetValue(ui, false); NativeLoading?.SetValue(ui, false); }
                // Restores the enabled flag and scale captured on first bind, undoing any flip.
                if (row._image) { row._image.enabled = row._originalEnabled; row._image.rectTransform.localScale = row._originalScale; }
                Destroy(row);
            }
            Rows.Clear();
        }
        /// <summary>
        /// True only when the local platform is Steam and the player's family allows a Steam
        /// identity.
        /// </summary>
        private bool OwnsSteamAvatar => _player != null && PlatformManager.Platform is SteamRuntimeManager && Features.Player.PlayerPlatform.AllowsSteamIdentity(_player.CustomProperties?["PlatformFamily"]);
    }

    internal static class PauseMenuPlayerListGeometry
    {
        public const int MaxVisiblePlayers = 12;
        public const float RowHeight = 56f, RowGap = 4f, Padding = 6f, PreferredWidth = 400f;
        /// <summary>
        /// Two paddings plus rows plus the gaps between them: 3 rows give 12 + 168 + 8 = 188; zero
        /// or negative counts give 12.
        /// </summary>
        public static float ContentHeight(int count) => Padding * 2f + Mathf.Max(0, count) * RowHeight + Mathf.Max(0, count - 1) * RowGap;
        /// <summary>
        /// Never scales up past 1, and sizes for at most 12 rows: width 300, height 500 and 20
        /// players give min(1, 0.75, 500/728) ≈ 0.687.
        /// </summary>
        public static float FitScale(float width, float availableHeight, int count) => Mathf.Min(1f, width / PreferredWidth, availableHeight / ContentHeight(Math.Min(MaxVisiblePlayers, count)));
        public static Rect Viewport(Rect safeArea, Rect preferred)
        {
            // Margin is 4% of the safe width capped at 24; for a 1000-wide safe area, margin 24,
            // width 952, and the preferred width is clamped to 320..952.
            float margin = Mathf.Min(24f, safeArea.width * .04f), width = Mathf.Max(1f, safeArea.width - margin * 2f), maxWidth = Mathf.Clamp(preferred.width, Mathf.Min(320f, width), width);
            // The list starts 18% down the safe area and stops above a bottom margin of 8% of its
            // height, capped at 48.
            float left = Mathf.Clamp(preferred.xMin, safeArea.xMin + margin, safeArea.xMax - margin - maxWidth), top = safeArea.yMin + safeArea.height * .18f, bottom = safeArea.yMax - Mathf.Min(48f, safeArea.height * .08f);
            return new Rect(left, top, maxWidth, Mathf.Max(1f, bottom - top));
        }
        public static float Reveal(float offset, float rowTop, float rowBottom, float viewportHeight, float contentHeight)
        {
            // Moves the offset just enough to show the row: offset 0, viewport 200 and a row at
            // 180..236 give 36; the result is clamped to the scrollable range.
            if (rowTop < offset) offset = rowTop; else if (rowBottom > offset + viewportHeight) offset = rowBottom - viewportHeight;
            return Mathf.Clamp(offset, 0f, Mathf.Max(0f, contentHeight - viewportHeight));
        }
    }

    internal sealed class PauseMenuPlayerRowBinding : MonoBehaviour
    {
        private string _nickname = string.Empty;
        private bool _isMaster, _isLocal, _remembered;
        private Player _player;
        internal PauseMenuPlayerListState LayoutOwner;
        public void Remember(Player player)
        {
            _player = player;
            _nickname = player?.NickName ?? string.Empty; _isMaster = player?.IsMasterClient ?? false; _isLocal = player?.IsLocal ?? false; _remembered = true;
        }
        /// <summary>
        /// True only for the same player object whose nickname, master-client and local flags are
        /// unchanged since Remember.
        /// </summary>
        public bool Matches(Player player) => player != null && _player == player && string.Equals(_nickname, player.NickName ?? string.Empty, StringComparison.Ordinal) && _isMaster == player.IsMasterClient && _isLocal == player.IsLocal;
        /// <summary>
        /// True when Remember was never called or was called with a non-null player.
        /// </summary>
        public bool NeedsInactiveRelease => !_remembered || _player != null;
    }

    /// <summary>Deterministic interior arrangement for each native row.</summary>
    internal readonly struct PauseMenuPlayerRowGeometry
    {
        public readonly Rect Avatar, Name, Crown, Icon, Slider, Percent, Kick, Decrease, Increase;
        public PauseMenuPlayerRowGeometry(float width, bool local, bool master)
        {
            // Use the row's genuinely empty wide space: account/relationship icon and waveform
            // on the lower left, readable name at top and kick affordance at top-right.
            Avatar = new Rect(8f, 8f, 40f, 40f);
            float identityY = local ? 17f : 5f;
            Crown = new Rect(56f, identityY + 3f, 18f, 18f);
            // Master rows shift the name right so it clears the crown at 56..74.
            float nameX = master ? 78f : 56f;
            // The 40-pixel right reserve leaves room for the kick button at width-32..width-8.
            Name = new Rect(nameX, identityY, width - nameX - 40f, 24f);
            Icon = new Rect(56f, 34f, 16f, 16f);
            Decrease = new Rect(76f, 34f, 16f, 16f);
            // For width 400 the slider spans 98..308, between the decrease button ending at 92 and
            // the increase button starting at 314.
            Slider = new Rect(98f, 32f, width - 190f, 18f);
            Increase = new Rect(width - 86f, 34f, 16f, 16f);
            Percent = new Rect(width - 64f, 31f, 56f, 22f);
            Kick = new Rect(width - 32f, 5f, 24f, 24f);
        }
    }
}
