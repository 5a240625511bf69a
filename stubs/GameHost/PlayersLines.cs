// Stand-in host: the GameHost input lines for Network > Players, Recent Players, Blacklist and Friends (see README, "Host
// lines"). A room also has the local Steam user and a Steam lobby; a player who joins has a Steam account, as the game
// publishes it (Photon user id and "UserID" property); friends are the local user's Steam friends; a lobby member asks
// the host for the room id.
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Steamworks;

internal static class PlayersLines
{
    public const ulong Lobby = 109775240000000001ul; // the Steam lobby of the room the `room` line creates

    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var space = line.IndexOf(' ');
        var word = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (word)
        {
            case "room":
                SteamUser.LocalId = SteamHost.NewUser("Me");
                RoomLines.Run(line);
                StandInGame.Lobby(Lobby);
                return true;
            case "join": Join(rest); return true;
            case "friend": Friend(rest); return true;
            case "roomreq":
                // A lobby member asks the host for the room id through lobby chat: the Steam user of that name, or a new one.
                var requester = SteamFriends.PersonaNames.FirstOrDefault(pair => pair.Value == rest).Key;
                SteamLobbyHost.RaiseLobbyChat(requester != 0 ? requester : SteamHost.NewUser(rest).m_SteamID);
                return true;
            default: return false;
        }
    }

    public static Photon.Realtime.Player Join(string nick)
    {
        // A friend who joins plays on the friend's own Steam account.
        var account = SteamFriends.Friends.FirstOrDefault(friend => friend.Name == nick)?.Id ?? SteamHost.NewUser(nick);
        var steamId = account.m_SteamID.ToString(CultureInfo.InvariantCulture);
        return PhotonHost.Join(nick, steamId, new Hashtable { ["UserID"] = steamId });
    }

    // "friend <name>" (online) or "friend <name> playing <lobby id>" (in the game, in that lobby).
    private static void Friend(string rest)
    {
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var playing = parts.Length >= 3 && parts[^2] == "playing";
        var name = string.Join(' ', parts, 0, playing ? parts.Length - 2 : parts.Length);
        SteamHost.AddFriend(name, playing, playing ? ulong.Parse(parts[^1], CultureInfo.InvariantCulture) : 0);
    }
}
