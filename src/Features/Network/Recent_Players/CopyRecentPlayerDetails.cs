/*
 * Builds the text for the "Copy All Details" action: one "Label: value" line per record field,
 * joined with '\n'. Each value is trimmed. Fields that are blank, a zero ID, a non-positive seen
 * count or a false spoof flag are left out entirely. For example, a record with name "Ann",
 * SteamId 0 and TimesSeen 3 yields "Name: Ann\nTimes Seen: 3".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelvaRen.Features.Player;

namespace TelvaRen.Features.Network.Recent_Players;

/// <summary>
/// The whole record, one field per line, blank fields left out entirely.
/// </summary>
public class CopyRecentPlayerDetails : CopyRecentPlayerValue
{
    public CopyRecentPlayerDetails()
    {
        Name = "Copy All Details";
        Description = "Copies every saved field for this player as a single block of text.";
    }

    public override string KeybindId => "TelvaRen.Features.Player.CopyRecentPlayerDetails";

    protected override string ValueLabel => "details";

    protected override string? ResolveValue(RecentPlayerRecord record)
    {
        // The fields are collected in a fixed order, and that order is the order of the copied
        // text.
        var lines = new List<string> { Line("Name", record.DisplayName) };

        // Steam ID 0 and lobby ID 0 become null, which Line drops, so a zero ID is never printed.
        lines.Add(Line("Steam ID", record.SteamId == 0
            ? null
            : record.SteamId.ToString(CultureInfo.InvariantCulture)));
        lines.Add(Line("Photon ID", record.PhotonUserId));

        lines.Add(Line("Actor", record.ActorText));
        lines.Add(Line("Room ID", record.RoomName));

        lines.Add(Line("Lobby ID", record.SteamLobbyId == 0
            ? null
            : record.SteamLobbyId.ToString(CultureInfo.InvariantCulture)));
        lines.Add(Line("Region", record.Region));
        lines.Add(Line("Flags", record.ModFlags));
        // The spoof flag appears only as "yes". When false it is omitted rather than printed as
        // "no".
        lines.Add(Line("Name Spoof", record.SpoofedName ? "yes" : null));
        lines.Add(Line("First Seen", record.FirstSeenUtc));
        lines.Add(Line("Last Seen", record.LastSeenUtc));
        // A seen count of 0 or below is treated as unknown and omitted.
        lines.Add(Line("Times Seen", record.TimesSeen <= 0
            ? null
            : record.TimesSeen.ToString(CultureInfo.InvariantCulture)));
        lines.Add(Line("Note", record.Note));

        var builder = new StringBuilder();
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line))
                continue;

            // The separator goes before each line except the first, so there is no leading or
            // trailing newline. An all-blank record gives "".
            if (builder.Length > 0)
                builder.Append('\n');
            builder.Append(line);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Whitespace-only values count as blank and produce null, which is then skipped.
    /// </summary>
    private static string? Line(string label, string? value)
        => string.IsNullOrWhiteSpace(value) ? null : label + ": " + value!.Trim();
}
