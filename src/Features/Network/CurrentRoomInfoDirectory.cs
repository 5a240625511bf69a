/*
 * Builds a read-only side panel describing the Photon room the local client is currently in, shown
 * only for the "Network/Connection" menu category. GetRows adds no menu rows. TryGetSidePanel
 * checks the category and room membership, then BuildPanel reads the room, master client and cloud
 * region from PhotonNetwork fresh on every call, so nothing is cached between calls.
 */
using System.Collections.Generic;
using System.Globalization;
using TelvaRen.Core;
using Photon.Pun;
using UnityEngine;

namespace TelvaRen.Features.Network;

/// Host, player count, and region for the current Photon room.
public class CurrentRoomInfoDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider
{
    private const string ConnectionCategory = "Network/Connection";

    public CurrentRoomInfoDirectory()
    {
        Name        = "Current Lobby Info";
        Description = "Shows host, player count, and region for the current Photon room in the side panel while in the Connection submenu.";
    }

    public IEnumerable<object> GetRows(string category)
    {
        return System.Array.Empty<object>();
    }

    public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
    {
        panel = null;
        // Ordinal comparison, so the category must match exactly, letter case included.
        if (!string.Equals(category, ConnectionCategory, System.StringComparison.Ordinal))
        {
            return false;
        }

        // The null check matters because BuildPanel dereferences CurrentRoom without checking it
        // again.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            return false;
        }

        panel = BuildPanel();
        return true;
    }

    private static MenuSidePanel BuildPanel()
    {
        var room = PhotonNetwork.CurrentRoom;
        // Invariant formatting gives a fixed shape such as "3 / 4" whatever the user's locale.
        var people = $"{room.PlayerCount.ToString(CultureInfo.InvariantCulture)} / {room.MaxPlayers.ToString(CultureInfo.InvariantCulture)}";
        var host = GetHostName();
        var rows = new List<InfoFeature>
        {
            new("Host", host),
            new("Players", people),
            new("Region", FormatRegion(PhotonNetwork.CloudRegion)),
            new("Master", PhotonNetwork.IsMasterClient ? "Yes" : "No"),
        };

        // The host name doubles as the panel subtitle, and no avatar texture is passed.
        return new MenuSidePanel("CURRENT LOBBY", host, rows, null, BuildTags());
    }

    private static List<MenuTag> BuildTags()
    {
        var tags = new List<MenuTag>
        {
            new("CONNECTED", new Color(0.24f, 0.74f, 0.46f, 1.0f)),
        };
        // The HOST tag is about the local client: it appears only when this client is the master
        // client.
        if (PhotonNetwork.IsMasterClient)
        {
            tags.Add(new MenuTag("HOST", new Color(0.34f, 0.61f, 0.95f, 1.0f)));
        }

        return tags;
    }

    private static string GetHostName()
    {
        var master = PhotonNetwork.MasterClient;
        if (master == null)
        {
            return "Unknown";
        }
        var name = master.NickName?.Trim();
        // A nickname that is null or blank after trimming falls back to the actor number; for
        // actor 2 the result is "Player #2".
        return string.IsNullOrEmpty(name) ? "Player #" + master.ActorNumber.ToString(CultureInfo.InvariantCulture) : name;
    }

    private static string FormatRegion(string region)
    {
        // For example " eu " becomes "EU", and a null or whitespace region becomes "Unknown".
        return string.IsNullOrWhiteSpace(region) ? "Unknown" : region.Trim().ToUpperInvariant();
    }
}
