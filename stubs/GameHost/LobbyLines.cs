// Stand-in host: the GameHost input lines for Steam lobbies, Photon Voice and the text chat (see README, "Host
// lines"): Steam knows a lobby, the local user enters a lobby, the game's voice client joins the voice room, a player
// speaks, a player sends a chat message.
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Steamworks;
using UnityEngine;

internal static class LobbyLines
{
    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        switch (parts[0])
        {
            case "steamlobby" when parts.Length >= 4:
                // steamlobby <id> <owner steam id> <members>/<limit> [Key=Value ...]
                var counts = parts[3].Split('/');
                var lobby = SteamLobbyHost.Add(ulong.Parse(parts[1], CultureInfo.InvariantCulture), ulong.Parse(parts[2], CultureInfo.InvariantCulture),
                    int.Parse(counts[0], CultureInfo.InvariantCulture), counts.Length > 1 ? int.Parse(counts[1], CultureInfo.InvariantCulture) : 0);
                foreach (var pair in parts.Skip(4).Select(p => p.Split('=', 2)).Where(p => p.Length == 2)) lobby.Data[pair[0]] = pair[1];
                return true;
            case "inlobby" when parts.Length == 2:
                SteamLobbyHost.RaiseLobbyEnter(ulong.Parse(parts[1], CultureInfo.InvariantCulture), EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess);
                return true;
            case "voice":
                // The game's voice client has joined the voice room of the current room.
                var voice = UnityEngine.Object.FindFirstObjectByType<PunVoiceClient>() ?? new GameObject("PunVoiceClient").AddComponent<PunVoiceClient>();
                voice.ClientState = ClientState.Joined;
                voice.Client.CurrentRoom = new Room((PhotonNetwork.CurrentRoom?.Name ?? "") + "_voice_");
                StandInGame.LinkSpeakers();
                return true;
            case "chat" when parts.Length >= 3:
                // chat <nick> <text>: that player sends a chat message (event 81: nick, text, user id, dead).
                var from = PhotonHost.Find(parts[1]);
                PhotonHost.DeliverEvent(from, 81, new object[] { from.NickName, string.Join(' ', parts.Skip(2)), from.UserId, false });
                return true;
            default:
                return false;
        }
    }
}
