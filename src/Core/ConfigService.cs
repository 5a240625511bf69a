/*
 * Saves and restores the menu's settings and the state of each persistable feature as JSON files
 * in a config folder: one main file plus any number of named ones. Initialize stores the feature
 * manager and reads the main file, then applies it fully or copies only its startup flags.
 * MarkDirty and Tick together debounce auto-saves of the main file. Capture turns features into
 * FeatureState records, and Apply writes menu values back, syncs settings features, then matches
 * each stored state to a feature by id, then by name, then by a legacy mapping. While applying,
 * IsApplying is set, so MarkDirty calls are ignored; afterwards keybinds are flushed. Helper
 * methods clean up names, resolve file names inside the config folder, keep metadata timestamps
 * and copy older config_*.json files into the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TelvaRen.Features.Settings;
using TelvaRen.UI;
using TelvaRen.UI.Features;
using Newtonsoft.Json;
using UnityEngine;

namespace TelvaRen.Core
{
    public static class ConfigService
    {
        /// <summary>
        /// Written into every saved file. ShouldApplyEnabled compares a loaded file's version
        /// against 2.
        /// </summary>
        private const int ConfigVersion = 4;
        /// <summary>
        /// Seconds of unscaled time between the last MarkDirty call and the auto-save that follows
        /// it.
        /// </summary>
        private const float AutoSaveDelay = 1f;
        /// <summary>
        /// Display names and sanitized file names are cut to this many characters before trimming.
        /// </summary>
        private const int MaxConfigNameLength = 64;
        private const int MaxConfigNoteLength = 220;
        /// <summary>
        /// States saved under this id, or under the matching display name, are redirected to the
        /// mob cull distance feature by ResolveLegacyFeature.
        /// </summary>
        private const string LegacyDistantMobUpdateCullId = "TelvaRen.Features.Visuals.DistantMobUpdateCull";
        private const string MobCullDistanceId = "TelvaRen.Features.Visuals.MobCullDistance";
        private const string ConfigFolderName = "Configs";
        /// <summary>
        /// Set by Initialize and cleared by Shutdown. Saving returns false and feature states are
        /// skipped while it is null.
        /// </summary>
        private static FeatureManager? _features;
        private static bool _initialized;
        /// <summary>
        /// True when the main file is behind the live state. Only a save to ConfigPath clears it,
        /// and so do load and startup.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Unscaled-time deadline for the next auto-save. Each MarkDirty call and each Tick that
        /// saves moves it forward.
        /// </summary>
        private static float _nextAutoSaveAt;

        /// <summary>
        /// True while a stored config is being applied. Tick and MarkDirty do nothing while it is
        /// set, so changes made by Apply itself never schedule a save.
        /// </summary>
        public static bool IsApplying { get; private set; }
        /// <summary>
        /// Set by Shutdown and reset by Initialize. It blocks Tick and MarkDirty in between.
        /// </summary>
        public static bool IsShuttingDown { get; private set; }
        public static string ConfigDirectory => AppDataPaths.DirectoryPath(ConfigFolderName);

        public static string ConfigPath
        {
            get => Path.Combine(ConfigDirectory, "config.json");
        }

        /// <summary>
        /// Sanitizes the name first. For example, "My Setup" becomes Configs/config_My_Setup.json.
        /// </summary>
        public static string GetNamedConfigPath(string configName)
        {
            return Path.Combine(ConfigDirectory, BuildNamedConfigFileName(configName));
        }

        public static string NormalizeConfigName(string value)
        {
            return SanitizeConfigName(value);
        }

        /// <summary>
        /// Migrates legacy files, makes sure the folder exists, then lists the top-level .json
        /// files except the two auxiliary ones. The main file comes first, then the rest by display
        /// name and file name, ignoring case. Each entry parses its whole file to get metadata. Any
        /// failure is logged and gives an empty list.
        /// </summary>
        public static IReadOnlyList<ConfigFileEntry> GetConfigFiles()
        {
            try
            {
                // Runs first, so legacy config_*.json files copied in here already show up in this
                // listing.
                MigrateConfigFiles();

                if (!Directory.Exists(ConfigDirectory))
                {
                    Directory.CreateDirectory(ConfigDirectory);
                }

                var entries = new List<ConfigFileEntry>();
                entries.AddRange(
                    Directory.GetFiles(ConfigDirectory, "*.json", SearchOption.TopDirectoryOnly)
                        .Where(path => !IsAuxiliaryConfigFile(path))
                        .Select(CreateConfigFileEntry)
                        .OrderByDescending(entry => entry.IsMain)
                        .ThenBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(entry => entry.FileName, StringComparer.OrdinalIgnoreCase));

                return entries;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Failed to list config files: " + ex.Message);
                return Array.Empty<ConfigFileEntry>();
            }
        }

        /// <summary>
        /// Resets every flag, so it can be called again after Shutdown. If the main file is missing
        /// or can't be parsed, it returns, leaving MenuConfig and the features as they are.
        /// </summary>
        public static void Initialize(FeatureManager features)
        {
            _features = features;
            _initialized = true;
            IsApplying = false;
            IsShuttingDown = false;
            _dirty = false;
            AppDataPaths.EnsureGameStructure();

            if (!TryRead(out var config))
            {
                return;
            }

            IsApplying = true;
            try
            {
                // The stored flags must be copied before the AutoLoadOnStart check below, because
                // that check should read the value from the file, not the default.
                ApplyStoredConfigFlags(config);
                if (MenuConfig.AutoLoadOnStart)
                {
                    Apply(config!);
                }
                else
                {
                    // With auto-load off, only the three startup flags come from the file, but
                    // settings features are still synced to them.
                    SyncSettingsFeatures();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("Failed to apply startup config: " + ex);
            }
            finally
            {
                IsApplying = false;
                // Cleared even after a failed apply, so nothing changed during startup is
                // auto-saved right away.
                _dirty = false;
                FlushKeybindsAfterApply();
            }
        }

        /// <summary>
        /// Saves the main file only when it is initialized, not applying or shutting down, dirty,
        /// auto-save is on, and the deadline has passed. For example, changes at t=10.0 and t=10.6
        /// push the deadline to 11.6, and the single save happens on the first Tick at or after
        /// 11.6.
        /// </summary>
        public static void Tick()
        {
            if (!_initialized || IsApplying || IsShuttingDown)
            {
                return;
            }

            if (!_dirty || !MenuConfig.AutoSave)
            {
                return;
            }

            if (Time.unscaledTime < _nextAutoSaveAt)
            {
                return;
            }

            // The deadline moves before the save is tried. A failed save leaves _dirty true, so it
            // is retried at most once per AutoSaveDelay.
            _nextAutoSaveAt = Time.unscaledTime + AutoSaveDelay;
            SaveCurrent(logSuccess: false);
        }

        /// <summary>
        /// Ignored when auto-save is off. Later changes then leave the file behind until a manual
        /// save.
        /// </summary>
        public static void MarkDirty()
        {
            if (!_initialized || IsApplying || IsShuttingDown || !MenuConfig.AutoSave)
            {
                return;
            }

            _dirty = true;
            _nextAutoSaveAt = Time.unscaledTime + AutoSaveDelay;
        }

        /// <summary>
        /// Writes the main file with display name "Main". Because noteProvided is false, the note
        /// already stored in the file is kept.
        /// </summary>
        public static bool SaveCurrent(bool logSuccess = true)
        {
            MigrateConfigFiles();
            return SaveCurrentToPath(ConfigPath, logSuccess, "Main", null, false);
        }

        /// <summary>
        /// Passes an empty note with noteProvided true. Saving over an existing named config
        /// through this overload therefore clears its note.
        /// </summary>
        public static bool SaveCurrentAs(string configName, bool logSuccess = true)
        {
            return SaveCurrentAs(configName, string.Empty, logSuccess);
        }

        /// <summary>
        /// The sanitized name is also the display name, so "My Setup" is shown as "My_Setup".
        /// </summary>
        public static bool SaveCurrentAs(string configName, string? note, bool logSuccess = true)
        {
            var safeName = SanitizeConfigName(configName);
            return SaveCurrentToPath(GetNamedConfigPath(safeName), logSuccess, safeName, note, true);
        }

        /// <summary>
        /// Keeps the target file's stored display name and note. Returns false when
        /// ResolveConfigFilePath rejects the name.
        /// </summary>
        public static bool SaveToFile(string fileName, bool logSuccess = true)
        {
            var path = ResolveConfigFilePath(fileName);
            return !string.IsNullOrEmpty(path) && SaveCurrentToPath(path!, logSuccess, null, null, false);
        }

        /// <summary>
        /// Like the overload above, but replaces the stored note with the given one.
        /// </summary>
        public static bool SaveToFile(string fileName, string note, bool logSuccess = true)
        {
            var path = ResolveConfigFilePath(fileName);
            return !string.IsNullOrEmpty(path) && SaveCurrentToPath(path!, logSuccess, null, note, true);
        }

        /// <summary>
        /// Returns false before Initialize or after Shutdown. Every exception is logged and turned
        /// into false.
        /// </summary>
        private static bool SaveCurrentToPath(string path, bool logSuccess, string? displayName, string? note, bool noteProvided)
        {
            if (_features == null)
            {
                return false;
            }

            try
            {
                // GetDirectoryName can return null for a root path. In that case the config folder
                // is created instead.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ConfigDirectory);
                // BuildMetadata reads the file that is about to be overwritten, so its creation
                // time and unspecified fields survive the save.
                var json = JsonConvert.SerializeObject(Capture(BuildMetadata(path, displayName, note, noteProvided)), Formatting.Indented);
                AtomicFile.WriteAllText(path, json);
                // Only a save to the main file counts as catching up. Saving a named copy leaves
                // _dirty as it was.
                if (PathsEqual(path, ConfigPath))
                {
                    _dirty = false;
                }

                if (logSuccess)
                {
                    Plugin.Log?.LogInfo("Saved config to " + path);
                }

                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("Failed to save config: " + ex);
                return false;
            }
        }

        public static bool LoadCurrent()
        {
            MigrateConfigFiles();
            // Only the main-file load migrates legacy files first. Named and file loads read the
            // folder as it is.
            return LoadFromPath(ConfigPath, migrateLegacy: true);
        }

        public static bool LoadNamed(string configName)
        {
            // GetNamedConfigPath sanitizes the name, so "My Setup" and "My_Setup" load the same
            // file.
            return LoadFromPath(GetNamedConfigPath(configName), migrateLegacy: false);
        }

        public static bool LoadFile(string fileName)
        {
            var path = ResolveConfigFilePath(fileName);
            return !string.IsNullOrEmpty(path) && LoadFromPath(path!, migrateLegacy: false);
        }

        /// <summary>
        /// Refuses empty or auxiliary names, missing files and the main config.json.
        /// </summary>
        public static bool DeleteFile(string fileName)
        {
            var path = ResolveConfigFilePath(fileName);
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || PathsEqual(path!, ConfigPath))
            {
                return false;
            }

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Failed to delete config " + fileName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The main file can't be renamed, and an existing file with the target name is never
        /// overwritten.
        /// </summary>
        public static bool RenameFile(string fileName, string newConfigName)
        {
            var path = ResolveConfigFilePath(fileName);
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || PathsEqual(path!, ConfigPath))
            {
                return false;
            }

            var safeName = SanitizeConfigName(newConfigName);
            var nextPath = GetNamedConfigPath(safeName);
            // For example, renaming config_My_Setup.json to "My Setup" resolves to the same path,
            // so only the display name and timestamp are rewritten.
            if (PathsEqual(path!, nextPath))
            {
                return UpdateMetadata(path!, safeName, null, false);
            }

            if (File.Exists(nextPath))
            {
                return false;
            }

            try
            {
                if (!TryRead(path!, migrateLegacy: false, out var config))
                {
                    return false;
                }

                // Metadata is built from the old path, so the file's original creation time and
                // note carry over to the new file.
                config!.metadata = BuildMetadata(path!, safeName, null, false);
                config.metadata.displayName = safeName;
                config.metadata.updatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                Directory.CreateDirectory(ConfigDirectory);
                // The new file is written before the old one is deleted, so a failed write leaves
                // the original in place. If the delete then fails, both files exist and false is
                // returned.
                AtomicFile.WriteAllText(nextPath, JsonConvert.SerializeObject(config, Formatting.Indented));
                File.Delete(path);
                Plugin.Log?.LogInfo("Renamed config " + path + " to " + nextPath);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Failed to rename config " + fileName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rewrites only the metadata. The note is cleaned and cut to MaxConfigNoteLength.
        /// </summary>
        public static bool UpdateFileNote(string fileName, string note)
        {
            var path = ResolveConfigFilePath(fileName);
            return !string.IsNullOrEmpty(path) && File.Exists(path) && UpdateMetadata(path!, null, note, true);
        }

        /// <summary>
        /// IsApplying is set only after the read succeeds, so a missing or bad file changes
        /// nothing. _dirty is cleared whether the apply succeeds or not.
        /// </summary>
        private static bool LoadFromPath(string path, bool migrateLegacy)
        {
            if (!TryRead(path, migrateLegacy, out var config))
            {
                return false;
            }

            IsApplying = true;
            try
            {
                Apply(config!);
                _dirty = false;
                Plugin.Log?.LogInfo("Loaded config from " + path);
                return true;
            }
            catch (Exception ex)
            {
                _dirty = false;
                Plugin.Log?.LogError("Failed to apply config from " + path + ": " + ex);
                return false;
            }
            finally
            {
                IsApplying = false;
                FlushKeybindsAfterApply();
            }
        }

        /// <summary>
        /// Keybinds set by ApplyMenuConfig and ApplyFeatureStates are persisted once after a whole
        /// apply. A failure here is only logged and doesn't fail the load.
        /// </summary>
        private static void FlushKeybindsAfterApply()
        {
            try
            {
                RuntimeKeybinds.FlushPendingSave();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Failed to persist loaded keybinds: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes one final save only when auto-save is on and changes are pending. Afterwards Tick
        /// and MarkDirty stay inert until Initialize runs again.
        /// </summary>
        public static void Shutdown()
        {
            if (_initialized && !IsApplying && MenuConfig.AutoSave && _dirty)
            {
                SaveCurrent(true);
            }

            IsShuttingDown = true;
            _initialized = false;
            _features = null;
        }

        /// <summary>
        /// Dereferences _features without a check. Its only caller, SaveCurrentToPath, returns
        /// early when _features is null.
        /// </summary>
        private static TelvaRenConfig Capture(ConfigMetadataState metadata)
        {
            var config = new TelvaRenConfig
            {
                version = ConfigVersion,
                metadata = metadata,
                menu = CaptureMenuConfig(),
                features = new List<FeatureState>()
            };

            foreach (var feature in _features!.All)
            {
                if (!ShouldPersist(feature))
                {
                    continue;
                }

                var state = new FeatureState
                {
                    id = GetFeatureId(feature),
                    name = feature.Name,
                    enabled = feature.Enabled
                };

                // The type checks run in order, and only the first match stores a value, so a
                // feature records a number, a colour or text, never more than one.
                if (feature is NumberFeature number)
                {
                    state.hasNumber = true;
                    state.numberValue = number.Value;
                }
                else if (feature is ColorFeature color)
                {
                    state.hasColor = true;
                    state.colorR = color.Value.r;
                    state.colorG = color.Value.g;
                    state.colorB = color.Value.b;

                    // The override flag is saved so ApplyFeatureStates can restore whether the
                    // custom colour is active and not just its value.
                    if (color is IColorOverrideState colorOverride)
                    {
                        state.hasColorOverride = true;
                        state.colorOverrideActive = colorOverride.ColorOverrideActive;
                    }
                }
                else if (feature is TextFeature text)
                {
                    state.hasText = true;
                    state.textValue = text.Value;
                }

                // A keybind is recorded only when one is registered. On load, a missing keybind
                // clears the feature's bind to None.
                if (RuntimeKeybinds.TryGetFeatureBind(GetFeatureId(feature), out var keybind))
                {
                    state.hasKeybind = true;
                    state.keybind = keybind.ToString();
                }

                config.features.Add(state);
            }

            return config;
        }

        private static MenuConfigState CaptureMenuConfig()
        {
            // The alpha channel isn't stored. ApplyMenuConfig rebuilds the accent colour with
            // alpha 1.
            var accent = MenuConfig.AccentColor;
            return new MenuConfigState
            {
                presetIndex = MenuConfig.PresetIndex,
                accentR = accent.r,
                accentG = accent.g,
                accentB = accent.b,
                menuWidth = MenuConfig.MenuWidth,
                uiScale = MenuConfig.UIScale,
                highlightLerpSpeed = MenuConfig.HighlightLerpSpeed,
                maxVisibleRows = MenuConfig.MaxVisibleRows,
                showBreadcrumb = MenuConfig.ShowBreadcrumb,
                showDescription = MenuConfig.ShowDescription,
                showFooter = MenuConfig.ShowFooter,
                showScrollbar = MenuConfig.ShowScrollbar,
                autoSave = MenuConfig.AutoSave,
                autoLoadOnStart = MenuConfig.AutoLoadOnStart,
                openMenuOnLaunch = MenuConfig.OpenMenuOnLaunch,
                useClickGui = MenuConfig.UseClickGui,
                menuBind = RuntimeKeybinds.MenuBind.ToString()
            };
        }

        /// <summary>
        /// Missing metadata gives empty note and timestamp strings and a display name taken from
        /// the file name.
        /// </summary>
        private static ConfigFileEntry CreateConfigFileEntry(string path)
        {
            var fileName = Path.GetFileName(path);
            var metadata = TryReadMetadata(path);
            return new ConfigFileEntry(
                fileName,
                path,
                GetDisplayName(fileName, metadata),
                metadata?.note ?? string.Empty,
                metadata?.createdAtUtc ?? string.Empty,
                metadata?.updatedAtUtc ?? string.Empty);
        }

        /// <summary>
        /// Parses the whole config file to reach its metadata. A missing file, bad JSON or a file
        /// without metadata all give null, and that is never logged.
        /// </summary>
        private static ConfigMetadataState? TryReadMetadata(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<TelvaRenConfig>(File.ReadAllText(path))?.metadata;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The display name is taken from the explicit argument first, then the file's stored one,
        /// then one built from the file name. The note is replaced only when noteProvided is true,
        /// even if the new note is null, which clears it. The creation time is kept unless it is
        /// blank, and the update time is always now.
        /// </summary>
        private static ConfigMetadataState BuildMetadata(string path, string? displayName, string? note, bool noteProvided)
        {
            var old = TryReadMetadata(path);
            var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            var fileName = Path.GetFileName(path);
            return new ConfigMetadataState
            {
                displayName = CleanDisplayName(displayName ?? old?.displayName ?? BuildDisplayName(fileName)),
                note = CleanNote(noteProvided ? note : old?.note),
                createdAtUtc = string.IsNullOrWhiteSpace(old?.createdAtUtc) ? now : old!.createdAtUtc,
                updatedAtUtc = now
            };
        }

        /// <summary>
        /// Reads the whole file and writes it back with only the metadata rebuilt. The features and
        /// menu sections are written unchanged.
        /// </summary>
        private static bool UpdateMetadata(string path, string? displayName, string? note, bool noteProvided)
        {
            try
            {
                if (!TryRead(path, migrateLegacy: false, out var config))
                {
                    return false;
                }

                config!.metadata = BuildMetadata(path, displayName, note, noteProvided);
                AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Failed to update config metadata: " + ex.Message);
                return false;
            }
        }

        private static bool TryRead(out TelvaRenConfig? config)
        {
            return TryRead(ConfigPath, migrateLegacy: true, out config);
        }

        /// <summary>
        /// Returns false for a missing file, a parse error (which is logged) or a file whose JSON
        /// is the literal null.
        /// </summary>
        private static bool TryRead(string path, bool migrateLegacy, out TelvaRenConfig? config)
        {
            config = null;

            try
            {
                if (migrateLegacy)
                {
                    MigrateConfigFiles();
                }

                if (!File.Exists(path))
                {
                    return false;
                }

                var json = File.ReadAllText(path);
                config = JsonConvert.DeserializeObject<TelvaRenConfig>(json);
                return config != null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("Failed to read config: " + ex);
                return false;
            }
        }

        /// <summary>
        /// The menu section is applied before SyncSettingsFeatures, so SyncFromConfig runs after
        /// the new MenuConfig values are assigned. Feature states come last.
        /// </summary>
        private static void Apply(TelvaRenConfig config)
        {
            if (config == null)
            {
                return;
            }

            ApplyMenuConfig(config.menu);
            SyncSettingsFeatures();
            ApplyFeatureStates(config.features!, config.version);
        }

        /// <summary>
        /// Copies only the three startup flags, so Initialize can decide whether to auto-load
        /// without applying anything else.
        /// </summary>
        private static void ApplyStoredConfigFlags(TelvaRenConfig? config)
        {
            if (config?.menu == null)
            {
                return;
            }

            MenuConfig.AutoSave = config.menu.autoSave;
            MenuConfig.AutoLoadOnStart = config.menu.autoLoadOnStart;
            MenuConfig.OpenMenuOnLaunch = config.menu.openMenuOnLaunch;
        }

        private static void ApplyMenuConfig(MenuConfigState? menu)
        {
            if (menu == null)
            {
                return;
            }

            // Keeps the index inside the preset array. With 4 presets, a stored 9 becomes 3 and a
            // stored -1 becomes 0.
            MenuConfig.PresetIndex = Mathf.Clamp(menu.presetIndex, 0, MenuConfig.Presets.Length - 1);
            MenuConfig.SetAccentColor(new Color(menu.accentR, menu.accentG, menu.accentB, 1f));
            MenuConfig.MenuWidth = NumericValue.Clamp(menu.menuWidth, 380f, 720f, 480f);
            MenuConfig.SetUIScale(menu.uiScale);
            MenuConfig.HighlightLerpSpeed = NumericValue.Clamp(menu.highlightLerpSpeed, 4f, 40f, 18f);
            // A stored 0 becomes 1 and a stored 50 becomes 32.
            MenuConfig.MaxVisibleRows = Mathf.Clamp(menu.maxVisibleRows, 1, 32);
            MenuConfig.ShowBreadcrumb = menu.showBreadcrumb;
            MenuConfig.ShowDescription = menu.showDescription;
            MenuConfig.ShowFooter = menu.showFooter;
            MenuConfig.ShowScrollbar = menu.showScrollbar;
            MenuConfig.AutoSave = menu.autoSave;
            MenuConfig.AutoLoadOnStart = menu.autoLoadOnStart;
            MenuConfig.OpenMenuOnLaunch = menu.openMenuOnLaunch;
            MenuConfig.UseClickGui = menu.useClickGui;

            // A menu bind that is empty or not a KeyCode name leaves the current menu bind
            // unchanged.
            if (!string.IsNullOrEmpty(menu.menuBind) &&
                Enum.TryParse<KeyCode>(menu.menuBind, true, out var menuBind))
            {
                RuntimeKeybinds.SetMenuBindFromConfig(menuBind);
            }
        }

        /// <summary>
        /// Only persistable features are matched. Stored states that match no feature are skipped,
        /// and features without a state keep their current values.
        /// </summary>
        private static void ApplyFeatureStates(List<FeatureState> states, int configVersion)
        {
            if (states == null || _features == null)
            {
                return;
            }

            var byId = new Dictionary<string, Feature>();
            var byName = new Dictionary<string, Feature>(StringComparer.Ordinal);
            foreach (var feature in _features.All.Where(ShouldPersist))
            {
                var id = GetFeatureId(feature);
                // Ids use the default case-sensitive comparer. If two features share an id, the
                // later one wins.
                byId[id] = feature;
                if (!string.IsNullOrEmpty(feature.Name))
                {
                    // TryAdd keeps the first feature for a display name that appears more than
                    // once.
                    byName.TryAdd(feature.Name, feature);
                }
            }

            foreach (var state in states)
            {
                if (state == null)
                {
                    continue;
                }

                Feature? feature = null;
                if (!string.IsNullOrEmpty(state.id))
                {
                    byId.TryGetValue(state.id!, out feature);
                }

                if (feature == null && !string.IsNullOrEmpty(state.name))
                {
                    byName.TryGetValue(state.name!, out feature);
                }

                // Name lookup runs only when the id misses, which lets states saved under an older
                // id still find their feature.
                feature ??= ResolveLegacyFeature(state, byId);

                if (feature == null)
                {
                    continue;
                }

                // Both the stored flag and the live type must agree. A state saved as a number is
                // skipped if the feature is no longer a NumberFeature.
                if (state.hasNumber && feature is NumberFeature number)
                {
                    number.SetValue(state.numberValue);
                }

                if (state.hasColor && feature is ColorFeature color)
                {
                    var value = new Color(state.colorR, state.colorG, state.colorB, 1f);
                    if (color is IColorOverrideState colorOverride)
                    {
                        // Files written before hasColorOverride existed deserialize it as false,
                        // and the override is then treated as active.
                        colorOverride.ApplyColorOverride(value, !state.hasColorOverride || state.colorOverrideActive);
                    }
                    else
                    {
                        color.SetColor(value);
                    }
                }

                if (state.hasText && feature is TextFeature text)
                {
                    text.SetText(state.textValue ?? string.Empty);
                }

                if (state.hasKeybind)
                {
                    var keybind = KeyCode.None;
                    if (!string.IsNullOrEmpty(state.keybind))
                    {
                        // TryParse sets the out value to KeyCode.None when parsing fails, so an
                        // unknown key name clears the bind.
                        Enum.TryParse(state.keybind, true, out keybind);
                    }

                    RuntimeKeybinds.SetFeatureBindFromConfig(GetFeatureId(feature), keybind);
                }
                else
                {
                    // Every matched feature gets its bind set, so a bind registered before loading
                    // is removed when the file holds none.
                    RuntimeKeybinds.SetFeatureBindFromConfig(GetFeatureId(feature), KeyCode.None);
                }

                // Enabled is applied after the value, colour, text and keybind, and only for
                // features that CanToggleFromConfig allows.
                if (CanToggleFromConfig(feature) && ShouldApplyEnabled(state, feature, configVersion))
                {
                    feature.Enabled = state.enabled;
                }
            }
        }

        /// <summary>
        /// Maps a state from the legacy distant-mob-update-cull feature, found by id or by its old
        /// display name, onto the mob cull distance feature. This works only when that feature is
        /// registered.
        /// </summary>
        private static Feature? ResolveLegacyFeature(FeatureState state, Dictionary<string, Feature> byId)
        {
            if (state == null || byId == null)
            {
                return null;
            }

            if ((!string.Equals(state.id, LegacyDistantMobUpdateCullId, StringComparison.Ordinal) &&
                 !string.Equals(state.name, "Distant Mob Update Cull", StringComparison.Ordinal)) ||
                !byId.TryGetValue(MobCullDistanceId, out var mobCull))
            {
                return null;
            }

            return mobCull;
        }

        public static void SyncSettingsFeaturesNow()
        {
            SyncSettingsFeatures();
        }

        private static void SyncSettingsFeatures()
        {
            if (_features == null)
            {
                return;
            }

            foreach (var feature in _features.All)
            {
                if (feature is ISettingsFeature settingsFeature)
                {
                    settingsFeature.SyncFromConfig();
                }
            }
        }

        /// <summary>
        /// Menu structure, transient and settings features are never written as feature states and
        /// never matched on load.
        /// </summary>
        private static bool ShouldPersist(Feature feature)
        {
            return feature != null &&
                   feature is not ButtonFeature &&
                   feature is not SubmenuFeature &&
                   feature is not SeparatorFeature &&
                   feature is not InfoFeature &&
                   feature is not IMenuRowProvider &&
                   feature is not IMenuSidePanelProvider &&
                   feature is not ITransientFeature &&
                   feature is not ISettingsFeature;
        }

        /// <summary>
        /// A NumberFeature that isn't a NumberBoolFeature gives false, and any colour or text
        /// feature gives false. Everything else gives true. For example, a plain toggle or a
        /// NumberBoolFeature can be toggled, but a ColorFeature can't.
        /// </summary>
        private static bool CanToggleFromConfig(Feature feature)
        {
            return feature is not NumberFeature || feature is NumberBoolFeature
                ? feature is not ColorFeature && feature is not TextFeature
                : false;
        }

        /// <summary>
        /// Blocks the enabled flag only in files older than version 2, and only when both the
        /// feature and the state carry the mob cull distance id. A legacy state redirected by
        /// ResolveLegacyFeature has a different id, so its enabled flag still applies.
        /// </summary>
        private static bool ShouldApplyEnabled(FeatureState state, Feature feature, int configVersion)
        {
            return configVersion >= 2 ||
                   !string.Equals(GetFeatureId(feature), MobCullDistanceId, StringComparison.Ordinal) ||
                   !string.Equals(state.id, MobCullDistanceId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Config states and runtime keybinds use the same id, so binds can be looked up by a
        /// feature's stored id.
        /// </summary>
        private static string GetFeatureId(Feature feature)
        {
            return RuntimeKeybinds.GetFeatureId(feature);
        }

        private static string BuildNamedConfigFileName(string configName)
        {
            return "config_" + SanitizeConfigName(configName) + ".json";
        }

        private static string GetDisplayName(string fileName, ConfigMetadataState? metadata)
        {
            var displayName = metadata?.displayName ?? BuildDisplayName(fileName);
            return CleanDisplayName(displayName);
        }

        /// <summary>
        /// "config.json" becomes "Main", "config_night_run.json" becomes "night run", and
        /// "config_.json" becomes "Custom".
        /// </summary>
        private static string BuildDisplayName(string fileName)
        {
            if (string.Equals(fileName, "config.json", StringComparison.OrdinalIgnoreCase))
            {
                return "Main";
            }

            var name = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            if (name.StartsWith("config_", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring("config_".Length);
            }

            name = name.Replace('_', ' ').Trim();
            return string.IsNullOrWhiteSpace(name) ? "Custom" : name;
        }

        /// <summary>
        /// A blank value becomes "1". Longer names are cut to 64 characters and trimmed again, and
        /// a result that is then blank also becomes "1".
        /// </summary>
        private static string CleanDisplayName(string value)
        {
            var name = string.IsNullOrWhiteSpace(value) ? "1" : value.Trim();
            if (name.Length > MaxConfigNameLength)
            {
                name = name.Substring(0, MaxConfigNameLength).Trim();
            }
            return string.IsNullOrWhiteSpace(name) ? "1" : name;
        }

        private static string CleanNote(string? value)
        {
            // Each CR and LF becomes its own space, so "a\r\nb" becomes "a  b" with two spaces
            // before the 220-character cut.
            var note = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return note.Length <= MaxConfigNoteLength ? note : note.Substring(0, MaxConfigNoteLength).Trim();
        }

        /// <summary>
        /// For example, "config_Night Run" has its prefix dropped and its spaces turned into
        /// underscores, giving "Night_Run". GetFileNameWithoutExtension runs first, so "a/b" keeps
        /// only "b" and "v1.2" becomes "v1". A name made only of underscores ends up as "1".
        /// </summary>
        private static string SanitizeConfigName(string value)
        {
            var name = CleanDisplayName(value);
            name = Path.GetFileNameWithoutExtension(name);
            if (name.StartsWith("config_", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring("config_".Length);
            }

            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }

            name = name.Replace(' ', '_').Trim('_');
            return string.IsNullOrWhiteSpace(name) ? "1" : name;
        }

        private static bool PathsEqual(string left, string right)
        {
            try
            {
                // Compares absolute paths without regard to case. If normalization throws, the raw
                // strings are compared instead.
                return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void MigrateConfigFiles()
        {
            // The main config.json is handled by AppDataPaths. The loops below cover only named
            // config_*.json files.
            AppDataPaths.MigrateFileToDirectory("config.json", ConfigFolderName);

            try
            {
                Directory.CreateDirectory(ConfigDirectory);
                if (!Directory.Exists(AppDataPaths.GameDirectory))
                {
                    return;
                }

                // Files are copied without overwriting, so a file already in the config folder
                // always wins. The source files are left where they were.
                foreach (var source in Directory.GetFiles(AppDataPaths.GameDirectory, "config_*.json", SearchOption.TopDirectoryOnly))
                {
                    var destination = Path.Combine(ConfigDirectory, Path.GetFileName(source));
                    if (!File.Exists(destination))
                    {
                        File.Copy(source, destination, false);
                    }
                }

                // This folder is reached only when GameDirectory exists, because the early return
                // above skips it otherwise.
                var rootDirectory = AppDataPaths.RootDirectory;
                if (!Directory.Exists(rootDirectory))
                {
                    return;
                }

                foreach (var source in Directory.GetFiles(rootDirectory, "config_*.json", SearchOption.TopDirectoryOnly))
                {
                    var destination = Path.Combine(ConfigDirectory, Path.GetFileName(source));
                    if (!File.Exists(destination))
                    {
                        File.Copy(source, destination, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Failed to migrate config files: " + ex.Message);
            }
        }

        /// <summary>
        /// Path.GetFileName removes any directory part, so the result always points inside the
        /// config folder. Auxiliary names are rejected with or without .json. A name ending in
        /// .json is used as given. Otherwise an exact "name.json" is preferred if it exists, else
        /// the name is sanitized into config_&lt;name&gt;.json. For example, "Night Run" gives
        /// "Night Run.json" when present, or else config_Night_Run.json.
        /// </summary>
        private static string? ResolveConfigFilePath(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            var safeName = Path.GetFileName(fileName.Trim());
            if (string.IsNullOrWhiteSpace(safeName))
            {
                return null;
            }

            if (IsAuxiliaryConfigFile(safeName) || IsAuxiliaryConfigFile(safeName + ".json"))
            {
                return null;
            }

            if (safeName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(ConfigDirectory, safeName);
            }

            var jsonName = safeName + ".json";
            var exactPath = Path.Combine(ConfigDirectory, jsonName);
            if (File.Exists(exactPath))
            {
                return exactPath;
            }

            safeName = BuildNamedConfigFileName(safeName);
            return Path.Combine(ConfigDirectory, safeName);
        }

        /// <summary>
        /// These two JSON files share the config folder but are not configs. They are left out of
        /// listing, loading, saving and deletion by name.
        /// </summary>
        private static bool IsAuxiliaryConfigFile(string path)
        {
            var fileName = Path.GetFileName(path);
            return string.Equals(fileName, "AfflictionRates.json", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileName, "Protections.json", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Field names are the JSON keys in every saved file, so renaming one makes older files lose
    /// that value on load.
    /// </summary>
    [Serializable]
    public class TelvaRenConfig
    {
        public int version;
        public ConfigMetadataState? metadata;
        public MenuConfigState? menu;
        /// <summary>
        /// Can be null in a file. ApplyFeatureStates then returns without touching any feature.
        /// </summary>
        public List<FeatureState>? features;
    }

    /// <summary>
    /// Each has* flag marks whether its value fields are meaningful. Older files that lack a flag
    /// deserialize it as false, and that value is then skipped.
    /// </summary>
    [Serializable]
    public class FeatureState
    {
        public string? id;
        public string? name;
        public bool enabled;
        public bool hasNumber;
        public float numberValue;
        public bool hasColor;
        public float colorR;
        public float colorG;
        public float colorB;
        public bool hasColorOverride;
        public bool colorOverrideActive;
        public bool hasText;
        public string? textValue;
        public bool hasKeybind;
        public string? keybind;
    }

    /// <summary>
    /// A read-only row for the config list. Null arguments become empty strings, and a blank
    /// display name falls back to one built from the file name.
    /// </summary>
    public sealed class ConfigFileEntry
    {
        public ConfigFileEntry(string? fileName, string? path, string? displayName, string? note, string? createdAtUtc, string? updatedAtUtc)
        {
            FileName = fileName ?? string.Empty;
            Path = path ?? string.Empty;
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? BuildFallbackDisplayName(FileName) : displayName!.Trim();
            Note = note ?? string.Empty;
            CreatedAtUtc = createdAtUtc ?? string.Empty;
            UpdatedAtUtc = updatedAtUtc ?? string.Empty;
        }

        public string FileName { get; }
        public string Path { get; }
        public string DisplayName { get; }
        public string Note { get; }
        public string CreatedAtUtc { get; }
        public string UpdatedAtUtc { get; }
        /// <summary>
        /// True only for the main file, matched without regard to case. GetConfigFiles uses it to
        /// sort this entry first.
        /// </summary>
        public bool IsMain => string.Equals(FileName, "config.json", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Follows the same rules as ConfigService.BuildDisplayName, so a listing row shows the
        /// same fallback name.
        /// </summary>
        private static string BuildFallbackDisplayName(string fileName)
        {
            if (string.Equals(fileName, "config.json", StringComparison.OrdinalIgnoreCase))
            {
                return "Main";
            }

            var name = System.IO.Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            if (name.StartsWith("config_", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring("config_".Length);
            }

            name = name.Replace('_', ' ').Trim();
            return string.IsNullOrWhiteSpace(name) ? "Custom" : name;
        }
    }
}
