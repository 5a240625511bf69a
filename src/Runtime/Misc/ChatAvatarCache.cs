using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace TelvaRen.Runtime.Misc
{
    /// <summary>
    /// Steam avatars for chat rows, one texture per Steam id, owned by this cache until Dispose. An
    /// avatar Steam has not delivered yet is asked for again at most every few seconds.
    /// </summary>
    internal sealed class ChatAvatarCache
    {
        private const float RetrySeconds = 3f;
        private const int MaximumEntries = 64;

        private readonly Dictionary<ulong, Texture2D> _textures = new Dictionary<ulong, Texture2D>();
        private readonly Dictionary<ulong, float> _nextTryAt = new Dictionary<ulong, float>();
        private Texture2D _fallback;

        /// <summary>
        /// The picture shown for system notices: a plain tile in the chat's accent colour.
        /// </summary>
        public Texture2D Fallback()
        {
            if (_fallback)
                return _fallback;
            _fallback = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _fallback.SetPixel(0, 0, new Color(0.35f, 0.78f, 0.62f, 1f));
            _fallback.Apply();
            return _fallback;
        }

        /// <summary>
        /// Null while the avatar is unknown; the caller then draws no picture.
        /// </summary>
        public Texture2D GetTexture(ulong steamId)
        {
            if (steamId == 0UL)
                return null;
            if (_textures.TryGetValue(steamId, out Texture2D cached) && cached)
                return cached;
            if (_nextTryAt.TryGetValue(steamId, out float next) && Time.unscaledTime < next)
                return null;

            _nextTryAt[steamId] = Time.unscaledTime + RetrySeconds;
            Texture2D texture = Load(steamId);
            if (!texture)
                return null;
            if (_textures.Count >= MaximumEntries)
                Dispose();
            _textures[steamId] = texture;
            return texture;
        }

        public void Dispose()
        {
            foreach (Texture2D texture in _textures.Values)
            {
                if (texture)
                    Object.Destroy(texture);
            }
            _textures.Clear();
            _nextTryAt.Clear();
            if (_fallback)
                Object.Destroy(_fallback);
            _fallback = null;
        }

        private static Texture2D Load(ulong steamId)
        {
            try
            {
                // 0 means Steam has no avatar for this user yet.
                int image = SteamFriends.GetMediumFriendAvatar(new CSteamID(steamId));
                if (image == 0 || !SteamUtils.GetImageSize(image, out uint width, out uint height) || width == 0 || height == 0)
                    return null;

                byte[] rgba = new byte[width * height * 4];
                if (!SteamUtils.GetImageRGBA(image, rgba, rgba.Length))
                    return null;

                var texture = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                texture.LoadRawTextureData(rgba);
                texture.Apply();
                return texture;
            }
            catch
            {
                return null;
            }
        }
    }
}
