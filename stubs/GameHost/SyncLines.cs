// Stand-in host: the GameHost input lines for the multiplayer stability fixes (see README, "Host lines"): the level's
// wind-chill zone whose stop never arrived, and a mushroom zombie owned by a room player.
using Photon.Pun;
using UnityEngine;

internal static class SyncLines
{
    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "windchill":
                // The wind is on and its switch is 6 s overdue: the master's stop event was missed.
                (UnityEngine.Object.FindAnyObjectByType<WindChillZone>() ?? new GameObject("WindChillZone").AddComponent<WindChillZone>()).BlowForStandIn(-6f);
                return true;
            case "zombie" when words.Length == 2:
                StandInGame.AddZombie(PhotonHost.Find(words[1]));
                return true;
            default:
                return false;
        }
    }
}
