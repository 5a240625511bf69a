using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TelvaRen.Core;
using TelvaRen.UI;
using Input = TelvaRen.UI.MenuInputProvider;

namespace TelvaRen.Features.Settings
{
    // Offline keybind management:
    // - Insert toggles the menu by default; the menu hotkey can be rebound.
    // - Feature binds execute configured button features and toggle configured switch/bool features.
    internal static class RuntimeKeybinds
    {
        private const string MenuBindKey = "TelvaRen_menu_bind";
        private const string FeatureBindsKey = "TelvaRen_feature_binds";
        /// <summary>
        /// Enum.GetValues lists a value once for each name, so KeyCode values with several names
        /// would show up more than once without Distinct. Every key, including mouse buttons, can
        /// be captured.
        /// </summary>
        private static readonly KeyCode[] CaptureKeys = Enum.GetValues(typeof(KeyCode))
            .Cast<KeyCode>()
            .Where(key => key != KeyCode.None)
            .Distinct()
            .OrderBy(key => (int)key)
            .ToArray();

        public static KeyCode MenuBind { get; private set; }
        /// <summary>
        /// A pending confirmation counts as capturing, so global hotkeys stay blocked while the
        /// prompt is open.
        /// </summary>
        public static bool IsCapturing => _captureTarget.HasValue || _captureFeature != null || _pendingAssignment.HasValue;
        public static bool BlocksGlobalHotkeys => IsCapturing || MenuInputCapture.BlocksGlobalHotkeyInput;
        private static KeybindTarget? _captureTarget;
        private static Feature _captureFeature;
        private static bool _captureArmed;
        private static int _captureStartedFrame = -1;
        private static bool _suppressMenuToggleUntilReleased;
        private static readonly Dictionary<string, KeyCode> FeatureBinds = new Dictionary<string, KeyCode>(StringComparer.Ordinal);
        private static readonly Dictionary<string, RegisteredFeatureAction> RegisteredFeatureActions = new Dictionary<string, RegisteredFeatureAction>(StringComparer.Ordinal);
        private static PendingAssignment? _pendingAssignment;
        private static bool _bindingsDirty;
        private static readonly List<KeyValuePair<string, RegisteredFeatureAction>> ActionSnapshot = new List<KeyValuePair<string, RegisteredFeatureAction>>();
        private static GUIStyle _promptTitleStyle;
        private static GUIStyle _promptBodyStyle;
        private static GUIStyle _promptButtonStyle;

        /// <summary>
        /// Both stored binds are loaded on first access to the class. The menu bind defaults to
        /// Insert.
        /// </summary>
        static RuntimeKeybinds()
        {
            MenuBind = ReadKey(MenuBindKey, KeyCode.Insert);
            LoadFeatureBinds();
        }

        public static void BeginCapture(KeybindTarget target)
        {
            _captureTarget = target;
            _captureFeature = null;
            _captureArmed = false;
            _captureStartedFrame = Time.frameCount;
            MenuInputCapture.Begin(MenuInputCaptureReason.KeybindCapture);
        }

        /// <summary>
        /// Features that cannot be bound are ignored, and any capture already in progress is left
        /// as it is.
        /// </summary>
        public static void BeginCapture(Feature feature)
        {
            if (!CanBind(feature))
            {
                return;
            }

            _captureTarget = null;
            _captureFeature = feature;
            _captureArmed = false;
            _captureStartedFrame = Time.frameCount;
            MenuInputCapture.Begin(MenuInputCaptureReason.KeybindCapture);
        }

        public static bool IsCapturingTarget(KeybindTarget target)
        {
            return _captureTarget == target;
        }

