/*
 * Turns the configured join link (CharacterActionRuntime.JoinLobbyLink) into a Steam lobby ID or a
 * room code and renders a side panel for the Connection and Steam Join Link categories.
 * TryGetSidePanel runs on each panel request and drives a small state machine. A new lookup key
 * starts InitLobbyLookup, which requests lobby data through SteamPlayerActions and registers a
 * LobbyDataUpdate_t callback. Later calls poll TryReadAndApplyLobbyInfo, re-request every few
 * seconds and time out pending requests. Host name and avatar are resolved lazily on their own
 * retry timers. The stored avatar texture is destroyed on replace, reset or Dispose, and Dispose
 * also releases the Steam callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelvaRen.Core;
using TelvaRen.Features.Actions;
using TelvaRen.Features.Menus;
using TelvaRen.Features.Player;
using TelvaRen.Runtime.Network;
using TelvaRen.Runtime.Player;
using Photon.Pun;
using Photon.Realtime;
using Portningsbolaget.Platforms;
using Portningsbolaget.Utilities;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelvaRen.Features.Network;

/// Shows details for a PEAK Steam lobby link, lobby ID, or room code.
public class SteamLobbyLinkInfoDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider, IDisposable
{
    private const string ConnectionCategory = "Network/Connection";
    private const string SteamJoinCategory  = "Network/Steam Join Link";

    /// <summary>
    /// Minimum wait after a failed read of lobby data before TryReadAndApplyLobbyInfo tries again.
    /// </summary>
    private const float LobbyReadRetrySeconds = 0.25f;
    /// <summary>
    /// Interval after a completed or failed request before the idle branch of TryGetSidePanel
    /// requests lobby details again.
    /// </summary>
    private const float LobbyRefreshSeconds = 3f;
    /// <summary>
    /// How long a pending request may wait for data before SetLookupFailure reports it as
    /// unavailable; OnLobbyDataUpdated extends this deadline.
    /// </summary>
    private const float LobbyLookupTimeoutSeconds = 15f;
    private const float HostNameRetrySeconds = 1.5f;
    /// <summary>
    /// The retry counter is incremented before it is compared, so attempts 1 to 19 are followed by
    /// a 0.5 s wait and attempt 20 onward by a 5 s wait.
    /// </summary>
    private const float HostAvatarFastRetrySeconds = 0.5f;
    private const float HostAvatarSlowRetrySeconds = 5.0f;
    private const int MaxHostNameRetries = 4;
    private const int HostAvatarFastRetries = 20;

    /// <summary>
    /// Owner names treated as "no name", case-insensitively; IsUnknownHostName strips surrounding
    /// brackets first, so "[Unknown]" also matches.
    /// </summary>
    private static readonly HashSet<string> UnknownHostNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "unknown",
        "none",
        "null",
    };

    /// <summary>
    /// Set once InitLobbyLookup has started a lookup for _lookupKey; ResetLookup clears it so the
    /// next lobby ID starts fresh.
    /// </summary>
    private bool _hasLookup;
    private Texture _hostAvatar;
    /// <summary>
    /// Steam ID the stored or pending avatar belongs to; when the lobby owner changes, the old
    /// avatar is cleared.
    /// </summary>
    private ulong _hostAvatarOwnerId;
    private int _hostAvatarRetries;
    private bool _hostNameResolved;
    private int _hostNameRetries;
    /// <summary>
    /// Created lazily on the first request and reused across lookups until Dispose.
    /// </summary>
    private Callback<LobbyDataUpdate_t> _lobbyDataCallback;
    private float _lookupDeadline;
    private bool _lookupFailed;
    private SteamPlayerActions.SteamLobbyInfo _lookupInfo;
    private ulong _lookupLobbyId;
    /// <summary>
    /// True once lobby info has been read at least once for the current key; after that, earlier
    /// data stays on screen through refreshes and failures.
    /// </summary>
    private bool _lookupValid;
    private float _nextHostAvatarRetryAt;
    private float _nextHostNameRetryAt;
    private float _nextLobbyReadAt;
    private float _nextRefreshAt;
    /// <summary>
    /// True while a request is outstanding or Steam has signalled new data that has not yet been
    /// read.
    /// </summary>
    private bool _refreshPending;
    private string _hostName = string.Empty;
    /// <summary>
    /// Decimal lobby ID, or "room:" plus the code for a room code not yet mapped to a lobby.
    /// </summary>
    private string _lookupKey = string.Empty;
    private string _lookupMessage = string.Empty;
    private string _lookupRoomCode = string.Empty;

    public SteamLobbyLinkInfoDirectory()
    {
        Name = "Steam Lobby Link Info";
        Description = "Shows details for a Steam lobby link, lobby ID, or PEAK room code.";
    }

    public void Dispose()
    {
        _lobbyDataCallback?.Dispose();
        _lobbyDataCallback = null;
        ClearOwnedHostAvatar();
    }

    public IEnumerable<object> GetRows(string category)
    {
        return System.Array.Empty<object>();
    }

    public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
    {
        if (!IsSupportedCategory(category))
        {
            panel = null;
            return false;
        }

        var link = GetConfiguredLink();
        // Room-code normalization runs on its own, so a link that is not a lobby ID can still be
        // handled as a code.
        var isRoomCode = RoomCodeJoinRuntime.TryNormalize(link, out var roomCode);
        if (!TryGetConfiguredLobbyId(out var lobbyId, out var lookupKey))
        {
            if (!isRoomCode)
            {
                // Invalid or blank input clears any earlier lookup so a stale lobby is not shown
                // later.
                ResetLookup(string.Empty);
                // The Connection category shows nothing for such input; only Steam Join Link shows
                // input hints.
                if (!string.Equals(category, SteamJoinCategory, System.StringComparison.Ordinal))
                {
                    panel = null;
                    return false;
                }

                panel = BuildInputPanel(GetConfiguredLink());
                return true;
            }

            // A code with no known lobby gets a code-only panel; lookup state is reset only when
            // the code changes, not on every call.
            if (!RoomCodeLobbyDirectory.TryGetLobby(roomCode, out lobbyId))
            {
                var roomLookupKey = "room:" + roomCode;
                if (!string.Equals(_lookupKey, roomLookupKey, System.StringComparison.Ordinal))
                {
                    ResetLookup(roomLookupKey);
                }

                panel = BuildRoomCodePanel(roomCode);
                return true;
            }

            // A mapped code uses the lobby ID as its key, so the code and a pasted ID for the same
            // lobby share one lookup.
            lookupKey = lobbyId.ToString(CultureInfo.InvariantCulture);
        }

        _lookupRoomCode = isRoomCode ? roomCode : string.Empty;
        // A pasted lobby ID still shows a room code when the directory knows one for that lobby.
        if (!isRoomCode && RoomCodeLobbyDirectory.TryGetCode(lobbyId, out var directoryRoomCode))
        {
            _lookupRoomCode = directoryRoomCode;
        }

        // A new key starts a lookup; for the same key, a pending request fails once its deadline
        // passes, and a settled one is re-requested after _nextRefreshAt.
        if (!_hasLookup || !string.Equals(_lookupKey, lookupKey, System.StringComparison.Ordinal))
        {
            InitLobbyLookup(lookupKey, lobbyId);
        }
        else if (_refreshPending)
        {
            if (Time.unscaledTime >= _lookupDeadline)
            {
                SetLookupFailure("Steam did not return lobby details. The lobby may be private, closed, or no longer active.");
            }
        }
        else if (Time.unscaledTime >= _nextRefreshAt)
        {
            RequestLobbyDetails();
        }

        // Before the first successful read, reads are attempted on every call (throttled
        // internally); afterwards only while new data is pending, so shown details do not flicker.
        if (!_lookupValid)
        {
            if (TryReadAndApplyLobbyInfo())
            {
                _lookupValid = true;
            }
        }
        else if (_refreshPending && TryReadAndApplyLobbyInfo())
        {
            _refreshPending = false;
        }

        if (!_lookupValid)
        {
            panel = BuildLookupPanel();
            return true;
        }

        // Name and avatar retries advance only while the full lobby panel is being built, that is,
        // only while the panel is requested.
        RefreshHostNameIfNeeded();
        RefreshHostAvatarIfNeeded();
        panel = BuildPanel();
        return true;
    }

    private static bool IsSupportedCategory(string category)
    {
        return string.Equals(category, ConnectionCategory, System.StringComparison.Ordinal)
               || string.Equals(category, SteamJoinCategory, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Clears all lookup data without sending a request; with _hasLookup false, the next call with
    /// a lobby ID always goes through InitLobbyLookup.
    /// </summary>
    private void ResetLookup(string key)
    {
        _lookupKey = key;
        _lookupLobbyId = 0;
        _lookupInfo = default;
        _hasLookup = false;
        _lookupValid = false;
        _lookupFailed = false;
        _refreshPending = false;
        _lookupRoomCode = string.Empty;
        _lookupMessage = string.Empty;
        _hostName = string.Empty;
        ClearOwnedHostAvatar();
    }

    private void InitLobbyLookup(string lookupKey, ulong lobbyId)
    {
        // State is set before RequestLobbyDetails because that call requests data for
        // _lookupLobbyId.
        _lookupKey = lookupKey;
        _lookupLobbyId = lobbyId;
        _hasLookup = true;
        _lookupValid = false;
        _refreshPending = false;
        _lookupInfo = default;
        ClearOwnedHostAvatar();
        _hostName = string.Empty;
        _nextLobbyReadAt = 0f;
        _hostNameResolved = false;
        _hostNameRetries = 0;
        // The first persona-name retry waits 1.5 s, giving the initial resolution in
        // ApplyLobbyInfo time to succeed.
        _nextHostNameRetryAt = Time.unscaledTime + HostNameRetrySeconds;
        _hostAvatarRetries = 0;
        _nextHostAvatarRetryAt = 0f;

        RequestLobbyDetails();
        // Tries an immediate read in case lobby data is already readable, so the full panel can
        // appear on the first call.
        if (TryReadAndApplyLobbyInfo())
        {
            _lookupValid = true;
        }
    }

    private void RequestLobbyDetails()
    {
        _lookupFailed = false;
        _lookupMessage = "Requesting Steam lobby details...";
        // Clears the read throttle, restarts both timers, and replaces any earlier failure message
        // with a loading status.
        _nextLobbyReadAt = 0f;
        _nextRefreshAt = Time.unscaledTime + LobbyRefreshSeconds;
        _lookupDeadline = Time.unscaledTime + LobbyLookupTimeoutSeconds;

        try
        {
            // Failure to create the callback is only logged; the lookup then relies on polling
            // reads and the timeout.
            _lobbyDataCallback ??= Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[Steam Lobby Info] Could not listen for metadata updates: " + ex.Message);
        }

        // A false return marks failure at once; the idle branch re-requests 3 s later through
        // _nextRefreshAt.
        _refreshPending = SteamPlayerActions.RequestLobbyInfo(_lookupLobbyId);
        if (!_refreshPending)
        {
            SetLookupFailure("Steam could not request lobby details. Check the lobby ID and your Steam connection.");
        }
    }

    private void OnLobbyDataUpdated(LobbyDataUpdate_t result)
    {
        // Ignores updates for other lobbies and member-level updates, where the member ID differs
        // from the lobby ID.
        if (!_hasLookup || result.m_ulSteamIDLobby != _lookupLobbyId || result.m_ulSteamIDMember != result.m_ulSteamIDLobby)
        {
            return;
        }

        if (result.m_bSuccess == 0)
        {
            SetLookupFailure("Steam could not find accessible lobby details. The link may be stale or the lobby unavailable.");
            return;
        }

        // Success only flags new data and clears the read throttle; the read itself happens on the
        // next TryGetSidePanel call, with the timeout restarted.
        _refreshPending = true;
        _lookupDeadline = Time.unscaledTime + LobbyLookupTimeoutSeconds;
        _nextLobbyReadAt = 0f;
    }

    /// <summary>
    /// _lookupValid is left alone, so details already read stay visible with an extra "Lookup" row
    /// carrying the message.
    /// </summary>
    private void SetLookupFailure(string message)
    {
        _refreshPending = false;
        _lookupFailed = true;
        _lookupMessage = message;
        _nextRefreshAt = Time.unscaledTime + LobbyRefreshSeconds;
    }

    private bool TryReadAndApplyLobbyInfo()
    {
        // A zero ID means no lobby is selected; reads are throttled to one per 0.25 s after a
        // failure.
        if (_lookupLobbyId == 0 || Time.unscaledTime < _nextLobbyReadAt)
        {
            return false;
        }

        if (!SteamPlayerActions.TryReadLobbyInfo(_lookupLobbyId, out var info))
        {
            _nextLobbyReadAt = Time.unscaledTime + LobbyReadRetrySeconds;
            return false;
        }

        ApplyLobbyInfo(info);
        _lookupFailed = false;
        _refreshPending = false;
        _lookupMessage = string.Empty;
        _nextRefreshAt = Time.unscaledTime + LobbyRefreshSeconds;
        return true;
    }

    private void ApplyLobbyInfo(SteamPlayerActions.SteamLobbyInfo info)
    {
        _lookupInfo = info;
        _nextLobbyReadAt = 0f;
        // A new owner destroys the old avatar and restarts the avatar retry schedule before the
        // immediate load attempt below.
        if (_hostAvatarOwnerId != info.OwnerSteamId)
        {
            ClearOwnedHostAvatar();
            _hostAvatarOwnerId = info.OwnerSteamId;
            _hostAvatarRetries = 0;
            _nextHostAvatarRetryAt = 0f;
        }
        RefreshHostAvatarIfNeeded();
        // When no name resolves, _hostName holds the owner's decimal ID and
        // RefreshHostNameIfNeeded keeps retrying; a resolved name also overwrites OwnerName in the
        // stored info.
        _hostName = ResolveHostName(info.OwnerSteamId, info.OwnerName, out _hostNameResolved);
        if (_hostNameResolved)
        {
            _lookupInfo.OwnerName = _hostName;
        }
    }

    private void ReplaceOwnedHostAvatar(Texture texture, ulong ownerId)
    {
        // A null or destroyed texture is ignored, keeping the current avatar.
        if (!texture)
        {
            return;
        }

        // The previous texture is destroyed unless the same object is stored again.
        if (_hostAvatar && !ReferenceEquals(_hostAvatar, texture))
        {
            UnityEngine.Object.Destroy(_hostAvatar);
        }

        _hostAvatar = texture;
        _hostAvatarOwnerId = ownerId;
    }

    private void ClearOwnedHostAvatar()
    {
        if (_hostAvatar)
        {
            UnityEngine.Object.Destroy(_hostAvatar);
        }

        _hostAvatar = null;
        _hostAvatarOwnerId = 0;
        _hostAvatarRetries = 0;
        _nextHostAvatarRetryAt = 0f;
    }

    private void RefreshHostAvatarIfNeeded()
    {
        // Stops once an avatar is stored or the lobby has no owner; there is no retry cap, only
        // the slower 5 s spacing.
        if (_hostAvatar || _lookupInfo.OwnerSteamId == 0)
        {
            return;
        }

        if (_hostAvatarOwnerId != _lookupInfo.OwnerSteamId)
        {
            ClearOwnedHostAvatar();
            _hostAvatarOwnerId = _lookupInfo.OwnerSteamId;
        }

        if (Time.unscaledTime < _nextHostAvatarRetryAt)
        {
            return;
        }

        var avatar = PlayerDirectory.LoadSteamAvatarFromCacheOrSteam(_lookupInfo.OwnerSteamId);
        _hostAvatarRetries++;
        // After the 3rd attempt the next try is 0.5 s away; after the 20th it is 5 s away.
        _nextHostAvatarRetryAt = Time.unscaledTime + (_hostAvatarRetries < HostAvatarFastRetries
            ? HostAvatarFastRetrySeconds
            : HostAvatarSlowRetrySeconds);
        if (avatar)
        {
            ReplaceOwnedHostAvatar(avatar, _lookupInfo.OwnerSteamId);
        }
    }

    private void RefreshHostNameIfNeeded()
    {
        // At most four persona lookups, 1.5 s apart; after that, the host name stays as the
        // numeric ID.
        if (_hostNameResolved || _hostNameRetries >= MaxHostNameRetries ||
            _lookupInfo.OwnerSteamId == 0 || Time.unscaledTime < _nextHostNameRetryAt)
        {
            return;
        }

        _hostNameRetries++;
        var resolved = NormalizeHostName(SteamPlayerActions.GetPersonaName(_lookupInfo.OwnerSteamId), _lookupInfo.OwnerSteamId);
        if (resolved != null)
        {
            _hostName = resolved;
            _hostNameResolved = true;
            _lookupInfo.OwnerName = resolved;
            return;
        }

        _nextHostNameRetryAt = Time.unscaledTime + HostNameRetrySeconds;
    }

    /// <summary>
    /// For example, an owner whose lobby name is "[none]" and whose persona name is blank yields
    /// the decimal ID with resolved set to false.
    /// </summary>
    private static string ResolveHostName(ulong ownerId, string ownerName, out bool resolved)
    {
        if (ownerId == 0)
        {
            resolved = false;
            return "Unknown";
        }

        var name = NormalizeHostName(ownerName, ownerId) ??
                   NormalizeHostName(SteamPlayerActions.GetPersonaName(ownerId), ownerId);
        resolved = name != null;
        return resolved ? name : ownerId.ToString(CultureInfo.InvariantCulture);
    }

    private static string NormalizeHostName(string value, ulong ownerId)
    {
        // Returns null for blank text, a placeholder name, or text equal to the owner's decimal
        // ID, so callers can fall through with ??.
        var trim = value?.Trim();
        if (string.IsNullOrEmpty(trim) || IsUnknownHostName(trim))
        {
            return null;
        }

        return string.Equals(trim, ownerId.ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal)
            ? null
            : trim;
    }

    private static bool IsUnknownHostName(string value)
    {
        // For example "<Null>" trims to "Null", which matches case-insensitively.
        var normalized = value.Trim().Trim('[', ']', '<', '>').Trim();
        return UnknownHostNames.Contains(normalized);
    }

    private static MenuSidePanel BuildInputPanel(string input)
    {
        // Blank input gets a "waiting" status; non-blank input that reached here failed both
        // lobby-ID and room-code parsing.
        var blank = string.IsNullOrWhiteSpace(input);
        return new MenuSidePanel("STEAM LOBBY", blank ? "Paste a lobby link" : "Invalid lobby link", new List<InfoFeature>
        {
            new("Status", blank ? "Waiting for a link" : "Enter a PEAK Steam link, lobby ID, or room code"),
            new("Preview", "Type or paste a link, lobby ID, or room code, then select Join"),
            new("Details", "Lobby information appears here as Steam returns it"),
        });
    }

    private MenuSidePanel BuildLookupPanel()
    {
        var rows = new List<InfoFeature>
        {
            new("Lobby ID", _lookupLobbyId.ToString(CultureInfo.InvariantCulture)),
            new("Status", _lookupMessage),
        };
        // Without a room code, only the lobby ID and status rows are shown.
        if (string.IsNullOrEmpty(_lookupRoomCode))
        {
            return new MenuSidePanel(
                "STEAM LOBBY",
                _lookupFailed ? "Details unavailable" : "Loading lobby details",
                rows,
                null,
                new List<MenuTag> { new(_lookupFailed ? "UNAVAILABLE" : "LOADING", new Color(0.9f, 0.65f, 0.2f, 1f)) });
        }

        // Room Code is inserted at the front, and Region is derived from the code itself because
        // no lobby data has been read yet.
        rows.Insert(0, new InfoFeature("Room Code", _lookupRoomCode));
        rows.Add(new InfoFeature("Region", PlayerRegionLabels.FormatInfo(RoomCodeJoinRuntime.GetRegion(_lookupRoomCode))));
        return new MenuSidePanel(
            "STEAM LOBBY",
            _lookupFailed ? "Details unavailable" : "Loading lobby details",
            rows,
            null,
            new List<MenuTag> { new(_lookupFailed ? "UNAVAILABLE" : "LOADING", new Color(0.9f, 0.65f, 0.2f, 1f)) });
    }

    private MenuSidePanel BuildPanel()
    {
        return new MenuSidePanel("STEAM LOBBY", _hostName, BuildInfoRows(), _hostAvatar, BuildTags(_lookupInfo));
    }

    /// <summary>
    /// Rows come from the most recent successful read, with name overrides applied.
    /// </summary>
    private List<InfoFeature> BuildInfoRows()
    {
        var rows = new List<InfoFeature>
        {
            new("Lobby ID", _lookupInfo.LobbyId.ToString(CultureInfo.InvariantCulture)),
            new("Players", _lookupInfo.PlayerCountText),
            new("Biome", FormatInfo(_lookupInfo.Biome)),
            new("Level", FormatInfo(_lookupInfo.Level)),
            new("Place", FormatInfo(_lookupInfo.Place, "-")),
            new("Ascent", FormatAscent(_lookupInfo.Ascent)),
            new("Region", PlayerRegionLabels.FormatInfo(_lookupInfo.Region)),
            new("Host", _hostName),
            new("Metadata", FormatInfo(_lookupInfo.MetadataSummary, "-")),
            new("Host ID", _lookupInfo.OwnerSteamId == 0 ? "-" : _lookupInfo.OwnerSteamId.ToString(CultureInfo.InvariantCulture)),
            new("Free Slots", FormatFreeSlots(_lookupInfo)),
            new(
                "Version",
                FormatVersion(_lookupInfo.GameVersion),
                "Build the host is running, as published in the Steam lobby."),
            new("Status", string.IsNullOrWhiteSpace(_lookupInfo.Scene) && !_lookupInfo.HasActiveRunId ? "Unknown" : _lookupInfo.IsInRun ? "In a run" : "In the airport"),
            new("Scene", FormatInfo(_lookupInfo.Scene, "-")),
            new("Run ID", FormatInfo(_lookupInfo.RunId, "-")),
            new("Join Link", BuildJoinLink(_lookupInfo)),
        };
        // Both inserts go to index 0, so with a failure and a room code the order is Room Code,
        // Lookup, Lobby ID.
        if (_lookupFailed)
        {
            rows.Insert(0, new InfoFeature("Lookup", _lookupMessage));
        }
        if (!string.IsNullOrEmpty(_lookupRoomCode))
        {
            rows.Insert(0, new InfoFeature("Room Code", _lookupRoomCode));
        }

        return rows;
    }

    private static string FormatFreeSlots(SteamPlayerActions.SteamLobbyInfo info)
    {
        var freeSlots = info.FreeSlots;
        // A negative FreeSlots value is shown as "Unknown".
        return freeSlots >= 0 ? freeSlots.ToString(CultureInfo.InvariantCulture) : "Unknown";
    }

    private static string FormatVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unknown";
        }

        var lobbyVersion = value.Trim();
        // On a major.minor mismatch, the local version, shortened to major.minor, is appended for
        // comparison.
        return IsVersionMismatch(lobbyVersion)
            ? lobbyVersion + "  (yours: " + LocalMatchmakingVersion() + ")"
            : lobbyVersion;
    }

    private static string BuildJoinLink(SteamPlayerActions.SteamLobbyInfo info)
    {
        if (info.LobbyId == 0)
        {
            return "-";
        }

        try
        {
            // Any exception from building the link shows "-" instead of failing the whole panel.
            return SteamPlayerActions.BuildLobbyJoinLink(info.LobbyId, info.OwnerSteamId);
        }
        catch
        {
            return "-";
        }
    }

    private static bool IsVersionMismatch(string lobbyVersion)
    {
        var mine = LocalMatchmakingVersion();
        // Versions not of the form digits.digits are treated as custom gates and never flagged,
        // and neither is a blank local version.
        if (string.IsNullOrEmpty(mine) || string.IsNullOrWhiteSpace(lobbyVersion) || IsCustomVersionGate(lobbyVersion))
        {
            return false;
        }

        return !System.StringComparer.OrdinalIgnoreCase.Equals(ToMajorMinorVersion(lobbyVersion), mine);
    }

    private static bool IsCustomVersionGate(string lobbyVersion)
    {
        if (string.IsNullOrWhiteSpace(lobbyVersion))
        {
            return false;
        }

        var parts = lobbyVersion.Trim().Split('.');
        // For example, a three-part or alphabetic version counts as a custom gate.
        return parts.Length != 2 || !IsAllDigits(parts[0]) || !IsAllDigits(parts[1]);
    }

    private static bool IsAllDigits(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        foreach (var c in value)
        {
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
            if (!char.IsDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsAlreadyInRoom()
    {
        try
        {
            return PhotonNetwork.InRoom;
        }
        catch
        {
            return false;
        }
    }

    private static string LocalMatchmakingVersion()
    {
        try
        {
            return ToMajorMinorVersion(Application.version);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ToMajorMinorVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return string.Empty;
        }

        // A leading "v" is stripped, and a version with no dot returns its single part unchanged.
        var parts = version.Trim().TrimStart('v', 'V').Split('.');
        return parts.Length < 2 ? parts[0] : parts[0] + "." + parts[1];
    }

    private static string Capitalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        var trimmed = value.Trim();
        return char.ToUpperInvariant(trimmed[0]) + trimmed.Substring(1);
    }

    private static string FormatInfo(string value, string fallback = "Unknown")
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
    }

    private static string FormatAscent(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unknown";
        }

        var trimmed = value.Trim();
        // Accepts a plain integer or an "Ascent" prefix followed by separators and a number:
        // "Ascent_3" gives "3", "Ascent-0" gives "Tenderfoot"; any other text comes back trimmed.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            return FormatAscentLevel(number);
        }

        const string prefix = "Ascent";
        if (!trimmed.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var suffix = trimmed.Substring(prefix.Length).Trim('_', '-', ' ');
        return int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
            ? FormatAscentLevel(number)
            : trimmed;
    }

    private static string FormatAscentLevel(int level)
    {
        // Zero or negative levels are shown by name instead of as a number.
        return level <= 0 ? "Tenderfoot" : level.ToString(CultureInfo.InvariantCulture);
    }

    private static List<MenuTag> BuildTags(SteamPlayerActions.SteamLobbyInfo info)
    {
        var tags = new List<MenuTag>
        {
            new(info.IsCurrentLobby ? "CURRENT" : "ACTIVE", new Color(0.24f, 0.74f, 0.46f, 1.0f)),
        };
        if (info.OwnerSteamId != 0)
        {
            tags.Add(new MenuTag("HOST", new Color(0.34f, 0.61f, 0.95f, 1.0f)));
        }

        // FULL requires a positive limit, so an unknown limit of zero never marks a lobby full.
        if (info.PlayerLimit > 0 && info.PlayerCount >= info.PlayerLimit)
        {
            tags.Add(new MenuTag("FULL", new Color(0.86f, 0.45f, 0.22f, 1.0f)));
        }

        return tags;
    }

    private static MenuSidePanel BuildRoomCodePanel(string roomCode)
    {
        // The second character of the normalized code is decoded into platform family and modded
        // state.
        var (family, isModded) = Utilities.CodeToPlatformModState(roomCode[1]);

        // Live room data is shown only when the code matches the current Photon room name,
        // compared case-insensitively.
        var isCurrent = PhotonNetwork.InRoom && string.Equals(PhotonNetwork.CurrentRoom?.Name, roomCode, System.StringComparison.OrdinalIgnoreCase);
        var rows = new List<InfoFeature>
        {
            new("Room Code", roomCode),
            new("Region", PlayerRegionLabels.FormatInfo(RoomCodeJoinRuntime.GetRegion(roomCode))),
            new("Platform", PlayerPlatform.Label(PlayerPlatform.Detect(family))),
            new("Modded", isModded ? "Yes" : "No"),
        };
        if (!isCurrent)
        {
            rows.Add(new InfoFeature("Details", "More details appear after joining, or when this code is linked to a known Steam lobby."));
        }
        else
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room != null)
            {
                rows.Add(new InfoFeature("Players", room.PlayerCount.ToString(CultureInfo.InvariantCulture) + " / " + room.MaxPlayers.ToString(CultureInfo.InvariantCulture)));
                rows.Add(new InfoFeature("Host", PhotonNetwork.MasterClient?.NickName ?? "Unknown"));
                rows.Add(new InfoFeature("Scene", SceneManager.GetActiveScene().name));
                rows.Add(new InfoFeature("Version", Application.version));
                rows.Add(new InfoFeature("Open", room.IsOpen ? "Yes" : "No"));
                rows.Add(new InfoFeature("Visible", room.IsVisible ? "Yes" : "No"));
                // Every custom room property becomes its own row; a null key shows as "Property"
                // and a null value as "-".
                foreach (System.Collections.DictionaryEntry entry in room.CustomProperties)
                {
                    rows.Add(new InfoFeature(entry.Key?.ToString() ?? "Property", entry.Value?.ToString() ?? "-"));
                }
            }
        }

        return new MenuSidePanel("ROOM CODE", roomCode, rows, null, new List<MenuTag>
        {
            new(isCurrent ? "CURRENT" : "CODE", new Color(0.24f, 0.74f, 0.46f, 1.0f)),
        });
    }

    private static bool TryGetConfiguredLobbyId(out ulong lobbyId, out string lookupKey)
    {
        lobbyId = 0;
        lookupKey = string.Empty;
        var link = GetConfiguredLink();
        // The trimmed link is parsed as a lobby ID; on success the key is that ID in decimal, the
        // same key used for a mapped room code.
        if (string.IsNullOrWhiteSpace(link) || !SteamPlayerActions.TryParseLobbyId(link.Trim(), out lobbyId))
        {
            return false;
        }

        lookupKey = lobbyId.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    private static string GetConfiguredLink()
    {
        return CharacterActionRuntime.JoinLobbyLink;
    }
}
