// Stand-in for the game's own assembly (Assembly-CSharp): the sky, weather, rope, lava, ping and item types the
// World and Items pages read, plain fields; plus StandInGame, the host's hooks that load a level and fill items.
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

public partial class CharacterRefs
{
    public PhotonView view;
}

public partial class CharacterData : MonoBehaviour
{
    public bool isSkeleton, fullyConscious = true;
}

public partial class CharacterInput : MonoBehaviour
{
    public bool pingWasPressed;
}

public partial class GUIManager
{
    public InventoryItemUI[] items;
    public InventoryItemUI temporaryItem;
    public InventoryItemUI backpack;
}

public partial class InventoryItemUI : MonoBehaviour
{
    public ItemInstanceData _itemData;
    private Item _itemPrefab; // read by name via reflection
    public bool isBackpack, isTemporarySlot;
    public UnityEngine.UI.Image fuelBar;
    public TextMeshProUGUI nameText;
}

public enum DataEntryKey { ItemUses, Fuel, CookedAmount, RopeAmmo, BackpackData, Lit }

public partial class DataEntryValue { }
public partial class IntItemData : DataEntryValue { public int Value; }
public partial class FloatItemData : DataEntryValue { public float Value; }
public partial class OptionableIntItemData : DataEntryValue { public bool HasData; public int Value; }

public partial class ItemInstanceData
{
    public Dictionary<DataEntryKey, DataEntryValue> data = new();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out var entry) ? entry as T : null;
        return value != null;
    }
}

public partial class Item
{
    public int carryWeight;
    public ItemInstanceData data;
    public Renderer mainRenderer;
    public ItemActionBase[] itemActions;
    public bool overrideJetpackFuel;
    public int overrideJetpackFuelAmount;
    public float overrideJetpackFuelPerFuelMult;
}

public partial class ItemCooking : MonoBehaviour
{
    public int preCooked;
    public bool ignoreDefaultCookBehavior, wreckWhenCooked, ignoreDefaultPoisonBehavior;
    public AdditionalCookingBehavior[] additionalCookingBehaviors;
}

public partial class AdditionalCookingBehavior
{
    public int cookedAmountToTrigger;
}

public partial class ItemActionBase : MonoBehaviour { }
public partial class Action_RestoreHunger : ItemActionBase { public float restorationAmount; }
public partial class Action_BecomeSkeleton : ItemActionBase { }

public partial class Action_SuperJumpAmulet : ItemActionBase
{
    public Peak.Afflictions.Affliction affliction;
    public float petrifyPerUse;
}

public partial class BingBongShieldWhileHolding : MonoBehaviour { }
public partial class RopeShooter : MonoBehaviour { public int startAmmo; }

public partial class Lantern : MonoBehaviour
{
    public Light lanternLight;
    public float lightIntensity;
    public float startingFuel;
}

public partial class StatusFieldBase : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float statusAmountPerSecond;
    public AdditionalStatus[] additionalStatuses;

    public partial class AdditionalStatus { public CharacterAfflictions.STATUSTYPE statusType; }
}

public partial class DayNightManager
{
    public Light sun, moon;
    // Stand-in storage: the colours the current day/night profile gives the sky (top, mid, bottom), sun and moon.
    public Color[] profileSkyForStandIn = { Color.white, Color.white, Color.white };
    public Color profileSunForStandIn = Color.white, profileMoonForStandIn = Color.white;

    private void Update() => UpdateCycle();

    /// <summary>As the game's cycle does each frame: the profile's sky colours, sun and moon, both lights on.</summary>
    public void UpdateCycle()
    {
        Shader.SetGlobalColor(Shader.PropertyToID("SkyTopColor"), profileSkyForStandIn[0]);
        Shader.SetGlobalColor(Shader.PropertyToID("SkyMidColor"), profileSkyForStandIn[1]);
        Shader.SetGlobalColor(Shader.PropertyToID("SkyBottomColor"), profileSkyForStandIn[2]);
        if (sun) { sun.color = profileSunForStandIn; sun.enabled = true; }
        if (moon) { moon.color = profileMoonForStandIn; moon.enabled = true; }
    }