        public static void TickCapture()
        {
            if (!_captureTarget.HasValue && _captureFeature == null)
            {
                return;
            }

            // The press that started capture arrives in the same frame, so that frame is skipped
            // to keep the click or key that opened capture from being taken as the new bind.
            if (Time.frameCount == _captureStartedFrame)
            {
                return;
            }

            // Capture only arms once every key, mouse buttons included, has been released. A key
            // still held from opening capture therefore can never become the bind.
            if (!_captureArmed)
            {
                if (!AnyCaptureKeyHeld())
                {
                    _captureArmed = true;
                }
                return;
            }

            if (!Input.Current.AnyKeyDown())
            {
                return;
            }

            // If several keys go down in the same frame, the one with the lowest KeyCode value
            // wins.
            for (int index = 0; index < CaptureKeys.Length; index++)
            {
                KeyCode key = CaptureKeys[index];
                if (Input.Current.GetKeyDown(key))
                {
                    if (_captureFeature != null)
                    {
                        SetFeatureBind(_captureFeature, key);
                    }
                    else if (_captureTarget == KeybindTarget.Cheat)
                    {
                        SetMenuBind(key);
                    }
                    // Capture ends after any key even when the target is not Cheat. Such a target
                    // just leaves capture with nothing changed.
                    _captureTarget = null;
                    _captureFeature = null;
                    _captureArmed = false;
                    _captureStartedFrame = -1;
                    MenuInputCapture.End(MenuInputCaptureReason.KeybindCapture);
                    return;
                }
            }
        }

        /// <summary>
        /// After the menu key is rebound, the key press that was captured is still down. The toggle
        /// stays suppressed until that key is released, so the rebind does not also open or close
        /// the menu.
        /// </summary>
        public static bool ShouldSuppressMenuToggle()
        {
            if (!_suppressMenuToggleUntilReleased)
            {
                return false;
            }

            if (Input.Current.GetKey(MenuBind))
            {
                return true;
            }

            _suppressMenuToggleUntilReleased = false;
            return false;
        }

        /// <summary>
        /// A null manager, blocked hotkeys, no binds or no key down this frame skip all work.
        /// </summary>
        public static void TickFeatureBinds(FeatureManager features)
        {
            if (features == null || BlocksGlobalHotkeys || FeatureBinds.Count == 0)
            {
                return;
            }

            if (!Input.Current.AnyKeyDown())
            {
                return;
            }

            // Every bindable feature whose key went down fires, so keys that were shared through
            // the confirmation prompt trigger all of their features.
            foreach (Feature feature in features.All)
            {
                if (!CanBind(feature) || !FeatureBinds.TryGetValue(GetFeatureId(feature), out KeyCode key))
                {
                    continue;
                }

                if (!Input.Current.GetKeyDown(key))
                {
                    continue;
                }

                ActivateFeature(feature);
            }

            // Actions run from a copy because an action may register or unregister actions.
            // Changing the dictionary while enumerating it would throw. The list is reused to
            // avoid allocating every frame.
            ActionSnapshot.Clear();
            foreach (KeyValuePair<string, RegisteredFeatureAction> pair in RegisteredFeatureActions)
            {
                ActionSnapshot.Add(pair);
            }

            foreach (KeyValuePair<string, RegisteredFeatureAction> pair in ActionSnapshot)
            {
                if (!FeatureBinds.TryGetValue(pair.Key, out KeyCode key))
                {
                    continue;
                }

                if (!Input.Current.GetKeyDown(key))
                {
                    continue;
                }

                ActivateRegisteredAction(pair.Key, pair.Value);
            }
        }

        public static string GetFeatureBindDisplay(Feature feature)
        {
            if (_captureFeature == feature)
            {
                return "Press Key";
            }

            if (feature == null || !FeatureBinds.TryGetValue(GetFeatureId(feature), out KeyCode key))
            {
                return string.Empty;
            }

            return key.ToString();
        }

        public static string GetFeatureBindDescription(Feature feature)
        {
            if (!CanBind(feature))
            {
                return string.Empty;
            }

            string display = GetFeatureBindDisplay(feature);
            return string.IsNullOrEmpty(display) ? "Set keybind: F8" : $"Keybinded: {display}";
        }

        public static void ClearFeatureBind(Feature feature)
        {
            if (feature == null)
            {
                return;
            }

            ClearFeatureBind(GetFeatureId(feature));
        }

        public static void ClearFeatureBind(string featureId)
        {
            if (string.IsNullOrEmpty(featureId))
            {
                return;
            }

            if (FeatureBinds.Remove(featureId))
            {
                SaveFeatureBinds();
            }
        }

        public static void ClearAllFeatureBinds()
        {
            FeatureBinds.Clear();
            SaveFeatureBinds();
        }

        /// <summary>
        /// This returns the live dictionary, not a copy, so later changes show through it.
        /// </summary>
        public static IReadOnlyDictionary<string, KeyCode> GetFeatureBinds()
        {
            return FeatureBinds;
        }

