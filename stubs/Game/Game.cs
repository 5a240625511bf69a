// Stand-in for the game's own assembly (Assembly-CSharp): plain fields; singletons are static fields the host sets.
using TMPro;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static Character observedCharacter;
    public CharacterRefs refs;
    public Vector3 VirtualCenter { get; set; }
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

namespace Zorro.Core
{
    public partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }
    }
}