    private void BlendProfiles() { }
}

public partial class MapHandler
{
    public static bool Exists => Instance;
    public static MapSegment CurrentMapSegment { get; set; } // stand-in storage
    public void InitializeMap() { }

    public partial class MapSegment
    {
        public GameObject segmentParent;
        public Biome.BiomeType biome;
    }
}

public partial class Biome
{
    public enum BiomeType { Shore, Tropics, Alpine, Mesa, Roots, Volcano, Peak }
}

public partial class StormVisual : MonoBehaviour
{
    public enum StormType { Rain, Snow }
    public StormType stormType;
    public ParticleSystem[] part;
    private void Start() { }
}

public partial class Rope { public bool antigrav; }
public partial class Antigrav : MonoBehaviour { }
public partial class RopeAnchor : MonoBehaviour { public GameObject normalPart; }

public partial class RopeBoneVisualizer : MonoBehaviour
{
    public Material ghostMaterial, ropeMaterial;
    private void LateUpdate() { }
}

public partial class LavaRising : MonoBehaviour
{
    public enum RisingFieldType { LAVA, GLOOM }
    public RisingFieldType risingFieldType;
    public GameObject lava;
}

public partial class MovingLava : MonoBehaviour { }
public partial class LavaRiver : MonoBehaviour { }

public partial class PointPinger : MonoBehaviour
{
    public Character character;
    public void ReceivePoint_Rpc(Vector3 point, Vector3 hitNormal) { }
}

public partial class PointPing : MonoBehaviour
{
    public PointPinger pointPinger;
}

namespace Peak.Afflictions
{
    public partial class Affliction { }

    public partial class Affliction_HealAll
    {
        public static float GetTotalPotentialHeal(Character character, float maxHealing) => 0f;
    }
}

/// <summary>Stand-in host hooks (not game API): what loading a level, the item database, the HUD and play bring.</summary>
public static partial class StandInGame
{
    public const string ItemFolder = "0_Items";

    /// <summary>The game loads the scene: a camera, the day/night manager with its sun, moon and sky profile, fog on,
    /// a rain storm, a rope with its anchor, a lava pool with rising lava, the HUD, and what the Performance rows act on.</summary>
    public static void LoadLevel(string scene)
    {
        StandInEngine.LoadScene(scene, BuildLevel);
        Debug.Log("Level loaded: " + scene);
    }

    private static void BuildLevel()
    {
        if (!Camera.main) new GameObject("Main Camera", typeof(Camera));
        RenderSettings.fog = true;

        var dayNight = new GameObject("DayNightManager").AddComponent<DayNightManager>();
        dayNight.sun = MakeLight("Sun", new Color(1f, 0.9f, 0.7f));
        dayNight.moon = MakeLight("Moon", new Color(0.5f, 0.6f, 0.9f));
        dayNight.profileSkyForStandIn = new[] { new Color(0.2f, 0.4f, 0.9f), new Color(0.5f, 0.7f, 1f), new Color(0.9f, 0.8f, 0.7f) };
        dayNight.profileSunForStandIn = dayNight.sun.color;
        dayNight.profileMoonForStandIn = dayNight.moon.color;
        DayNightManager.instance = dayNight;
        dayNight.UpdateCycle();

        var rain = new GameObject("Rain").AddComponent<StormVisual>();
        var particles = new GameObject("RainParticles", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        particles.transform.SetParent(rain.transform, false);
        var system = particles.GetComponent<ParticleSystem>();
        var main = system.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.7f, 0.8f, 1f));
        var emission = system.emission;
        emission.rateOverTimeMultiplier = 200f;
        rain.part = new[] { system };