        public static bool TryGetFeatureBind(string featureId, out KeyCode key)
        {
            key = KeyCode.None;
            return !string.IsNullOrEmpty(featureId) && FeatureBinds.TryGetValue(featureId, out key);
        }

        /// <summary>
        /// Registering an id again replaces its action. A blank display name falls back to the id.
        /// </summary>
        public static void RegisterFeatureAction(string featureId, string displayName, Action execute)
        {
            if (string.IsNullOrWhiteSpace(featureId) || execute == null)
            {
                return;
            }

            RegisteredFeatureActions[featureId] = new RegisteredFeatureAction(
                string.IsNullOrWhiteSpace(displayName) ? featureId : displayName,
                execute);
        }

        public static void UnregisterFeatureAction(string featureId)
        {
            if (!string.IsNullOrEmpty(featureId))
            {
                RegisteredFeatureActions.Remove(featureId);
            }
        }

        public static void Shutdown()
        {
            // The save runs first and its errors are caught so the state reset below always
            // happens. Feature binds are kept, while registered actions are dropped.
            try
            {
                FlushPendingSave();
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Failed to save keybinds during shutdown: " + exception.Message);
            }

            _captureTarget = null;
            _captureFeature = null;
            _captureArmed = false;
            _captureStartedFrame = -1;
            _pendingAssignment = null;
            _suppressMenuToggleUntilReleased = false;
            RegisteredFeatureActions.Clear();
            ActionSnapshot.Clear();

            MenuInputCapture.End(MenuInputCaptureReason.KeybindCapture);
            MenuInputCapture.End(MenuInputCaptureReason.Prompt);
            // Styles are rebuilt from GUI.skin on the next prompt.
            _promptTitleStyle = null;
            _promptBodyStyle = null;
            _promptButtonStyle = null;
        }

        /// <summary>
        /// Registered actions take precedence over features with the same id. Unknown ids are
        /// formatted from the id itself.
        /// </summary>
        public static string GetFeatureName(string featureId)
        {
            if (TryGetRegisteredFeatureName(featureId, out string registeredName))
            {
                return registeredName;
            }

            Feature feature = FeatureManager.Current?.All.FirstOrDefault(current => current != null && string.Equals(GetFeatureId(current), featureId, StringComparison.Ordinal));
            return feature?.KeybindDisplayName ?? FormatFeatureId(featureId);
        }

        public static bool TryGetRegisteredFeatureName(string featureId, out string displayName)
        {
            displayName = null;
            if (string.IsNullOrEmpty(featureId) || !RegisteredFeatureActions.TryGetValue(featureId, out RegisteredFeatureAction action))
            {
                return false;
            }

            displayName = action.DisplayName;
            return true;
        }

        public static void RenderPendingConfirmation()
        {
            if (!_pendingAssignment.HasValue)
            {
                return;
            }

            // Uses Event.current and GUI calls, so this must run during OnGUI.
            MenuInputCapture.Begin(MenuInputCaptureReason.Prompt);
            EnsurePromptStyles();
            // Keys are handled before drawing. Enter, Y, Escape, Backspace or N can close the
            // prompt, so state is checked again before anything is drawn.
            HandlePendingPromptKeys(Event.current);

            if (!_pendingAssignment.HasValue)
            {
                return;
            }

            PendingAssignment pending = _pendingAssignment.Value;
            string conflictText = BuildConflictText(pending.ConflictNames);
            string message =
                "Do you want to combine " + pending.FeatureName + " with " + conflictText +
                " on " + pending.Key + "? This hotkey is already assigned.";

            // The width is the screen width less 36, clamped to 320–520. At 1920 it gives 520, and
            // at 400 it gives 364.
            float width = Mathf.Min(520f, Mathf.Max(320f, Screen.width - 36f));
            float height = 188f;
            // The window is centred horizontally and placed at 22% of the screen height, but never
            // closer than 24 pixels to the top.
            Rect window = new Rect((Screen.width - width) * 0.5f, Mathf.Max(24f, Screen.height * 0.22f), width, height);
            TelvaRen.UI.Theme.Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.46f));
            TelvaRen.UI.Theme.Fill(window, new Color(0.035f, 0.035f, 0.040f, 0.97f));
            TelvaRen.UI.Theme.Fill(new Rect(window.x, window.y, 4f, window.height), TelvaRen.UI.MenuConfig.AccentColor);
            DrawPromptOutline(window, new Color(1f, 1f, 1f, 0.14f), 1f);

