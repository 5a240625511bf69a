// Stand-in host for BepInEx + the Unity player: loads the plug-in onto "BepInEx_Manager", runs frames,
// presses keys read from stdin (one per line: a KeyCode name such as Insert/DownArrow/Return, one character to type,
// or "click <text>" to click the button drawn with that text).
using System.Reflection;
using BepInEx;
using UnityEngine;

const int IdleFramesAfterKey = 5, FramesAtEnd = 30;

StandInEngine.Reset();
var manager = new GameObject("BepInEx_Manager");

// The chainloader's job: find the [BepInPlugin] class in the plug-in assembly and add it (Awake, OnEnable).
var pluginType = Assembly.Load("TelvaRen").GetTypes()
    .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null);
manager.AddComponent(pluginType);
RunFrames(1);

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Length == 1)
        StandInEngine.QueueChar(line[0]);
    else if (WorldLines.Run(line.Trim()))
    {
        RunFrames(1 + IdleFramesAfterKey);
        continue;
    }
    else if (line.StartsWith("click ", StringComparison.OrdinalIgnoreCase))
        StandInEngine.QueueClick(StandInEngine.ButtonCenter(line[6..].Trim()));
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

static void RunFrames(int count)
{
    for (var i = 0; i < count; i++) StandInEngine.RunFrame();
}
