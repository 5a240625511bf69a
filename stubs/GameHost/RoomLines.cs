// Stand-in host: the GameHost input lines for the room (see README, "Host lines"): the local player creates a Photon
// room, other players join and leave, the master client switches, a player sets its properties. Parts that need more (a Steam lobby, characters in
// the level) add their own steps here.
using Photon.Pun;

internal static class RoomLines
{
    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var space = line.IndexOf(' ');
        var word = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (word)
        {
            case "room": PhotonHost.CreateRoom(rest, "Me"); return true;
            case "join": PhotonHost.Join(rest); return true;
            case "leave": PhotonHost.Leave(PhotonHost.Find(rest)); return true;
            case "master": PhotonHost.SwitchMaster(PhotonHost.Find(rest)); return true;
            case "props": SetProperties(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)); return true;
            default: return false;
        }
    }

    // "props <nick> Key=Value ...": that player sets its custom properties (true/false are booleans, the rest text).
    private static void SetProperties(string[] parts)
    {
        var properties = new ExitGames.Client.Photon.Hashtable();
        foreach (var pair in parts.Skip(1).Select(p => p.Split('=', 2)).Where(p => p.Length == 2))
            properties[pair[0]] = bool.TryParse(pair[1], out var flag) ? flag : pair[1];
        PhotonHost.Find(parts[0]).SetCustomProperties(properties);
    }
}
