using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TelvaRen.Core;
using TelvaRen.Features.Self;
using TelvaRen.Features.Settings;
using TelvaRen.Runtime.Diagnostics;
using TelvaRen.Runtime.Lifecycle;
using TelvaRen.Runtime.Self;
using TelvaRen.UI;

namespace TelvaRen;

/// <summary>
/// The class BepInEx loads. Awake builds the pages, applies the stored config and the Harmony
/// patches and adds the menu; Update toggles the menu and drives rows, keybinds and autosave.
/// </summary>
[BepInPlugin(Guid, "TelvaRen", Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.mivenia.telvaren";
    public const string Version = "3.6.0";

    private readonly OwnedComponents _components = new();
    private FeatureManager? _features;
    private Harmony? _harmony;
    private bool _shutdown;

    public static Plugin? Instance { get; private set; }
    public static ManualLogSource? Log { get; private set; }
    public static MenuUI? MenuUi { get; private set; }

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        TelvaRenCrashBreadcrumbs.Initialize();
        _features = new FeatureManager(typeof(Plugin).Assembly);
        // The config comes before the menu, so MenuUI opens according to the stored flag.
        ConfigService.Initialize(_features);
        // Protections.json is read (and written with defaults when missing) before any patch can ask.
        ProtectionSettings.Initialize();
        ApplyPatches();
        MenuUi = _components.Track(gameObject.AddComponent<MenuUI>());
        MenuUi.Bind(_features, new SelectedPlayerPreviewPanel());
        _components.Track(gameObject.AddComponent<GameEventNotifier>());
        NotificationSystem.MarkReady();
        Log.LogInfo($"TelvaRen {Version} loaded: pages {string.Join(", ", _features.Categories)}; {_features.All.Count} rows.");
    }

    /// <summary>
    /// Patch classes are applied one by one, so one whose target is missing cannot stop the rest.
    /// </summary>
    private void ApplyPatches()
    {
        _harmony = new Harmony(Guid);
        var applied = 0;
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)
                     .Where(type => type.IsDefined(typeof(HarmonyPatch), false)))
        {
            try
            {
                _harmony.CreateClassProcessor(type).Patch();
                applied++;
            }
            catch (Exception ex)
            {
                Log!.LogError("Harmony patch " + type.FullName + " failed: " + ex.GetBaseException().Message);
            }
        }

        Log!.LogInfo($"Harmony: {applied} patch classes applied.");
    }

    private void Update()
    {
        MenuInputCapture.Tick();
        // Both are read every frame: each keeps its own edge and release state.
        var suppressed = RuntimeKeybinds.ShouldSuppressMenuToggle();
        var toggle = MenuControllerInput.ToggleMenuPressed() |
                     MenuInputProvider.Current.GetKeyDown(RuntimeKeybinds.MenuBind);
        if (toggle && !suppressed && MenuUi && !RuntimeKeybinds.IsCapturing && !FirstTimeTutorial.IsPending &&
            !MenuUi!.BlocksGlobalHotkeys)
            MenuUi.IsOpen = !MenuUi.IsOpen;

        // Binds fire before the rows tick, and a key capture advances in its row's tick, so the
        // key just captured does not also fire its new bind.
        RuntimeKeybinds.TickFeatureBinds(_features);
        _features?.Tick();
        // Collider restores that failed are retried here.
        CharacterColliderSuppression.Tick();
        ConfigService.Tick();
    }

    private void FixedUpdate() => _features?.FixedTick();

    private void OnApplicationQuit() => Shutdown();

    private void OnDestroy() => Shutdown();

    /// <summary>
    /// The config is saved before anything it reads is torn down.
    /// </summary>
    private void Shutdown()
    {
        if (_shutdown)
            return;
        _shutdown = true;
        ConfigService.Shutdown();
        RuntimeKeybinds.Shutdown();
        MenuUi?.Shutdown();
        _components.Dispose();
        NotificationSystem.Shutdown();
        Theme.Shutdown();
        _features?.Dispose();
        _harmony?.UnpatchAll(Guid);
        ProtectionLog.Close();
        TelvaRenCrashBreadcrumbs.Shutdown();
        MenuUi = null;
        Instance = null;
    }
}
