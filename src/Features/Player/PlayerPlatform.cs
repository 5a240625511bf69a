/*
 * Maps a platform family value from player data to a PlayerPlatformKind, and each kind to a
 * display label and an icon name. PlayerPlatformIcons loads that icon as a PNG from the assembly's
 * embedded resources, caches one texture and one sprite per kind, and frees both in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TelvaRen.Features.Player
{
    internal static class PlayerPlatform
    {
        public const string Key = "PlatformFamily";
        /// <summary>
        /// The value is converted with invariant culture, trimmed and lowercased, so it accepts
        /// either a name or a numeric code. Example: "Windows " or the integer 1 gives PC, or Steam
        /// when hasSteamIdentity is true. A blank value gives Steam or Unknown depending on that
        /// flag. An unrecognized value gives Unknown even with a Steam identity.
        /// </summary>
        public static PlayerPlatformKind Detect(object family, bool hasSteamIdentity = false)
        {
            string text = Convert.ToString(family, CultureInfo.InvariantCulture)?.Trim();
            if (string.IsNullOrEmpty(text))
                return hasSteamIdentity ? PlayerPlatformKind.Steam : PlayerPlatformKind.Unknown;

            switch (text.ToLowerInvariant())
            {
                case "windows":
                case "1":
                    return hasSteamIdentity ? PlayerPlatformKind.Steam : PlayerPlatformKind.PC;
                case "osx":
                case "2":
                    return PlayerPlatformKind.Mac;
                case "android":
                case "4":
                    return PlayerPlatformKind.Android;
                case "ios":
                case "8":
                    return PlayerPlatformKind.IOS;
                case "16":
                case "switch":
                    return PlayerPlatformKind.NintendoSwitch;
                case "32":
                case "playstation":
                    return PlayerPlatformKind.PlayStation;
                case "64":
                case "xbox":
                    return PlayerPlatformKind.Xbox;
                default:
                    return PlayerPlatformKind.Unknown;
            }
        }

        /// <summary>
        /// A blank family returns true. Otherwise the kind is detected without the Steam identity
        /// flag, and only PC or Mac return true. Example: "2" maps to Mac and returns true;
        /// "android" returns false.
        /// </summary>
        public static bool AllowsSteamIdentity(object family)
        {
            string text = Convert.ToString(family, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
                return true;
            PlayerPlatformKind kind = Detect(family);
            return kind == PlayerPlatformKind.PC || kind == PlayerPlatformKind.Mac;
        }

        public static string Label(PlayerPlatformKind kind)
        {
            switch (kind)
            {
                case PlayerPlatformKind.Steam: return "Steam / PC";
                case PlayerPlatformKind.PC: return "PC";
                case PlayerPlatformKind.Mac: return "macOS";
                case PlayerPlatformKind.Xbox: return "Xbox";
                case PlayerPlatformKind.PlayStation: return "PlayStation";
                case PlayerPlatformKind.NintendoSwitch: return "Nintendo Switch";
                case PlayerPlatformKind.Android: return "Android";
                case PlayerPlatformKind.IOS: return "iOS";
                default: return "Unknown platform";
            }
        }

        /// <summary>
        /// Mac and IOS share one icon. The returned name becomes part of the embedded resource name
        /// built in Get.
        /// </summary>
        public static string IconName(PlayerPlatformKind kind)
        {
            switch (kind)
            {
                case PlayerPlatformKind.Steam: return "steam";
                case PlayerPlatformKind.PC: return "windows";
                case PlayerPlatformKind.Xbox: return "xbox";
                case PlayerPlatformKind.PlayStation: return "playstation";
                case PlayerPlatformKind.NintendoSwitch: return "nintendo-switch";
                case PlayerPlatformKind.Android: return "android2";
                case PlayerPlatformKind.Mac:
                case PlayerPlatformKind.IOS: return "apple";
                default: return "question-circle";
            }
        }
    }

    /// <summary>
    /// Both caches are plain dictionaries with no locking.
    /// </summary>
    internal static class PlayerPlatformIcons
    {
        private static readonly Dictionary<PlayerPlatformKind, Texture2D> Icons =
            new Dictionary<PlayerPlatformKind, Texture2D>();
        private static readonly Dictionary<PlayerPlatformKind, Sprite> Sprites =
            new Dictionary<PlayerPlatformKind, Sprite>();

        /// <summary>
        /// Unity's object truth test treats a destroyed sprite as missing, so it is rebuilt from
        /// the texture. The sprite covers the whole texture and uses a centered pivot.
        /// </summary>
        public static Sprite GetSprite(PlayerPlatformKind kind)
        {
            if (Sprites.TryGetValue(kind, out Sprite cached) && cached)
                return cached;

            Texture2D texture = Get(kind);
            if (!texture)
                return null;

            cached = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f));
            cached.name = "TelvaRen_Platform_" + kind;
            Sprites[kind] = cached;
            return cached;
        }

        public static Texture2D Get(PlayerPlatformKind kind)
        {
            if (Icons.TryGetValue(kind, out Texture2D cached) && cached)
                return cached;

            // The name has the form "TelvaRen.Platforms.steam.png". A missing resource returns null
            // uncached, so each call looks it up again.
            string resourceName = "TelvaRen.Platforms." + PlayerPlatform.IconName(kind) + ".png";
            using (Stream stream = typeof(PlayerPlatformIcons).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;

                // A read that ends early returns null without caching, so the next call tries
                // again.
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0)
                        return null;
                    offset += read;
                }

                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the decoded image. Passing true makes the texture non-readable once it is
                // loaded.
                Texture2D result = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "TelvaRen_Platform_" + kind,
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                // A failed decode destroys the new texture so it is not left behind, and nothing
                // is cached.
                if (!result.LoadImage(bytes, true))
                {
                    UnityEngine.Object.Destroy(result);
                    return null;
                }

                Icons[kind] = result;
                return result;
            }
        }

        /// <summary>
        /// Sprites are destroyed before the textures they use. Both caches are cleared, so the next
        /// Get or GetSprite loads again from the resources.
        /// </summary>
        public static void Dispose()
        {
            foreach (Sprite sprite in Sprites.Values)
            {
                if (sprite)
                    UnityEngine.Object.Destroy(sprite);
            }
            Sprites.Clear();

            foreach (Texture2D texture in Icons.Values)
            {
                if (texture)
                    UnityEngine.Object.Destroy(texture);
            }
            Icons.Clear();
        }
    }
}
