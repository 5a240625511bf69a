/*
 * Serves the menu rows and side panel for Network/Players and for one subcategory per player,
 * "Network/Players/" plus the actor number. GetPlayers holds a snapshot of
 * PhotonNetwork.PlayerList as SelectedPlayerInfo records and rebuilds it only after _nextRefreshAt
 * has passed; OnRoomChanged and RequestImmediateRefresh zero that timer. The list rows, the detail
 * rows and the side panel all resolve players through Find. The detail page and the side panel
 * also set SelectedPlayer, which TryGetSelectedCharacter and the player action rows read. Steam
 * avatars are decoded once per Steam ID into a static texture cache that Dispose destroys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Steamworks;
using TelvaRen.Core;
using TelvaRen.Features.Player.PlayerActions;
using TelvaRen.Runtime.Player;
using UnityEngine;

namespace TelvaRen.Features.Player;

/// <summary>
/// Network > Players: one row per live player of the current room, sorted by SortPlayerList, and
/// the selected player's actions and side panel. The list is rebuilt at most once a second unless
/// a room event asks for it sooner.
/// </summary>
public class PlayerDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider, IDisposable
{
    private const string PlayersCategory = "Network/Players";
    /// <summary>
    /// The text after this prefix is the player's Id, which is the actor number as text, for
    /// example "Network/Players/4".
    /// </summary>
    private const string PlayerCategoryPrefix = "Network/Players/";
    private const float RefreshSeconds = 1f;
    /// <summary>
    /// Shared by every instance. The textures are created here and destroyed only by Dispose.
    /// </summary>
    private static readonly Dictionary<ulong, Texture2D> AvatarCache = new();
    /// <summary>
    /// Replaced as a whole on each refresh, never changed in place, so a list already handed out
    /// stays the same.
    /// </summary>
    private static List<SelectedPlayerInfo> _players = new();
    /// <summary>
    /// A value of 0 lies below any unscaledTime, so the next GetPlayers call rebuilds.
    /// </summary>
    private static float _nextRefreshAt;

    /// <summary>
    /// The live player whose rows or panel were built last; null when none is chosen.
    /// </summary>
    public static SelectedPlayerInfo SelectedPlayer { get; private set; }

    public PlayerDirectory()
    {
        Name = "Player Directory";
        Description = "Builds live player rows for the Network menu.";
        // Spectate is one shared row shown on every player's page; it is registered once as a
        // provider without rows of its own, so the manager ticks it (and Free Cam can find it).
        var manager = FeatureManager.Current;
        // Registers the shared spectate instance only once, even if several directories are
        // constructed, and only when a manager exists.
        if (manager != null && manager.Find<PlayerSpectate>() == null)
            manager.Register(PlayerSpectate.Instance, PlayersCategory);
    }

    /// <summary>
    /// A snapshot taken at refresh time. Id and ActorText hold the same actor-number string, and
    /// SteamId is 0 when unknown.
    /// </summary>
    public sealed class SelectedPlayerInfo
    {
        public string Id;
        public string DisplayName;
        public string ActorText;
        public ulong SteamId;
        public string PhotonUserId;
        public string RoomName;
        public string Region;
        public string ModFlags;
        public bool IsLocal;
        public bool IsMaster;
        public Character Character;
    }

    public void Dispose()
    {
        // Unity's bool check skips textures that were already destroyed elsewhere.
        foreach (var texture in AvatarCache.Values)
            if (texture)
                UnityEngine.Object.Destroy(texture);

        AvatarCache.Clear();
    }

    /// <summary>
    /// A new room has other players: the list, the selection and the cached avatars start over.
    /// </summary>
    public static void OnRoomChanged()
    {
        // Dropping the selection here keeps the next page from acting on a player from the
        // previous room.
        _players = new List<SelectedPlayerInfo>();
        SelectedPlayer = null;
        RequestImmediateRefresh();
    }

    public static void RequestImmediateRefresh() => _nextRefreshAt = 0f;

    public static bool TryGetSelectedCharacter(out Character character)
    {
        character = null;
        var selected = SelectedPlayer;
        if (selected == null)
            return false;

        // Looks up the live character by actor number first. If the text does not parse or the
        // number is not positive, that lookup is skipped.
        if (int.TryParse(selected.ActorText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var actor) && actor > 0)
            PlayerHandler.TryGetCharacter(actor, out character);
        // Falls back to the character captured when the snapshot was built.
        if (!character)
            character = selected.Character;
        // A destroyed Unity object is false under the implicit bool but not equal to C# null.
        // Setting it to null makes the return value below false in that case.
        if (!character)
            character = null;
        return character != null;
    }

    /// <summary>
    /// Returns the cached texture for this Steam id, or reads the large avatar from Steam; null
    /// when Steam has no avatar (yet) for it.
    /// </summary>
    public static Texture2D LoadSteamAvatarFromCacheOrSteam(ulong steamId)
    {
        // A Steam ID of 0 means no ID is known for the player, so no Steam call is made.
        if (steamId == 0)
            return null;
        // An entry whose texture has been destroyed is skipped, and the avatar is read from Steam
        // again and overwritten.
        if (AvatarCache.TryGetValue(steamId, out var cached) && cached)
            return cached;

        try
        {
            int image = SteamFriends.GetLargeFriendAvatar(new CSteamID(steamId));
            // A handle of 0 or less, or a zero size, means Steam has no image yet, and nothing is
            // cached, so a later call tries again.
            if (image <= 0 || !SteamUtils.GetImageSize(image, out uint width, out uint height) || width == 0 || height == 0)
                return null;

            // Four bytes per pixel (RGBA). For example, a 2×2 image needs 16 bytes.
            var rgba = new byte[width * height * 4];
            if (!SteamUtils.GetImageRGBA(image, rgba, rgba.Length))
                return null;

            // Steam rows run top to bottom, texture rows bottom to top.
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Flips the image vertically. With height 2, texture row y=0 reads Steam row 1, at
                // byte offset (1*2+x)*4.
                int source = (int)(((height - 1 - y) * width + x) * 4);
                pixels[y * width + x] = new Color32(rgba[source], rgba[source + 1], rgba[source + 2], rgba[source + 3]);
            }

            // No mipmaps, because the image is only drawn at panel size.
            var texture = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false);
            texture.SetPixels(pixels);
            texture.Apply();
            AvatarCache[steamId] = texture;
            return texture;
        }
        catch (Exception exception)
        {
            // Any exception while reading the avatar is logged and becomes a null avatar instead
            // of breaking the panel.
            Plugin.Log?.LogWarning("[Players] Steam avatar unavailable: " + exception.Message);
            return null;
        }
    }

    public IEnumerable<object> GetRows(string category)
    {
        // The list page and each player's page share one provider. Any other category gets no
        // rows.
        if (category == PlayersCategory)
            return BuildPlayerRows();

        if (category != null && category.StartsWith(PlayerCategoryPrefix, StringComparison.Ordinal))
            return BuildPlayerDetailRows(category.Substring(PlayerCategoryPrefix.Length));

        return Array.Empty<object>();
    }

    public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
    {
        panel = null;
        // The mode is read on every call, so a settings change applies the next time the panel is
        // built.
        var mode = PlayerDirectorySettings.InfoPanelMode;
        if (mode == PlayerInfoPanelMode.Disabled)
            return false;

        // GetPanelPlayerId returns null when neither the row nor the category names a player, and
        // Find then returns null, so no panel is shown.
        var player = Find(GetPanelPlayerId(category, selectedRow));
        if (player == null)
            return false;

        // Building the panel also moves the selection, so the player named by the selected row
        // becomes SelectedPlayer.
        SelectedPlayer = player;
        // InfoAndVisual turns on both parts of the panel. Info and Visual each turn on one.
        var showInfo = mode == PlayerInfoPanelMode.Info || mode == PlayerInfoPanelMode.InfoAndVisual;
        var showVisual = mode == PlayerInfoPanelMode.Visual || mode == PlayerInfoPanelMode.InfoAndVisual;
        panel = new MenuSidePanel(
            player.IsLocal ? "YOU" : "PLAYER",
            player.DisplayName,
            BuildInfoRows(player),
            LoadSteamAvatarFromCacheOrSteam(player.SteamId),
            BuildTags(player),
            showInfoPanel: showInfo,
            showPlayerPreview: showVisual);
        return true;
    }

    private static IReadOnlyList<SelectedPlayerInfo> GetPlayers()
    {
        // Within the one-second window, every caller gets the same snapshot.
        if (Time.unscaledTime < _nextRefreshAt)
            return _players;

        // The timer is advanced before the rebuild, so the next rebuild comes one second later
        // unless something resets it.
        _nextRefreshAt = Time.unscaledTime + RefreshSeconds;
        var players = new List<SelectedPlayerInfo>();
        if (PhotonNetwork.InRoom && PhotonNetwork.PlayerList != null)
        {
            foreach (var player in PhotonNetwork.PlayerList)
            {
                // Photon keeps inactive players in the list after a disconnect, and they are left
                // out here.
                if (player != null && !player.IsInactive)
                    players.Add(Describe(player));
            }
        }

        _players = SortPlayers(players);
        // A selection that left the room is dropped; one that stayed follows its fresh copy.
        if (SelectedPlayer != null)
            SelectedPlayer = _players.FirstOrDefault(player => player.Id == SelectedPlayer.Id);
        return _players;
    }

    internal static List<SelectedPlayerInfo> SortPlayers(IEnumerable<SelectedPlayerInfo> players)
    {
        // In ActorId mode, actor 1 "Zed" and actor 2 "amy" sort as Zed, amy. In name mode they
        // sort as amy, Zed, with names compared without case and actor number breaking ties.
        return PlayerDirectorySettings.SortMode == PlayerListSortMode.ActorId
            ? players.OrderBy(ActorNumber).ThenBy(player => player.DisplayName, StringComparer.OrdinalIgnoreCase).ToList()
            : players.OrderBy(player => player.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(ActorNumber).ToList();
    }

    private static int ActorNumber(SelectedPlayerInfo player)
    {
        // Text that does not parse sorts after every real actor number.
        return int.TryParse(player.ActorText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var actor) ? actor : int.MaxValue;
    }

    private static SelectedPlayerInfo Describe(Photon.Realtime.Player player)
    {
        var actorText = player.ActorNumber.ToString(CultureInfo.InvariantCulture);
        // The character may not exist yet, for example before spawning. The record then holds
        // null.
        PlayerHandler.TryGetCharacter(player.ActorNumber, out var character);
        return new SelectedPlayerInfo
        {
            Id = actorText,
            DisplayName = RecentPlayersStore.GetPlayerName(player),
            ActorText = actorText,
            SteamId = player.IsLocal && SteamPlayerActions.TryGetLocalSteamId(out var localSteamId)
                ? localSteamId
                : RecentPlayersStore.TryGetSteamId(player),
            PhotonUserId = player.UserId ?? string.Empty,
            RoomName = PhotonNetwork.CurrentRoom?.Name ?? string.Empty,
            Region = PhotonNetwork.CloudRegion ?? string.Empty,
            ModFlags = PlayerFlagDetector.GetFlagText(player),
            IsLocal = player.IsLocal,
            IsMaster = player.IsMasterClient,
            Character = character ? character : null
        };
    }

    private static SelectedPlayerInfo Find(string id)
    {
        // Goes through GetPlayers, so a lookup can itself trigger the once-a-second rebuild.
        return string.IsNullOrEmpty(id) ? null : GetPlayers().FirstOrDefault(player => player.Id == id);
    }

    private static IEnumerable<object> BuildPlayerRows()
    {
        var players = GetPlayers();
        if (players.Count == 0)
        {
            // The one info row explains whether the list is empty because there is no room or
            // because the room has no live players.
            var reason = PhotonNetwork.InRoom ? "No players are in this room." : "Join a room to see its players.";
            return new object[] { new InfoFeature("Players", "None", reason) };
        }

        // ToList builds the rows now from this snapshot instead of leaving a lazy query over it.
        return players.Select(player => (object)new SubmenuFeature(
            player.DisplayName,
            PlayerCategoryPrefix + player.Id,
            $"Open actions for {player.DisplayName}.",
            BuildTags(player))).ToList();
    }

    private static IEnumerable<object> BuildPlayerDetailRows(string id)
    {
        var player = Find(id);
        // Set before the null check, so opening the page of a player who has left clears the
        // selection that the action rows read.
        SelectedPlayer = player;
        if (player == null)
            return new object[] { new InfoFeature("Player", "Not found", "This player is no longer in the room.") };

        return new object[]
        {
            new OpenSelectedPlayerSteamProfile(),
            new AddSelectedPlayerOnSteam(),
            IsBlacklisted(player) ? new RemoveSelectedPlayerFromBlacklist() : new AddSelectedPlayerToBlacklist(),
            PlayerSpectate.Instance
        };
    }

    private static bool IsBlacklisted(SelectedPlayerInfo player)
    {
        // Passes every identity the snapshot has, and the store decides whether one of them is
        // listed.
        return PlayerBlacklistStore.ContainsIdentity(player.SteamId, player.PhotonUserId, player.DisplayName, player.ActorText);
    }

    private static List<InfoFeature> BuildInfoRows(SelectedPlayerInfo player)
    {
        return new List<InfoFeature>
        {
            new("Actor", player.ActorText),
            new("Steam", player.SteamId == 0 ? "-" : player.SteamId.ToString(CultureInfo.InvariantCulture)),
            new("Photon", string.IsNullOrEmpty(player.PhotonUserId) ? "-" : player.PhotonUserId),
            new("Host", player.IsMaster ? "Yes" : "No"),
            new("Room", string.IsNullOrEmpty(player.RoomName) ? "-" : player.RoomName),
            new("Region", PlayerRegionLabels.FormatInfo(player.Region)),
            new("Flags", string.IsNullOrEmpty(player.ModFlags) ? "-" : player.ModFlags),
            new("Blacklist", IsBlacklisted(player) ? "Blocked" : "-")
        };
    }

    private static List<MenuTag> BuildTags(SelectedPlayerInfo player)
    {
        var tags = new List<MenuTag>();
        // Tags keep a fixed order: YOU, HOST, FRIEND, BLACKLIST, and then the mod-flag tags.
        if (player.IsLocal) tags.Add(new MenuTag("YOU", new Color(0.22f, 0.7f, 0.42f, 1f)));
        if (player.IsMaster) tags.Add(new MenuTag("HOST", new Color(0.9f, 0.7f, 0.16f, 1f)));
        // FRIEND and BLACKLIST are never shown for the local player.
        if (!player.IsLocal && SteamPlayerActions.IsFriend(player.SteamId)) tags.Add(new MenuTag("FRIEND", new Color(0.22f, 0.5f, 0.9f, 1f)));
        if (!player.IsLocal && IsBlacklisted(player)) tags.Add(new MenuTag("BLACKLIST", new Color(0.82f, 0.18f, 0.16f)));
        tags.AddRange(PlayerFlagDetector.BuildTags(player.ModFlags, 3));
        return tags;
    }

    private static string GetPanelPlayerId(string category, object selectedRow)
    {
        // A hovered list row wins; inside a detail page the category itself names the player.
        if (selectedRow is SubmenuFeature submenu
            && submenu.ChildCategory != null
            && submenu.ChildCategory.StartsWith(PlayerCategoryPrefix, StringComparison.Ordinal))
            return submenu.ChildCategory.Substring(PlayerCategoryPrefix.Length);

        // On a detail page with no player row selected, the player comes from the page's own
        // category.
        if (category != null && category.StartsWith(PlayerCategoryPrefix, StringComparison.Ordinal))
            return category.Substring(PlayerCategoryPrefix.Length);

        return null;
    }
}