            GUI.Label(new Rect(window.x + 20f, window.y + 18f, window.width - 40f, 28f), "Confirm Hotkey", _promptTitleStyle);
            GUI.Label(new Rect(window.x + 20f, window.y + 52f, window.width - 40f, 62f), message, _promptBodyStyle);

            Rect confirmButton = new Rect(window.x + window.width - 220f, window.yMax - 52f, 96f, 32f);
            Rect cancelButton = new Rect(window.x + window.width - 114f, window.yMax - 52f, 94f, 32f);

            if (GUI.Button(confirmButton, "Yes", _promptButtonStyle))
            {
                ConfirmPendingAssignment();
                Event.current.Use();
            }

            if (GUI.Button(cancelButton, "No", _promptButtonStyle))
            {
                CancelPendingAssignment();
                Event.current.Use();
            }
        }

        private static void SetMenuBind(KeyCode key)
        {
            MenuBind = key;
            PlayerPrefs.SetString(MenuBindKey, key.ToString());
            PlayerPrefs.Save();
            // Set after MenuBind is updated so ShouldSuppressMenuToggle checks the new key.
            _suppressMenuToggleUntilReleased = true;
            ConfigService.MarkDirty();
        }

        public static void SetMenuBindFromConfig(KeyCode key)
        {
            if (key == KeyCode.None || !Enum.IsDefined(typeof(KeyCode), key))
            {
                return;
            }

            MenuBind = key;
            PlayerPrefs.SetString(MenuBindKey, key.ToString());
            PlayerPrefs.Save();
            // No key press is involved in this path, so any leftover suppression is cleared
            // instead of set.
            _suppressMenuToggleUntilReleased = false;
        }

        /// <summary>
        /// None or an undefined key removes the bind. When nothing changes, it returns without
        /// saving, so the config is not marked dirty.
        /// </summary>
        public static void SetFeatureBindFromConfig(string featureId, KeyCode key)
        {
            if (string.IsNullOrEmpty(featureId))
            {
                return;
            }

            if (key == KeyCode.None || !Enum.IsDefined(typeof(KeyCode), key))
            {
                if (!FeatureBinds.Remove(featureId))
                {
                    return;
                }
            }
            else
            {
                if (FeatureBinds.TryGetValue(featureId, out KeyCode current) && current == key)
                {
                    return;
                }

                FeatureBinds[featureId] = key;
            }

            SaveFeatureBinds();
        }

        private static void SetFeatureBind(Feature feature, KeyCode key)
        {
            if (!CanBind(feature))
            {
                return;
            }

            string featureId = GetFeatureId(feature);
            if (string.IsNullOrWhiteSpace(featureId))
            {
                return;
            }

            // The feature's own id is excluded, so choosing the key it already has is not a
            // conflict.
            List<string> conflictingIds = GetConflictingFeatureIds(featureId, key);
            if (conflictingIds.Count > 0)
            {
                // On a conflict nothing is stored yet. The bind is written only if the prompt is
                // confirmed and is dropped if it is cancelled.
                _pendingAssignment = new PendingAssignment(
                    featureId,
                    string.IsNullOrWhiteSpace(feature.KeybindDisplayName) ? GetFeatureName(featureId) : feature.KeybindDisplayName,
                    key,
                    conflictingIds.Select(GetFeatureName).ToArray());
                MenuInputCapture.Begin(MenuInputCaptureReason.Prompt);
                return;
            }

            FeatureBinds[featureId] = key;
            SaveFeatureBinds();
        }

        public static string GetDisplayName(KeybindTarget target)
        {
            if (IsCapturingTarget(target))
            {
                return "Press Key";
            }

            return target switch
            {
                KeybindTarget.Cheat => MenuBind.ToString(),
                _ => KeyCode.None.ToString(),
            };
        }

        private static KeyCode ReadKey(string key, KeyCode fallback)
        {
            // The parse is case-insensitive. A stored value that is None, undefined or unparsable
            // falls back, and with no stored value the fallback itself is returned.
            return Enum.TryParse(PlayerPrefs.GetString(key, fallback.ToString()), true, out KeyCode value) && value != KeyCode.None && Enum.IsDefined(typeof(KeyCode), value)
                ? value
                : fallback;
        }

        private static bool AnyCaptureKeyHeld()
        {
            for (int index = 0; index < CaptureKeys.Length; index++)
            {
                KeyCode key = CaptureKeys[index];
                if (Input.Current.GetKey(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Number features are excluded unless they are NumberBoolFeature, which can be toggled.
        /// </summary>
        private static bool CanBind(Feature feature)
        {
            return feature != null &&
                   feature is not TextFeature &&
                   feature is not ColorFeature &&
                   feature is not SeparatorFeature &&
                   feature is not InfoFeature &&
                   feature is not SubmenuFeature &&
                   feature is not IMenuRowProvider &&
                   feature is not IMenuSidePanelProvider &&
                   (feature is not NumberFeature || feature is NumberBoolFeature);
        }

        private static void ActivateFeature(Feature feature)
        {
            try
            {
                switch (feature)
                {
                    case ButtonFeature button:
                        button.Execute();
                        NotifyKeybind(feature, "Executed");
                        break;
                    // Handled ahead of the NumberFeature case so that a number feature with a
                    // toggle is flipped rather than ignored.
                    case NumberBoolFeature numberBool:
                        numberBool.Enabled = !numberBool.Enabled;
                        NotifyKeybind(feature, numberBool.Enabled ? "Enabled" : "Disabled");
                        break;
                    // Plain number features are rejected by CanBind, so they are never activated
                    // here. This case does nothing.
                    case NumberFeature:
                        break;
                    default:
                        feature.Enabled = !feature.Enabled;
                        NotifyKeybind(feature, feature.Enabled ? "Enabled" : "Disabled");
                        break;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning($"[Feature Keybind] {feature.Name}: {exception.Message}");
            }
        }

        private static void ActivateRegisteredAction(string featureId, RegisteredFeatureAction action)
        {
            try
            {
                action.Execute.Invoke();
                NotifyKeybind(featureId, action.DisplayName, "Executed");
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning($"[Feature Keybind] {action.DisplayName}: {exception.Message}");
            }
        }

        public static string GetFeatureId(Feature feature)
        {
            string stableId = feature?.KeybindId;
            if (!string.IsNullOrWhiteSpace(stableId))
            {
                return stableId;
            }

            // Without a KeybindId, the type's full name is used, so all instances of one type
            // share a single bind. A null feature gives null.
            return feature?.GetType().FullName;
        }

        private static List<string> GetConflictingFeatureIds(string featureId, KeyCode key)
        {
            List<string> conflicts = new List<string>();
            foreach (KeyValuePair<string, KeyCode> pair in FeatureBinds)
            {
                if (pair.Value == key && !string.Equals(pair.Key, featureId, StringComparison.Ordinal))
                {
                    conflicts.Add(pair.Key);
                }
            }

            return conflicts;
        }

        private static void ConfirmPendingAssignment()
        {
            if (!_pendingAssignment.HasValue)
            {
                return;
            }

            PendingAssignment pending = _pendingAssignment.Value;
            FeatureBinds[pending.FeatureId] = pending.Key;
            SaveFeatureBinds();
            _pendingAssignment = null;
            MenuInputCapture.End(MenuInputCaptureReason.Prompt);
        }

        private static void CancelPendingAssignment()
        {
            _pendingAssignment = null;
            MenuInputCapture.End(MenuInputCaptureReason.Prompt);
        }

        private static void HandlePendingPromptKeys(Event e)
        {
            if (e == null || e.type != EventType.KeyDown)
            {
                return;
            }

            switch (e.keyCode)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                case KeyCode.Y:
                    ConfirmPendingAssignment();
                    e.Use();
                    return;
                case KeyCode.Escape:
                case KeyCode.Backspace:
                case KeyCode.N:
                    CancelPendingAssignment();
                    e.Use();
                    return;
            }
        }

        private static string BuildConflictText(string[] names)
        {
            if (names == null || names.Length == 0)
            {
                return "another feature";
            }

            if (names.Length == 1)
            {
                return names[0];
            }

            // For example, ["A", "B", "C"] becomes "A and 2 more".
            return $"{names[0]} and {names.Length - 1} more";
        }

        private static string FormatFeatureId(string featureId)
        {
            if (string.IsNullOrWhiteSpace(featureId))
            {
                return "Unknown Feature";
            }

            int separator = featureId.LastIndexOf('.');
            string leaf = separator >= 0 && separator + 1 < featureId.Length
                ? featureId.Substring(separator + 1)
                : featureId;

            // The last dotted segment is split before each uppercase letter, so
            // "TelvaRen.Features.AutoJump" becomes "Auto Jump". An id ending in '.' is used whole.
            return string.Concat(leaf.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
        }

        private static void EnsurePromptStyles()
        {
            if (_promptTitleStyle != null)
            {
                return;
            }

            _promptTitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white },
                clipping = TextClipping.Clip,
            };

            _promptBodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                normal = { textColor = new Color(0.90f, 0.90f, 0.90f, 1f) },
                wordWrap = true,
            };

            _promptButtonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
            };
        }

        private static void DrawPromptOutline(Rect rect, Color color, float thickness)
        {
            TelvaRen.UI.Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            TelvaRen.UI.Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            TelvaRen.UI.Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            TelvaRen.UI.Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        private static void LoadFeatureBinds()
        {
            FeatureBinds.Clear();
            string serialized = PlayerPrefs.GetString(FeatureBindsKey, string.Empty);
            if (string.IsNullOrWhiteSpace(serialized))
            {
                return;
            }

            string[] entries = serialized.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < entries.Length; index++)
            {
                string entry = entries[index];
                // Entries are "featureId|KeyName", one per line. The last '|' is used so ids that
                // contain '|' still split correctly. An empty id or an empty key name skips the
                // entry.
                int separator = entry.LastIndexOf('|');
                if (separator <= 0 || separator + 1 >= entry.Length)
                {
                    continue;
                }

                string featureId = entry.Substring(0, separator);
                string keyName = entry.Substring(separator + 1);
                // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers that
                // match no KeyCode. Unparsable or None entries are dropped silently.
                if (Enum.TryParse(keyName, true, out KeyCode key) && key != KeyCode.None && Enum.IsDefined(typeof(KeyCode), key))
                {
                    FeatureBinds[featureId] = key;
                }
            }
        }

        /// <summary>
        /// While ConfigService is applying, the write is deferred and only the dirty flag is set.
        /// FlushPendingSave or Shutdown writes it later.
        /// </summary>
        private static void SaveFeatureBinds()
        {
            _bindingsDirty = true;
            ConfigService.MarkDirty();
            if (!ConfigService.IsApplying)
            {
                FlushPendingSave();
            }
        }

        internal static void FlushPendingSave()
        {
            if (!_bindingsDirty)
            {
                return;
            }

            string serialized = string.Join(
                "\n",
                FeatureBinds.Select(pair => $"{pair.Key}|{pair.Value}"));
            PlayerPrefs.SetString(FeatureBindsKey, serialized);
            PlayerPrefs.Save();
            _bindingsDirty = false;
        }

        private static void NotifyKeybind(Feature feature, string action)
        {
            if (!NotificationSettings.KeybindToggles || feature == null)
            {
                return;
            }

            string key = GetFeatureBindDisplay(feature);
            string suffix = string.IsNullOrEmpty(key) ? action : $"{action} by {key}";
            NotificationSystem.Push("Keybind Toggle", $"{feature.KeybindDisplayName} - {suffix}", NotificationKind.Info);
        }

        /// <summary>
        /// With no Feature object, the key is looked up directly by id.
        /// </summary>
        private static void NotifyKeybind(string featureId, string displayName, string action)
        {
            if (!NotificationSettings.KeybindToggles)
            {
                return;
            }

            string key = FeatureBinds.TryGetValue(featureId, out KeyCode resolved) ? resolved.ToString() : string.Empty;
            string suffix = string.IsNullOrEmpty(key) ? action : $"{action} by {key}";
            NotificationSystem.Push("Keybind Toggle", $"{displayName} - {suffix}", NotificationKind.Info);
        }

        private readonly struct RegisteredFeatureAction
        {
            public RegisteredFeatureAction(string displayName, Action execute)
            {
                DisplayName = displayName;
                Execute = execute;
            }

            public string DisplayName { get; }
            public Action Execute { get; }
        }

        private readonly struct PendingAssignment
        {
            public PendingAssignment(string featureId, string featureName, KeyCode key, string[] conflictNames)
            {
                FeatureId = featureId;
                FeatureName = featureName;
                Key = key;
                ConflictNames = conflictNames ?? Array.Empty<string>();
            }

            public string FeatureId { get; }
            public string FeatureName { get; }
            public KeyCode Key { get; }
            public string[] ConflictNames { get; }
        }
    }
}
