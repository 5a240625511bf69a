// Stand-in host for BepInEx + the Unity player: loads the plug-in onto "BepInEx_Manager", runs frames,
// presses keys read from stdin (one per line: a KeyCode name such as Insert/DownArrow/Return, one character to type,
// "click <text>" to click the button drawn with that text, or "drag <n> <fraction>" to drag the n-th slider drawn), or a host
// line: "unfocus" / "focus" (the window loses or regains focus, as on alt-tab).
using System.Reflection;
using BepInEx;
using UnityEngine;

const int IdleFramesAfterKey = 5, FramesAtEnd = 30;

StandInEngine.Reset();
StandInGame.Start();
var manager = new GameObject("BepInEx_Manager");

// The chainloader's job: find the [BepInPlugin] class in the plug-in assembly and add it (Awake, OnEnable).
// Unity loads every managed assembly of the game at start (the plug-in finds Steamworks types by name).
Assembly.Load("com.rlabrecque.steamworks.net");
var pluginType = Assembly.Load("TelvaRen").GetTypes()
    .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null);
manager.AddComponent(pluginType);
RunFrames(1);

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Length == 1)
        StandInEngine.QueueChar(line[0]);
    else if (line.Trim() is "focus" or "unfocus")
        StandInEngine.SetFocus(line.Trim() == "focus");
    else if (RunHostLine(line.Trim()))
    {
        RunFrames(1 + IdleFramesAfterKey);
        continue;
    }
    else if (line.StartsWith("click ", StringComparison.OrdinalIgnoreCase))
    {
        try { StandInEngine.QueueClick(StandInEngine.ButtonCenter(line[6..].Trim())); }
        catch (InvalidOperationException)
        {
            Console.WriteLine("[Host] click: no button '" + line[6..].Trim() + "' on the last frame");
            continue;
        }
    }
    else if (line.StartsWith("drag ", StringComparison.OrdinalIgnoreCase))
    {
        // "drag <n> <fraction>": the n-th slider drawn (1 = top) is pressed in its middle and dragged to that share of its width.
        var dragArgs = line[5..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var slider = StandInEngine.SliderRect(int.Parse(dragArgs[0]) - 1);
        var to = new Vector2(slider.x + slider.width * float.Parse(dragArgs[1], System.Globalization.CultureInfo.InvariantCulture), slider.center.y);
        StandInEngine.QueueDrag(slider.center, to);
    }
    else if (Enum.TryParse<KeyCode>(line.Trim(), true, out var key) && Enum.IsDefined(key) && !char.IsDigit(line.Trim()[0]))
        StandInEngine.QueueKey(key);
    else
    {
        if (line.Trim().Length > 0) Console.Error.WriteLine("GameHost: unknown key '" + line + "'");
        continue;
    }
    RunFrames(1 + IdleFramesAfterKey);
    Console.WriteLine("[Screen] " + string.Join(" | ", StandInEngine.LastFrameText)); // what the frame drew
}

RunFrames(FramesAtEnd);
StandInEngine.Quit();

// A host line that cannot be carried out (a player not in the room, say) is reported and the run goes on.
static bool RunHostLine(string line)
{
    try
    {
        return WorldLines.Run(line) || PlayersLines.Run(line) || RoomLines.Run(line) || LobbyLines.Run(line) || HostLines.Run(line) || ProtectionLines.Run(line) || MiscLines.Run(line) || SpectateLines.Run(line) || SyncLines.Run(line) || VoiceLines.Run(line);
    }
    catch (Exception e)
    {
        Console.WriteLine("[Host] " + line + ": " + e.Message);
        return true;
    }
}

static void RunFrames(int count)
{
    for (var i = 0; i < count; i++) StandInEngine.RunFrame();
}
