// Stand-in host: the GameHost input lines for the World and Items pages (see README, "Host lines"): the game's
// version label, a level, item prefabs, the HUD's inventory slots, items played in the level, pings, and the readouts
// (`slots`, `scene`, `quality`; the Performance page's parts print from PerformanceLines).
using System.Globalization;
using TMPro;
using UnityEngine;

internal static class WorldLines
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var space = line.IndexOf(' ');
        var word = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (word)
        {
            case "version": Version(rest); return true;
            case "level": StandInGame.LoadLevel(rest); return true;
            case "item": Item(rest); return true;
            case "slot": Slot(rest); return true;
            case "slots": PrintSlots(); return true;
            case "hud": PrintHud(); return true;
            case "spawn": StandInGame.Spawn(rest); return true;
            case "play": StandInGame.Play(rest); return true;
            case "ping": Ping(rest); return true;
            case "scene": PrintScene(); PerformanceLines.PrintScene(); return true;
            case "quality": PerformanceLines.PrintQuality(); return true;
            default: return false;
        }
    }

    /// <summary>The game's version label shows this text (as on its main menu); the build's version is the text without the
    /// label's leading "v".</summary>
    private static void Version(string text)
    {
        Application.VersionForStandIn = text.TrimStart('v');
        var label = new GameObject("VersionString").AddComponent<VersionString>();
        new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(label.transform, false);
        label.GetComponentInChildren<TextMeshProUGUI>(true).text = text;
    }

    /// <summary>item &lt;Prefab&gt; [weight=N] [uses=N] [fuel=N] [hunger=N] [name=Shown Name]: an item prefab in the
    /// game's database, with that carry weight, uses, starting fuel (a lantern), hunger restored (an action).</summary>
    private static void Item(string args)
    {
        var nameAt = args.IndexOf("name=", StringComparison.Ordinal);
        var shown = nameAt < 0 ? null : args[(nameAt + 5)..].Trim();
        var parts = (nameAt < 0 ? args : args[..nameAt]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var item = StandInGame.AddItemPrefab(parts[0], shown);
        foreach (var option in parts.Skip(1).Select(p => p.Split('=')))
        {
            var value = float.Parse(option[1], Inv);
            switch (option[0])
            {
                case "weight": item.carryWeight = (int)value; break;
                case "uses": item.totalUses = (int)value; break;
                case "fuel": item.gameObject.AddComponent<Lantern>().startingFuel = value; break;
                case "hunger": item.gameObject.AddComponent<Action_RestoreHunger>().restorationAmount = value; break;
            }
        }
        item.itemActions = item.GetComponents<ItemActionBase>();
    }

    /// <summary>slot &lt;1-3&gt; &lt;Prefab&gt;: the HUD's inventory slot shows that item, with all its uses and full fuel.</summary>
    private static void Slot(string args)
    {
        var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var prefab = Resources.Load<GameObject>(StandInGame.ItemFolder + "/" + parts[1]).GetComponent<Item>();
        var data = new ItemInstanceData();
        if (prefab.totalUses > 0) data.data[DataEntryKey.ItemUses] = new OptionableIntItemData { HasData = true, Value = prefab.totalUses };
        var lantern = prefab.GetComponent<Lantern>();
        if (lantern) data.data[DataEntryKey.Fuel] = new FloatItemData { Value = lantern.startingFuel };
        StandInGame.ShowInSlot(int.Parse(parts[0], Inv) - 1, prefab, data);
    }

    private static void Ping(string args)
    {
        var v = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => float.Parse(p, Inv)).ToArray();
        StandInGame.Ping(new Vector3(v[0], v[1], v[2]));
    }

    /// <summary>Prints the texts drawn on each inventory slot.</summary>
    private static void PrintSlots()
    {
        foreach (var ui in GUIManager.instance ? GUIManager.instance.items ?? Array.Empty<InventoryItemUI>() : Array.Empty<InventoryItemUI>())
            Console.WriteLine("[Slots] " + ui.name + ": " + string.Join(" | ", ui.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text)));
    }

    /// <summary>Prints the texts drawn on the HUD's canvas, with their font size.</summary>
    private static void PrintHud()
    {
        var canvas = GUIManager.instance ? GUIManager.instance.hudCanvas : null;
        var texts = canvas ? canvas.GetComponentsInChildren<TextMeshProUGUI>(true) : Array.Empty<TextMeshProUGUI>();
        Console.WriteLine("[HUD] " + string.Join(" | ", texts.Where(t => t && !string.IsNullOrEmpty(t.text)).Select(t => t.name + ": " + t.text + " (" + t.fontSize.ToString(Inv) + ")")));
    }

    /// <summary>Prints what the level's sky, lights, fog, rain, rope, lava and pings look like now.</summary>
    private static void PrintScene()
    {
        static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
        static string Material(string name)
        {
            // A renderer's property block, when it holds the colour, wins over its material, as in drawing.
            var renderer = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.name == name);
            var material = renderer ? renderer.sharedMaterial : UnityEngine.Object.FindObjectsByType<RopeBoneVisualizer>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Select(v => v.ropeMaterial).First(m => m.name == name);
            var block = new MaterialPropertyBlock();
            renderer?.GetPropertyBlock(block, 0);
            var id = Shader.PropertyToID("_Color");
            return Hex(block.HasColor(id) ? block.GetColor(id) : material.GetColor(id));
        }
        var dayNight = DayNightManager.instance;
        var rain = UnityEngine.Object.FindFirstObjectByType<StormVisual>();
        var system = rain ? rain.part[0] : null;
        var pings = UnityEngine.Object.FindObjectsByType<PointPing>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        Console.WriteLine("[Scene] sky " + Hex(Shader.GetGlobalColor(Shader.PropertyToID("SkyTopColor")))
            + (dayNight ? " | sun " + Hex(dayNight.sun.color) + (dayNight.sun.enabled ? " on" : " off")
                + " | moon " + Hex(dayNight.moon.color) + (dayNight.moon.enabled ? " on" : " off") : "")
            + " | fog " + (RenderSettings.fog ? "on" : "off")
            + (system ? " | rain " + Hex(system.main.startColor.color) + " x" + system.emission.rateOverTimeMultiplier.ToString(Inv)
                + (system.GetComponent<ParticleSystemRenderer>().enabled ? " shown" : " hidden") : "")
            + (dayNight ? " | rope " + Material("Rope") + " | lava " + Material("Lava_Surface") : "")
            + " | pings " + string.Join(", ", pings.Select(p => "x" + p.transform.localScale.x.ToString(Inv))));
    }
}
