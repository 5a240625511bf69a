// Stand-in host: the GameHost input lines for the room (see README, "Host lines"): the local player creates a Photon
// room, other players join and leave, the master client switches. Parts that need more (a Steam lobby, characters in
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
            default: return false;
        }
    }
}
