// Stand-in for the game's own assembly (Assembly-CSharp): plain fields; singletons are static fields the host sets.
// Plus StandInGame.Hud, the level's HUD (its canvas, the hero text and the stamina bar).
using TMPro;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static Character observedCharacter;
    public CharacterRefs refs;
    public Vector3 VirtualCenter => Center;
}

public partial class CharacterRefs
{
    public Bodypart hip;
    public Bodypart head;
    public CharacterAfflictions afflictions;
}

public partial class Bodypart : MonoBehaviour { }

public partial class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web, Arrow, Petrify, Yeti }
    public float[] currentStatuses = new float[Enum.GetValues<STATUSTYPE>().Length];
    public float[] lastAddedStatus = new float[Enum.GetValues<STATUSTYPE>().Length]; // stand-in storage for LastAddedStatus
    public List<ThornOnMe> physicalThorns = new();
    public float poisonReductionPerSecond, drowsyReductionPerSecond, hotReductionPerSecond, sporesReductionPerSecond;
    public float poisonReductionCooldown, drowsyReductionCooldown, hotReductionCooldown, sporesReductionCooldown;
    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];
    public float LastAddedStatus(STATUSTYPE type) => lastAddedStatus[(int)type];
}

public partial class ThornOnMe : MonoBehaviour
{
    public bool stuckIn;
    private float popOutTime; // read by name via reflection
}

public partial class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public StaminaBar bar;
    public Canvas hudCanvas;
    public TextMeshProUGUI heroDayText;
    public TextMeshProUGUI interactPromptText;
}

public partial class StaminaBar : MonoBehaviour
{
    public RectTransform fullBar, staminaBar, staminaBarOutline, extraBarStamina, extraBarOutline;
    public BarAffliction[] afflictions;
    private float desiredStaminaSize, desiredExtraStaminaSize; // read by name via reflection

    /// <summary>As the game's bar does each frame: the sizes follow the shown character's stamina and statuses, a full
    /// bar being the width of fullBar.</summary>
    private void Update()
    {
        var character = Character.observedCharacter ? Character.observedCharacter : Character.localCharacter;
        if (!character) return;
        var width = fullBar.sizeDelta.x;
        desiredStaminaSize = character.data.currentStamina * width;
        desiredExtraStaminaSize = character.data.extraStamina * width;
        foreach (var affliction in afflictions) affliction.size = character.refs.afflictions.GetCurrentStatus(affliction.afflictionType) * width;
    }
}

public partial class BarAffliction : MonoBehaviour
{
    public RectTransform rtf;
    public CharacterAfflictions.STATUSTYPE afflictionType;
    public float size;
}

public partial class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public float timeOfDay, dayStart, dayEnd;
}

public partial class MapHandler : Zorro.Core.Singleton<MapHandler>
{
    public string currentBiomeForStandIn = ""; // stand-in storage: what GetCurrentBiome returns
    public string GetCurrentBiome() => currentBiomeForStandIn;
}

public static partial class Ascents
{
    public static int currentAscent;
    static Ascents() => StandInEngine.Resetting += () => currentAscent = 0;
}

public partial class Item : MonoBehaviour
{
    [Flags] public enum ItemTags { None = 0, Cargo_Mimic = 1, VacuumcubeTrowel = 2 }
    public partial class ItemUIData { public string itemName; }
    public int totalUses;
    public ItemTags itemTags;
    public ItemUIData UIData;
}

public partial class Backpack : Item { }

public partial class VersionString : MonoBehaviour { }

public static partial class StandInGame
{
    /// <summary>The level's HUD: the GUIManager's canvas, its hero text (with the HUD font) and the stamina bar, 600 wide,
    /// with an affliction bar per status type.</summary>
    public static void Hud()
    {
        var manager = Gui;
        manager.hudCanvas = new GameObject("HUDCanvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        manager.heroDayText = UiPart<TextMeshProUGUI>("HeroDayText", manager.hudCanvas.transform);
        manager.heroDayText.font = new TMP_FontAsset { name = "HUD Font" };
        var bar = manager.bar = UiPart<StaminaBar>("BarGroup", manager.hudCanvas.transform);
        RectTransform Rect(string name)
        {
            var rect = UiPart<RectTransform>(name, bar.transform);
            rect.sizeDelta = new Vector2(600f, 40f);
            return rect;
        }
        bar.fullBar = Rect("FullBar");
        bar.staminaBar = Rect("Stamina");
        bar.staminaBarOutline = Rect("StaminaOutline");
        bar.extraBarStamina = Rect("ExtraStamina");
        bar.extraBarOutline = Rect("ExtraOutline");
        bar.afflictions = Enum.GetValues<CharacterAfflictions.STATUSTYPE>().Select(type =>
        {
            var affliction = UiPart<BarAffliction>(type.ToString(), bar.transform);
            affliction.rtf = (RectTransform)affliction.transform;
            affliction.afflictionType = type;
            return affliction;
        }).ToArray();
    }

    private static GUIManager Gui => GUIManager.instance ? GUIManager.instance : GUIManager.instance = new GameObject("GUIManager").AddComponent<GUIManager>();

    private static T UiPart<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }
}

namespace Zorro.Core
{
    public partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }
    }
}
