// Stand-in host: the GameHost input line for Network > Players > Spectate (see README, "Host lines"): the level's main
// camera carries the game's camera scripts, so the game's camera can spectate another player.
internal static class SpectateLines
{
    /// <summary>Runs the line when it is this host line; false otherwise.</summary>
    public static bool Run(string line)
    {
        if (line != "camera") return false;
        StandInGame.AddCameraRig();
        return true;
    }
}
