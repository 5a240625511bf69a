// Stand-in host: the GameHost input lines for the Host page (see README, "Host lines"): the airport, the baked map
// catalog, characters of the room's players and their statuses, the Steam lobby, ground, a campfire reached, the host's
// Start, a kiosk start by any player, and a fling with its readout.
using System.Globalization;
using Photon.Pun;
using UnityEngine;

internal static class HostLines
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        switch (parts[0])
        {
            case "airport": StandInGame.Airport(); return true;
            case "maps": StandInGame.Maps(int.Parse(parts[1], Inv), parts[2..]); return true;
            case "character": Character(parts); return true;
            case "status": FindCharacter(parts[1]).refs.afflictions.SetStatus(Enum.Parse<CharacterAfflictions.STATUSTYPE>(parts[2], true), float.Parse(parts[3], Inv), true); return true;
            case "lobby": StandInGame.Lobby(ulong.Parse(parts[1], Inv)); return true;
            case "ground": StandInGame.Ground(float.Parse(parts[1], Inv)); return true;
            case "campfire": StandInGame.Campfire(parts.Length > 1 ? parts[1] : "Campfire"); return true;
            case "board": StandInGame.Board(); return true;
            case "kiosk": Kiosk(parts[1]); return true;
            case "fling": Fling(parts[1], float.Parse(parts[2], Inv)); return true;
            case "speeds": PrintSpeeds(); return true;
            default: return false;
        }
    }

    /// <summary>character &lt;nick&gt; [x y z] [dead]: that room player's character in the level, with its voice parts; a
    /// remote one has a ragdoll collider and a skinned mesh.</summary>
    private static void Character(string[] parts)
    {
        var position = parts.Length >= 5
            ? new Vector3(float.Parse(parts[2], Inv), float.Parse(parts[3], Inv), float.Parse(parts[4], Inv))
            : Vector3.zero;
        if (StandInGame.AddVoice(StandInGame.AddCharacter(PhotonHost.Find(parts[1]), position, parts[^1] == "dead")) is { IsLocal: false } character)
            StandInGame.AddRemoteBody(character);
    }

    /// <summary>That player presses Start at the kiosk: the host's own start runs the kiosk's StartGame; another
    /// player's start reaches the host as the master-only load RPC.</summary>
    private static void Kiosk(string nick)
    {
        var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
        if (PhotonHost.Find(nick).IsLocal) kiosk.StartGame(Ascents.currentAscent);
        else kiosk.LoadIslandMaster(Ascents.currentAscent, null);
    }

    /// <summary>Something throws that player's ragdoll at this speed (m/s).</summary>
    private static void Fling(string nick, float speed)
    {
        foreach (var part in FindCharacter(nick).refs.ragdoll.partList) part.Rig.linearVelocity = new Vector3(speed, 0f, 0f);
    }

    private static void PrintSpeeds()
    {
        foreach (var character in global::Character.AllCharacters.Where(c => c))
            Console.WriteLine("[Speeds] " + character.name + ": " + character.refs.ragdoll.partList.Max(p => p.Rig.linearVelocity.magnitude).ToString("0.0", Inv) + " m/s");
    }

    private static Character FindCharacter(string nick) =>
        global::Character.AllCharacters.First(c => c && c.refs.view.Owner?.NickName == nick);
}