        var colorShader = new Shader("Standard", ("_Color", ShaderPropertyType.Color));
        var rope = new GameObject("Rope");
        rope.AddComponent<Rope>();
        var visualizer = rope.AddComponent<RopeBoneVisualizer>();
        visualizer.ghostMaterial = new Material(colorShader) { name = "RopeGhost" };
        visualizer.ropeMaterial = new Material(colorShader) { name = "Rope" };
        visualizer.ghostMaterial.SetColor("_Color", new Color(0.6f, 0.6f, 0.6f));
        visualizer.ropeMaterial.SetColor("_Color", new Color(0.7f, 0.55f, 0.4f));
        var anchor = new GameObject("RopeAnchor").AddComponent<RopeAnchor>();
        anchor.normalPart = MakeRenderer("AnchorPart", colorShader, "RopeAnchor", new Color(0.5f, 0.5f, 0.5f)).gameObject;
        anchor.normalPart.transform.SetParent(anchor.transform, false);

        Hud();
        MakeRenderer("LavaPool", colorShader, "Lava_Surface", new Color(0.9f, 0.3f, 0.05f));
        var rising = new GameObject("LavaRising").AddComponent<LavaRising>();
        rising.risingFieldType = LavaRising.RisingFieldType.LAVA;
        rising.lava = MakeRenderer("RisingLava", colorShader, "Lava_Rising", new Color(0.9f, 0.35f, 0.05f)).gameObject;
        rising.lava.transform.SetParent(rising.transform, false);
        AddPerformanceObjects();
    }

    /// <summary>An item prefab in the game's item database (Resources "0_Items/&lt;prefab&gt;"), kept inactive as prefabs are.</summary>
    public static Item AddItemPrefab(string prefab, string displayName = null)
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        var item = go.AddComponent<Item>();
        item.UIData = new Item.ItemUIData { itemName = displayName ?? prefab };
        StandInEngine.AddResource(ItemFolder + "/" + prefab, go);
        return item;
    }

    /// <summary>The HUD's inventory slot (0 to 2) shows this item prefab with its instance data; the HUD and its
    /// three slots are created on first use.</summary>
    public static InventoryItemUI ShowInSlot(int slot, Item prefab, ItemInstanceData data)
    {
        var manager = Gui;
        manager.items ??= Enumerable.Range(0, 3)
            .Select(i => new GameObject("Slot " + (i + 1), typeof(RectTransform)).AddComponent<InventoryItemUI>()).ToArray();
        var ui = manager.items[slot];
        typeof(InventoryItemUI).GetField("_itemPrefab", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(ui, prefab);
        ui._itemData = data;
        return ui;
    }

    /// <summary>A ping marker appears at this point, as after a PointPinger.ReceivePoint_Rpc.</summary>
    public static PointPing Ping(Vector3 point)
    {
        var ping = new GameObject("PointPing").AddComponent<PointPing>();
        ping.transform.position = point;
        return ping;
    }

    /// <summary>An instance of the item is in the level; the first one is spawned with an AudioSource.</summary>
    public static Item Spawn(string prefab)
    {
        var item = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault(i => i.name == prefab && i.gameObject.activeSelf);
        if (item) return item;
        item = new GameObject(prefab).AddComponent<Item>();
        var database = Resources.Load<GameObject>(ItemFolder + "/" + prefab);
        item.UIData = database ? database.GetComponent<Item>().UIData : null;
        var sound = new GameObject(prefab + " SFX");
        sound.AddComponent<AudioSource>();
        sound.transform.SetParent(item.transform, false);
        return item;
    }

    /// <summary>The item in the level (spawned if none is) plays its sound.</summary>
    public static void Play(string prefab)
    {
        foreach (var source in Spawn(prefab).GetComponentsInChildren<AudioSource>(true)) source.Play();
    }

    private static Light MakeLight(string name, Color color)
    {
        var light = new GameObject(name).AddComponent<Light>();
        light.type = LightType.Directional;
        light.color = color;
        return light;
    }

    private static Renderer MakeRenderer(string name, Shader shader, string material, Color color)
    {
        var renderer = new GameObject(name).AddComponent<Renderer>();
        renderer.sharedMaterial = new Material(shader) { name = material };
        renderer.sharedMaterial.SetColor("_Color", color);
        return renderer;
    }
}
