/*
 * Runs a first-launch modal walkthrough. Step 0 asks for the menu key, step 1 chooses between the
 * list menu and the click GUI, and steps 2 and up page through five help pages written for that
 * style. IsPending decides whether anything is drawn. While it is true, EnsureCapture holds a
 * Tutorial reason in MenuInputCapture, and it gives that reason back once pending ends. Skip or
 * Finish calls Complete, which writes a marker file. Restart replays from step 1 whether or not
 * the marker exists. Render is meant to run on every GUI pass.
 */
using System;
using System.IO;
using TelvaRen.Core;
using TelvaRen.Features.Settings;
using UnityEngine;

namespace TelvaRen.UI
{
    public static class FirstTimeTutorial
    {
        private const string StateFolderName = "State";
        /// <summary>
        /// Cached result of the marker file check, null until the first read.
        /// </summary>
        private static bool? _completedPersisted;
        private static bool _doneThisSession;
        /// <summary>
        /// Set by Restart so IsPending stays true even when the marker exists, and only Complete
        /// clears it.
        /// </summary>
        private static bool _replayRequested;
        /// <summary>
        /// 0 is the menu key, 1 is the style choice, and 2 or more is page _step - 2. A first
        /// launch starts at 0 by default, while Restart starts at 1 and skips the key step.
        /// </summary>
        private static int _step;
        /// <summary>
        /// Set by the Set Menu Key button and cleared when that capture ends or the tutorial
        /// completes.
        /// </summary>
        private static bool _menuBindCaptureStarted;

        private static GUIStyle _titleStyle;
        private static GUIStyle _stepStyle;
        private static GUIStyle _bodyStyle;
        private static GUIStyle _buttonStyle;
        private static GUIStyle _choiceStyle;
        /// <summary>
        /// True while this class holds the Tutorial reason, so MenuInputCapture gets exactly one
        /// Begin and one End for each hold.
        /// </summary>
        private static bool _captureHeld;

        private static string StatePath => AppDataPaths.FilePath(StateFolderName, "tutorial_completed");

        /// <summary>
        /// Example: with the marker present and no replay this is false, and after Restart it is
        /// true until Complete.
        /// </summary>
        public static bool IsPending => _replayRequested || (!_doneThisSession && !IsCompletedPersisted());

        public static void Restart()
        {
            _replayRequested = true;
            _doneThisSession = false;
            _step = 1;
            _menuBindCaptureStarted = false;
            EnsureCapture();
        }

        public static void EnsureCapture()
        {
            // Releasing here lets callers run this every frame without keeping capture after the
            // tutorial ends.
            if (!IsPending)
            {
                ReleaseCapture();
                return;
            }

            // When capture is already held, only the key-capture polling continues and Begin is
            // not repeated.
            if (_captureHeld)
            {
                TickMenuBindCapture();
                return;
            }

            MenuInputCapture.Begin(MenuInputCaptureReason.Tutorial);
            _captureHeld = true;
            TickMenuBindCapture();
        }

        public static void Render()
        {
            if (!IsPending)
            {
                ReleaseCapture();
                return;
            }

            EnsureCapture();
            EnsureStyles();

            // Example: Screen.width 1920 gives a 540-wide panel, and 340 gives max(320, 304) =
            // 320.
            var width = Mathf.Min(540f, Mathf.Max(320f, Screen.width - 36f));
            const float height = 320f;
            var rect = new Rect((Screen.width - width) * 0.5f, Mathf.Max(24f, Screen.height * 0.16f), width, height);

            Theme.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.5f));
            Theme.Fill(rect, new Color(0.035f, 0.035f, 0.04f, 0.97f));
            Theme.Fill(new Rect(rect.x, rect.y, 4f, rect.height), MenuConfig.AccentColor);
            DrawOutline(rect, new Color(1f, 1f, 1f, 0.14f), 1f);

            if (_step == 0)
                RenderMenuBindSelection(rect);
            else if (_step == 1)
                RenderStyleSelection(rect);
            else
                RenderTutorialPage(rect);
        }

        private static void RenderMenuBindSelection(Rect rect)
        {
            // This step has no skip button, so the only way forward is completing the key capture.
            GUI.Label(new Rect(rect.x + 20f, rect.y + 16f, rect.width - 40f, 28f), "Welcome to TelvaRen!", _titleStyle);
            GUI.Label(new Rect(rect.x + 20f, rect.y + 52f, rect.width - 40f, 82f),
                "First, choose the key you will use to open and close the TelvaRen menu. You can change it later in Settings > Keybinds.",
                _bodyStyle);

            var isCapturing = RuntimeKeybinds.IsCapturingTarget(KeybindTarget.Menu);
            var bindLabel = isCapturing ? "Press Any Key..." : "Set Menu Key";

            var bindRect = new Rect(rect.x + 20f, rect.y + 150f, rect.width - 40f, 52f);
            var oldEnabled = GUI.enabled;
            // The button is disabled while capture runs so a second click cannot restart it. The
            // old GUI.enabled is restored afterwards so later controls are not greyed out.
            GUI.enabled = oldEnabled && !isCapturing;
            if (GUI.Button(bindRect, bindLabel, _choiceStyle))
            {
                // This flag is set before BeginCapture so the next TickMenuBindCapture starts
                // polling the capture.
                _menuBindCaptureStarted = true;
                RuntimeKeybinds.BeginCapture(KeybindTarget.Menu);
                Event.current.Use();
            }
            GUI.enabled = oldEnabled;

            GUI.Label(new Rect(rect.x + 20f, rect.y + 216f, rect.width - 40f, 48f),
                isCapturing
                    ? "Release the mouse button, then press the keyboard key you want to use."
                    : "This step is required so you always know how to get back to the menu.",
                _bodyStyle);
        }

        private static void RenderStyleSelection(Rect rect)
        {
            GUI.Label(new Rect(rect.x + 20f, rect.y + 16f, rect.width - 40f, 28f), "Welcome to TelvaRen!", _titleStyle);
            GUI.Label(new Rect(rect.x + 20f, rect.y + 48f, rect.width - 40f, 52f),
                "Pick your interface style to get started. Both styles drive the exact same features, share the same config, and can be swapped later in Settings > Appearance > Click GUI.",
                _bodyStyle);

            var classicRect = new Rect(rect.x + 20f, rect.y + 112f, rect.width - 40f, 56f);
            var guiRect = new Rect(rect.x + 20f, rect.y + 176f, rect.width - 40f, 56f);

            if (GUI.Button(classicRect, "Classic List Menu\nKeyboard and controller first — compact drill-down menu.", _choiceStyle))
            {
                SelectStyle(false);
                Event.current.Use();
            }

            if (GUI.Button(guiRect, "Click GUI\nMouse first — draggable window with tabs, checkboxes, and sliders.", _choiceStyle))
            {
                SelectStyle(true);
                Event.current.Use();
            }

            // Skipping here completes the tutorial without ever showing the help pages.
            if (GUI.Button(new Rect(rect.x + rect.width - 134f, rect.yMax - 46f, 114f, 30f), "Skip Tutorial", _buttonStyle))
            {
                Complete();
                Event.current.Use();
            }
        }

        private static void RenderTutorialPage(Rect rect)
        {
            var pages = GetPages(MenuConfig.UseClickGui);
            // Example: _step 2 is page 0, and _step 9 clamps to page 4. With five pages, the
            // Finish button appears when _step is 6 or more.
            var pageIndex = Mathf.Clamp(_step - 2, 0, pages.Length - 1);
            var page = pages[pageIndex];
            var isLastPage = pageIndex >= pages.Length - 1;

            GUI.Label(new Rect(rect.x + 20f, rect.y + 16f, rect.width - 40f, 28f), page.Title, _titleStyle);
            GUI.Label(new Rect(rect.x + rect.width - 110f, rect.y + 20f, 90f, 22f), $"{pageIndex + 1} / {pages.Length}", _stepStyle);
            GUI.Label(new Rect(rect.x + 20f, rect.y + 52f, rect.width - 40f, rect.height - 112f),
                page.Body,
                _bodyStyle);

            if (GUI.Button(new Rect(rect.x + 20f, rect.yMax - 46f, 114f, 30f), "Skip Tutorial", _buttonStyle))
            {
                Complete();
                Event.current.Use();
            }

            if (GUI.Button(new Rect(rect.x + rect.width - 216f, rect.yMax - 46f, 92f, 30f), "Back", _buttonStyle))
            {
                // Back from the first page returns to the style choice. Max(1, …) keeps Back from
                // ever reaching the key step.
                _step = Mathf.Max(1, _step - 1);
                Event.current.Use();
            }

            if (GUI.Button(new Rect(rect.x + rect.width - 114f, rect.yMax - 46f, 94f, 30f), isLastPage ? "Finish" : "Next", _buttonStyle))
            {
                if (isLastPage)
                    Complete();
                else
                    _step++;
                Event.current.Use();
            }
        }

        private static void SelectStyle(bool useClickGui)
        {
            // The choice is applied and saved right away, so the pages that follow are worded for
            // the chosen style.
            MenuConfig.UseClickGui = useClickGui;
            ConfigService.SyncSettingsFeaturesNow();
            ConfigService.SaveCurrent(false);
            _step = 2;
        }

        private static void TickMenuBindCapture()
        {
            // Only tick once capture was deliberately started on the menu-bind step.
            if (_step != 0 || !_menuBindCaptureStarted) return;

            // When RuntimeKeybinds no longer reports a Menu capture, the key step is over and the
            // tutorial moves on to the style choice.
            RuntimeKeybinds.TickCapture();
            if (RuntimeKeybinds.IsCapturingTarget(KeybindTarget.Menu))
                return;

            _menuBindCaptureStarted = false;
            _step = 1;
        }

        private static void ReleaseCapture()
        {
            if (!_captureHeld) return;

            _captureHeld = false;
            MenuInputCapture.End(MenuInputCaptureReason.Tutorial);
        }

        private static void Complete()
        {
            // The flags are set before the write, so a failed write only means the tutorial shows
            // again on the next launch.
            _doneThisSession = true;
            _replayRequested = false;
            _completedPersisted = true;
            _menuBindCaptureStarted = false;
            ReleaseCapture();
            try
            {
                Directory.CreateDirectory(AppDataPaths.DirectoryPath(StateFolderName));
                File.WriteAllText(StatePath, "1");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Tutorial] Failed to persist tutorial completion: " + ex.Message);
            }
        }

        private static bool IsCompletedPersisted()
        {
            if (_completedPersisted.HasValue) return _completedPersisted.Value;

            try
            {
                _completedPersisted = File.Exists(StatePath);
            }
            catch
            {
                // A failed check counts as not completed, so the tutorial appears rather than
                // being lost.
                _completedPersisted = false;
            }

            return _completedPersisted.Value;
        }

        /// <summary>
        /// Pages are rebuilt on every render so the key name in the text follows the current bind.
        /// Both styles give five pages: three written for that style, then notifications and
        /// finish.
        /// </summary>
        private static TutorialPage[] GetPages(bool clickGui)
        {
            var menuBind = GetMenuBindName();

            TutorialPage openClosePage;
            TutorialPage navigatePage;
            TutorialPage valuesPage;
            if (clickGui)
            {
                openClosePage = new TutorialPage("Opening & Closing",
                    "• Press " + menuBind + " to open or close the menu at any time.\n" +
                    "• The X button in the top-right corner also closes the window.\n" +
                    "• Controller: D-pad Right + RB opens or closes the menu.\n" +
                    "• Drag the TELVAREN header bar to move the window anywhere on screen.");
                navigatePage = new TutorialPage("Navigating & Toggling",
                    "• The icon sidebar on the left switches between pages (Self, Network, Host, Visuals...).\n" +
                    "• Click a checkbox to toggle a feature on or off.\n" +
                    "• Click a ► group header to expand its submenu in place.\n" +
                    "• Buttons run their action instantly when clicked.");
                valuesPage = new TutorialPage("Values & Keybinds",
                    "• Drag sliders to adjust numeric values; some values can be typed after clicking them.\n" +
                    "• Color options open a picker — the color applies when you accept it.\n" +
                    "• Press F8 while hovering a feature to assign a keybind to it.\n" +
                    "• Manage all keybinds in Settings > Keybinds; gameplay input is blocked while you type in the menu.");
            }
            else
            {
                openClosePage = new TutorialPage("Opening & Closing",
                    "• Press " + menuBind + " to open or close the menu at any time.\n" +
                    "• Controller: D-pad Right + RB opens or closes the menu.\n" +
                    "• Backspace / Escape (or B) goes back one level; B on Home closes the menu.");
                navigatePage = new TutorialPage("Navigating & Toggling",
                    "• Arrow Up / Arrow Down (or D-pad) moves the selection.\n" +
                    "• Enter (or A) activates the selected row: toggles a feature, runs a button, or opens a submenu.\n" +
                    "• The breadcrumb at the top always shows where you are inside nested submenus.");
                valuesPage = new TutorialPage("Values & Keybinds",
                    "• Arrow Left / Arrow Right (or D-pad) adjusts numbers and multi-choice values.\n" +
                    "• Shift + Enter types an exact value into compatible numeric and text rows.\n" +
                    "• Color options open a picker — the color applies when you accept it.\n" +
                    "• Press F8 while hovering a feature to assign a keybind; manage them in Settings > Keybinds.");
            }

            var notificationsPage = new TutorialPage("Notifications & Protection Alerts",
                "• Notifications appear in the top-right corner with a colored accent strip and a dismiss timer bar.\n" +
                "• Protection alerts warn you when something hostile (crash events, forced actions, spam...) is detected or blocked.\n" +
                "• Tune every protection — notify, block, log, kick — in Self > Protections.\n" +
                "• Notification preferences live in Misc > Notifications.");

            var finishPage = new TutorialPage("You're All Set!",
                "• Remember to save your setup in Settings > Config > Save (or enable Auto Save).\n" +
                "• Change the UI style anytime in Settings > Appearance > Click GUI.\n" +
                "• Replay this tutorial anytime from Settings > Replay Tutorial.\n" +
                "• Have fun, and use TelvaRen responsibly — preferably in private or trusted lobbies.");

            return new[] { openClosePage, navigatePage, valuesPage, notificationsPage, finishPage };
        }

        private static string GetMenuBindName()
        {
            try
            {
                // If reading the bind throws, the literal "Insert" is shown instead.
                return RuntimeKeybinds.MenuBind.ToString();
            }
            catch
            {
                return "Insert";
            }
        }

        private static void EnsureStyles()
        {
            // A non-null title style means all five styles were built together.
            if (_titleStyle != null) return;

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white },
                clipping = TextClipping.Clip
            };
            _stepStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.UpperRight,
                normal = { textColor = new Color(0.75f, 0.75f, 0.75f, 1f) }
            };
            _bodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) },
                wordWrap = true,
                richText = false
            };
            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold
            };
            // Left-aligned, wrapping and padded so a two-line choice label, a title then a newline
            // and a description, fits the 56 px buttons.
            _choiceStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(14, 14, 8, 8),
                wordWrap = true
            };
        }

        /// <summary>
        /// Paints four strips inside the rect, so the outline does not enlarge the panel.
        /// </summary>
        private static void DrawOutline(Rect rect, Color color, float thickness)
        {
            Theme.Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Theme.Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Theme.Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        /// <summary>
        /// Immutable title and body pair for one help page.
        /// </summary>
        private readonly struct TutorialPage
        {
            public TutorialPage(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }
            public string Body { get; }
        }
    }
}
