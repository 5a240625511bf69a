/*
 * Builds a mouse-driven window over a FeatureManager's categories. Each Render call draws the
 * header, the page sidebar, the chosen page's rows and the hovered row's side panel, in that
 * order. The visible rows live in one flat list that is rebuilt at most once a frame from the
 * features and row providers, with expanded submenus inlined one depth level deeper, so every
 * position (hover, scroll, navigation) is worked out from a row's index. At most one editor is
 * open at a time, either the single text field or the colour picker, and each holds its own input
 * capture until CloseEditors releases it. Bind must be called before Render draws anything, and
 * NotifyHidden releases the window's own capture when it is hidden. ClickGuiIcons builds the
 * sidebar's icon textures from simple shape tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelvaRen.Core;
using TelvaRen.Features.Settings;
using UnityEngine;

namespace TelvaRen.UI
{
    /// <summary>
    /// The mouse-first window that MenuUI shows instead of the list when MenuConfig.UseClickGui is
    /// set: a draggable window with an icon sidebar (one entry per page of the bound
    /// FeatureManager) and the rows of the chosen page, with submenus expanding in place. Rows are
    /// the list menu's row kinds and a click does what Enter or Left/Right does there. MenuUI calls
    /// Render from OnGUI for every event but Layout, so per-frame work is guarded by frame counters.
    /// </summary>
    public sealed class ClickGuiUI : IDisposable
    {
        /// <summary>
        /// Control name given to the single text field, so GUI.FocusControl can focus it in the
        /// same pass in which it was drawn.
        /// </summary>
        private const string FieldControl = "TelvaRen_ClickGuiField";
        /// <summary>
        /// Base sizes in unscaled pixels; everything drawn goes through S().
        /// </summary>
        private const float WindowW = 640f;
        private const float WindowH = 460f;
        private const float HeaderH = 40f;
        private const float SidebarW = 76f;
        private const float SidebarEntryH = 64f;
        private const float IconSize = 26f;
        private const float TitleH = 34f;
        private const float DescH = 30f;
        /// <summary>
        /// Every row, separators included, is exactly this tall. Hover, scrolling, the scroll thumb
        /// and NavigateTo all turn an index into a position as index * S(RowH).
        /// </summary>
        private const float RowH = 34f;
        private const float IndentW = 18f;
        private const float PadX = 14f;
        private const float CheckSize = 16f;
        private const float ValueW = 84f;
        private const float SliderW = 150f;
        private const float PickerH = 176f;
        /// <summary>
        /// Rows are rebuilt from the providers at most once per second unless something marks them
        /// dirty first.
        /// </summary>
        private const float ProviderRefreshIntervalSeconds = 1f;
        private const float SidePanelRefreshIntervalSeconds = 0.15f;
        /// <summary>
        /// Says what the current mouse drag in the picker moves. MouseDown inside the
        /// saturation/value square or the hue strip sets it, and MouseUp or closing the picker
        /// resets it to none.
        /// </summary>
        private const int ColorDragNone = 0;
        private const int ColorDragSaturationValue = 1;
        private const int ColorDragHue = 2;

        /// <summary>
        /// Textures for the saturation/value square and the hue strip. PrepareColorPicker updates
        /// them for the current hue and Dispose releases them.
        /// </summary>
        private readonly ColorPickerTextures _colorTextures = new(128);
        /// <summary>
        /// Child category names of the submenus that are open in place. Since the key is the
        /// category string, every row pointing at that category opens and closes together. ShowPage
        /// does not clear this set, so submenus stay open across page switches; only Bind clears
        /// it.
        /// </summary>
        private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
        private readonly MenuLabelRenderer _labels = new();
        /// <summary>
        /// The visible rows of the current page in draw order, with nested rows directly after
        /// their submenu. Row i is drawn at i * RowH minus the scroll.
        /// </summary>
        private readonly List<RowEntry> _rows = new();

        /// <summary>
        /// Whether this window holds the ClickGui input capture. Render begins it once and
        /// NotifyHidden ends it once, so the Begin/End calls stay paired no matter how many events
        /// run.
        /// </summary>
        private bool _captureActive;
        /// <summary>
        /// Hue, saturation and value of the open picker, each 0 to 1 as Color.RGBToHSV returns
        /// them. A hue of 0 puts the marker at the top of the strip.
        /// </summary>
        private float _colorHue;
        private float _colorSaturation;
        private float _colorValue;
        private int _colorDragTarget;
        private Color _colorPreview = Color.white;
        /// <summary>
        /// The colour row whose picker is open. While it is set, the picker takes PickerH at the
        /// bottom of the page and holds the ColorPicker capture.
        /// </summary>
        private ColorFeature? _colorFeature;
        private Vector2 _dragOffset;
        private bool _dragging;
        /// <summary>
        /// Both rects are in screen coordinates (the group origin is added back), because the
        /// MouseDown test in Render runs outside the rows group.
        /// </summary>
        private Rect _colorRowRect;
        private Rect _editorRect;
        /// <summary>
        /// The feature whose text field is open, either a TextFeature or a NumberFeature. BeginEdit
        /// and BeginColorPicker both call CloseEditors first, so the field and the picker are never
        /// open together.
        /// </summary>
        private Feature? _editing;
        private string _editText = string.Empty;
        /// <summary>
        /// Text value when editing began, which Escape writes back. It stays empty for number rows.
        /// </summary>
        private string _editOriginal = string.Empty;
        private FeatureManager? _features;
        /// <summary>
        /// Category the focused row was listed under, which may be a nested submenu's category
        /// rather than the page. It is passed to the side panel providers.
        /// </summary>
        private string? _focusCategory;
        /// <summary>
        /// Row under the mouse or last clicked. It drives the description line, the side panel and
        /// F8. A rebuild does not clear it, so it can still name a row that is no longer listed
        /// until the mouse hovers another.
        /// </summary>
        private object? _focusRow;
        /// <summary>
        /// Focusing is deferred until DrawField has drawn the named field, because FocusControl
        /// needs that control to exist in the same pass.
        /// </summary>
        private bool _focusFieldNext;
        private bool _hasPositionedWindow;
        /// <summary>
        /// Top of the focused row before scrolling, measured at the scale in force when it was
        /// focused. The highlight is drawn at _hoverY - _scrollY.
        /// </summary>
        private float _hoverY;
        private string? _page;
        private MenuSidePanel? _panel;
        /// <summary>
        /// Row the current _panel was asked for. A reference mismatch with _focusRow forces a fresh
        /// query as soon as focus moves.
        /// </summary>
        private object? _panelSourceRow;
        /// <summary>
        /// Starts true so the first Render after Bind builds the rows.
        /// </summary>
        private bool _rowsDirty = true;
        private float _scale = 1f;
        /// <summary>
        /// Pixels scrolled. DrawRows clamps it to 0 up to the content height minus the area height.
        /// </summary>
        private float _scrollY;
        /// <summary>
        /// Height of the rows area as last drawn, kept for NavigateTo, which centres a row without
        /// being inside DrawRows.
        /// </summary>
        private float _rowsAreaHeight;
        private Rect _window;
        /// <summary>
        /// Render runs once per IMGUI event, which is several times a frame. This field lets
        /// RefreshForFrame act only once per Time.frameCount.
        /// </summary>
        private int _lastRefreshFrame = -1;
        private float _nextProviderRefreshTime = float.NegativeInfinity;
        private float _nextSidePanelRefreshTime = float.NegativeInfinity;
        /// <summary>
        /// The value -1 never matches a real scale, so the first EnsureStyles always builds the
        /// styles.
        /// </summary>
        private float _styleScale = -1f;

        private GUIStyle? _rowStyle;
        private GUIStyle? _richRowStyle;
        private GUIStyle? _rightStyle;
        private GUIStyle? _centerStyle;
        private GUIStyle? _checkStyle;
        private GUIStyle? _titleStyle;
        private GUIStyle? _sidebarStyle;
        private GUIStyle? _fieldStyle;
        private GUIStyle? _descStyle;
        private GUIStyle? _hiddenTextStyle;
        private GUIStyle? _sliderStyle;
        private GUIStyle? _thumbStyle;

        /// <summary>
        /// True while a field or the colour picker holds keyboard input; global hotkeys and the
        /// menu key must not act on keys meant for it.
        /// </summary>
        public bool BlocksGlobalHotkeys => _editing != null || _colorFeature != null;
        /// <summary>
        /// Invoked by the header's X button. This class does not hide itself; whoever owns it must
        /// react to the request.
        /// </summary>
        public Action? CloseRequested { get; set; }
        public ISelectedPlayerPreviewPanel? PlayerPreview { get; set; }
        /// <summary>
        /// Receives the panel and the window rect in screen coordinates, so the panel can be placed
        /// beside the window.
        /// </summary>
        public Action<MenuSidePanel?, Rect>? SidePanelRenderer { get; set; }

        /// <summary>
        /// Scales a base size to pixels. Example: at a scale of 1.5, RowH 34 becomes 51 px.
        /// </summary>
        private float S(float value) => value * _scale;

        /// <summary>
        /// Resets the view for a new feature set. Editors are closed first so their captures end
        /// before the rows they edited go away, and the first category becomes the page (none when
        /// there are no categories).
        /// </summary>
        public void Bind(FeatureManager features)
        {
            CloseEditors();
            _features = features;
            _page = features.Categories.Count > 0 ? features.Categories[0] : null;
            _expanded.Clear();
            _focusRow = null;
            _scrollY = 0f;
            _rowsDirty = true;
        }

        /// <summary>
        /// Called from Update, so the picker textures follow the hue before OnGUI draws them.
        /// </summary>
        public void PrepareColorPicker()
        {
            // Texture work is skipped entirely while no picker is open.
            if (_colorFeature != null)
                _colorTextures.Prepare(_colorHue);
        }

        /// <summary>
        /// Runs for every event while the list menu or nothing is shown: closes the editors,
        /// releases the capture and hides the player preview.
        /// </summary>
        public void NotifyHidden()
        {
            CloseEditors();
            _dragging = false;
            _colorDragTarget = ColorDragNone;
            if (_captureActive)
            {
                _captureActive = false;
                MenuInputCapture.End(MenuInputCaptureReason.ClickGui);
            }

            // The preview is hidden only when a panel was shown. Since this runs for every event
            // while hidden, the later calls change nothing.
            if (_panel != null || _panelSourceRow != null)
            {
                _panel = null;
                _panelSourceRow = null;
                PlayerPreview?.SetVisible(false);
            }
        }

        public void Dispose()
        {
            // Releases the captures before the textures and rows are dropped.
            NotifyHidden();
            _colorTextures.Dispose();
            _labels.Clear();
            _rows.Clear();
            _features = null;
        }

        public void Render(float scale)
        {
            // Without Bind nothing is drawn and no capture is taken.
            if (_features == null)
                return;

            // The capture is taken on the first Render after being hidden and released by
            // NotifyHidden.
            if (!_captureActive)
            {
                _captureActive = true;
                MenuInputCapture.Begin(MenuInputCaptureReason.ClickGui);
            }

            // The order matters: EnsureStyles and PlaceWindow read _scale, and the rows must be
            // current before anything is drawn.
            _scale = scale;
            EnsureStyles();
            _labels.SetScale(scale);
            PlaceWindow();
            RefreshForFrame();

            var current = Event.current;
            // Editor keys and clicks away from an editor are handled before anything is drawn, so
            // Enter cannot also reach a row and a click elsewhere closes the editor first.
            HandleEditorKeys(current);
            // The open colour row is exempt, so a click on it reaches Activate and applies the
            // picker. Otherwise CloseEditors would clear _colorFeature first and Activate would
            // then reopen the picker instead.
            if (current.type == EventType.MouseDown && !_editorRect.Contains(current.mousePosition) &&
                !(_colorFeature != null && _colorRowRect.Contains(current.mousePosition)))
                CloseEditors();

            // Drop shadow, offset down and right and drawn before the window so only its edges
            // show.
            Theme.Fill(new Rect(_window.x + S(4f), _window.y + S(8f), _window.width, _window.height),
                new Color(0f, 0f, 0f, 0.55f));
            var header = new Rect(_window.x, _window.y, _window.width, S(HeaderH));
            DrawHeader(header);
            DrawSidebar(new Rect(_window.x, header.yMax, S(SidebarW), _window.height - header.height));
            DrawContent(new Rect(_window.x + S(SidebarW), header.yMax, _window.width - S(SidebarW),
                _window.height - header.height));
            // Runs after the header's X button has taken its click with Event.Use, so pressing X
            // does not also start a window drag.
            HandleDrag(header);
            // Drawn last so the side panel sits on top of the window.
            DrawSidePanel();
        }

        /// <summary>
        /// Worked example: at scale 1 on a 1920x1080 screen the window is 640x460 and is first
        /// placed at 640, 310. Later calls keep the position and only clamp it, so a smaller screen
        /// or a larger scale pushes the window back on screen.
        /// </summary>
        private void PlaceWindow()
        {
            _window.width = Mathf.Min(S(WindowW), Screen.width);
            _window.height = Mathf.Min(S(WindowH), Screen.height);
            if (!_hasPositionedWindow && Screen.width > 0 && Screen.height > 0)
            {
                _window.x = (Screen.width - _window.width) * 0.5f;
                _window.y = (Screen.height - _window.height) * 0.5f;
                _hasPositionedWindow = true;
            }

            _window.x = Mathf.Clamp(_window.x, 0f, Mathf.Max(0f, Screen.width - _window.width));
            _window.y = Mathf.Clamp(_window.y, 0f, Mathf.Max(0f, Screen.height - _window.height));
        }

        /// <summary>
        /// Once per frame: rebuilds the rows when they changed or the providers are due (as in the
        /// list menu, not while a number or colour is edited).
        /// </summary>
        private void RefreshForFrame()
        {
            var frame = Time.frameCount;
            if (_lastRefreshFrame == frame)
                return;
            _lastRefreshFrame = frame;

            var now = Time.unscaledTime;
            // Text rows block rebuilding only when their RefreshRowsWhileEditing is false.
            // _rowsDirty stays set while blocked, and CloseEditors sets it too, so the rebuild
            // happens on the first frame after the editor closes.
            var editingBlocks = _colorFeature != null || _editing is NumberFeature ||
                                _editing is TextFeature { RefreshRowsWhileEditing: false };
            if (!editingBlocks && (_rowsDirty || now >= _nextProviderRefreshTime))
                RebuildRows();
        }

        private void RebuildRows()
        {
            // The provider timer restarts on every rebuild, including rebuilds caused by a dirty
            // flag.
            _rowsDirty = false;
            _nextProviderRefreshTime = Time.unscaledTime + ProviderRefreshIntervalSeconds;
            _rows.Clear();
            // With no page (a FeatureManager without categories) the list stays empty.
            if (_features != null && _page != null)
                AddRows(_page, 0);
        }

        /// <summary>
        /// The category's rows as the list menu lists them (features, then provider rows), each
        /// expanded submenu followed by its own rows one level deeper.
        /// </summary>
        private void AddRows(string category, int depth)
        {
            foreach (var feature in _features!.InCategory(category))
                AddRow(feature, category, depth);
            // Providers may yield null rows; those are skipped rather than shown.
            foreach (var provider in _features.RowProviders)
            foreach (var row in provider.GetRows(category))
                if (row != null)
                    AddRow(row, category, depth);
        }

        private void AddRow(object row, string category, int depth)
        {
            _rows.Add(new RowEntry(row, category, depth));
            var child = ChildCategory(row);
            // A submenu naming its own category is not expanded into itself, and depth stops at
            // 16. A cycle such as A opening B and B opening A therefore lists at most 16 nested
            // levels instead of recursing forever.
            if (child != null && _expanded.Contains(child) && child != category && depth < 16)
                AddRows(child, depth + 1);
        }

        /// <summary>
        /// Plain string rows act as submenus whose child category is the string itself.
        /// </summary>
        private static string? ChildCategory(object row) => row switch
        {
            SubmenuFeature submenu => submenu.ChildCategory,
            string category => category,
            _ => null
        };

        private static string RowLabel(object row) => row switch
        {
            string text => text,
            Feature feature => feature.Name,
            _ => row?.ToString() ?? "?"
        };

        private void DrawHeader(Rect rect)
        {
            Theme.Fill(rect, Theme.BarBg);
            Theme.Fill(new Rect(rect.x, rect.yMax - Mathf.Max(1f, S(2f)), rect.width, Mathf.Max(1f, S(2f))), Theme.Accent);
            // The diamond is centred over the sidebar column, and the title starts where the
            // content column starts.
            Theme.DrawDiamond(new Vector2(rect.x + S(SidebarW) * 0.5f, rect.center.y), S(30f));
            // The title's width leaves out the square X button at the right end of the header.
            GUI.Label(new Rect(rect.x + S(SidebarW), rect.y, rect.width - S(SidebarW + HeaderH), rect.height), "TELVAREN",
                _titleStyle);
            if (GUI.Button(new Rect(rect.xMax - S(HeaderH), rect.y, S(HeaderH), rect.height), "X", _centerStyle))
            {
                CloseRequested?.Invoke();
                Event.current.Use();
            }
        }

        /// <summary>
        /// One entry per page: its icon with the name under it. The accent bar marks the page shown.
        /// </summary>
        private void DrawSidebar(Rect rect)
        {
            Theme.Fill(rect, Theme.BarBg);
            var pages = _features!.Categories;
            if (pages.Count == 0)
                return;

            // Entries shrink when the pages do not fit. Example: 420 px of sidebar with 8 pages
            // gives min(64, 52.5), which is 52.5 px each.
            var entryH = Mathf.Min(S(SidebarEntryH), rect.height / pages.Count);
            // If the page is not found, the highlight falls back to the first entry instead of
            // index -1.
            var active = Mathf.Max(0, IndexOf(pages, _page));
            Theme.Fill(new Rect(rect.x, rect.y + active * entryH, rect.width, entryH), Theme.RowBg);
            Theme.Fill(new Rect(rect.x, rect.y + active * entryH, Mathf.Max(1f, S(3f)), entryH), Theme.Accent);

            for (var i = 0; i < pages.Count; i++)
            {
                var entry = new Rect(rect.x, rect.y + i * entryH, rect.width, entryH);
                var icon = S(IconSize);
                var previousColor = GUI.color;
                GUI.color = i == active ? Theme.Accent : Theme.TextDim;
                // Icons are picked by position, not by page name, so the shapes repeat every ten
                // pages. The tint is restored afterwards so later drawing is not coloured.
                GUI.DrawTexture(new Rect(entry.center.x - icon * 0.5f, entry.y + S(8f), icon, icon), ClickGuiIcons.Get(i));
                GUI.color = previousColor;
                // The sidebar style's top padding places the page name below the icon drawn over
                // the same rect.
                if (GUI.Button(entry, pages[i], _sidebarStyle))
                {
                    ShowPage(pages[i]);
                    Event.current.Use();
                }
            }
        }

        private static int IndexOf(IReadOnlyList<string> pages, string? page)
        {
            for (var i = 0; i < pages.Count; i++)
                if (string.Equals(pages[i], page, StringComparison.Ordinal))
                    return i;
            return -1;
        }

        /// <summary>
        /// Rebuilds at once rather than on the next frame, so NavigateTo can search the new page's
        /// rows right after calling this.
        /// </summary>
        private void ShowPage(string page)
        {
            CloseEditors();
            _page = page;
            _focusRow = null;
            _scrollY = 0f;
            _rowsDirty = true;
            RebuildRows();
        }

        private void DrawContent(Rect rect)
        {
            Theme.Fill(rect, Theme.MenuBg);
            var title = new Rect(rect.x, rect.y, rect.width, S(TitleH));
            Theme.Fill(title, Theme.BarBg);
            GUI.Label(title, _page ?? string.Empty, Theme.Breadcrumb);

            // The open picker takes its height from the rows area, not from the description line.
            var pickerH = _colorFeature != null ? S(PickerH) : 0f;
            var desc = new Rect(rect.x, rect.yMax - S(DescH), rect.width, S(DescH));
            var rowsArea = new Rect(rect.x, title.yMax, rect.width, desc.y - pickerH - title.yMax);
            DrawRows(rowsArea);
            if (_colorFeature != null)
                DrawColorPicker(new Rect(rect.x, rowsArea.yMax, rect.width, pickerH), _colorFeature);

            // One line of the hovered row's description, as the list menu's description panel.
            Theme.Fill(desc, Theme.DescBg);
            Theme.Fill(new Rect(desc.x, desc.y, desc.width, 1f), Theme.Separator);
            // Only Feature rows have a description; other rows leave the line empty.
            GUI.Label(desc, (_focusRow as Feature)?.Description ?? string.Empty, _descStyle);
        }

        private void DrawRows(Rect area)
        {
            var rowH = S(RowH);
            var current = Event.current;
            // Example: 20 rows of 34 px in a 300 px area give a maximum scroll of 380.
            var maxScroll = Mathf.Max(0f, _rows.Count * rowH - area.height);
            if (current.type == EventType.ScrollWheel && area.Contains(current.mousePosition))
            {
                // A wheel delta of 3 scrolls exactly one row.
                _scrollY += current.delta.y / 3f * rowH;
                current.Use();
            }

            // Clamping here also fixes the value NavigateTo sets, which can be negative, and
            // scroll left over after the row count shrinks.
            _scrollY = Mathf.Clamp(_scrollY, 0f, maxScroll);
            _rowsAreaHeight = area.height;

            // Hovering picks the row the side panel, the description and F8 refer to, as moving
            // the selection does in the list menu.
            if (current.type == EventType.Repaint && !_dragging && area.Contains(current.mousePosition))
            {
                var index = Mathf.FloorToInt((current.mousePosition.y - area.y + _scrollY) / rowH);
                if (index >= 0 && index < _rows.Count && _rows[index].Row is not SeparatorFeature)
                    Focus(_rows[index], index);
            }

            // Inside the group, coordinates start at the area's corner and drawing is clipped to
            // it. That is why the group origin is passed down for rects that must be in screen
            // space.
            GUI.BeginGroup(area);
            if (_focusRow != null)
                Theme.Fill(new Rect(0f, _hoverY - _scrollY, area.width, rowH), new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.16f));
            for (var i = 0; i < _rows.Count; i++)
            {
                var rowRect = new Rect(0f, i * rowH - _scrollY, area.width, rowH);
                // Rows wholly outside the area are not drawn, and their buttons are not created
                // either.
                if (rowRect.yMax <= 0f || rowRect.y >= area.height)
                    continue;
                DrawRow(_rows[i], i, rowRect, new Vector2(area.x, area.y));
            }

            GUI.EndGroup();

            if (maxScroll > 0f)
            {
                // The thumb is as tall as the visible share of the content, but at least 16 scaled
                // px. Example: a 300 px area over 680 px of rows gives a thumb of about 132 px.
                var thumbH = Mathf.Max(S(16f), area.height * area.height / (_rows.Count * rowH));
                var thumbY = area.y + (area.height - thumbH) * (_scrollY / maxScroll);
                Theme.Fill(new Rect(area.xMax - S(4f), thumbY, S(3f), thumbH), new Color(0.93f, 0.93f, 0.93f, 0.8f));
            }
        }

        private void Focus(RowEntry entry, int index)
        {
            _focusRow = entry.Row;
            _focusCategory = entry.Category;
            _hoverY = index * S(RowH);
        }

        /// <summary>
        /// The row kinds of the list menu. Rows that Enter activates there are one button here,
        /// labelled with the row's name; numbers get a slider and an editable value.
        /// </summary>
        private void DrawRow(RowEntry entry, int index, Rect rowRect, Vector2 groupOrigin)
        {
            var row = entry.Row;
            if (row is SeparatorFeature)
            {
                var lineH = Mathf.Max(1f, S(1f));
                Theme.Fill(new Rect(rowRect.x + S(PadX), rowRect.center.y - lineH, rowRect.width - S(PadX * 2f), lineH),
                    Theme.Separator);
                return;
            }

            // Every row leaves room for the submenu arrow, one step more per submenu level.
            var indent = S(PadX) + (entry.Depth + 1) * S(IndentW);
            var right = new Rect(rowRect.x, rowRect.y, rowRect.width - S(PadX), rowRect.height);
            var tags = (row as IMenuTagProvider)?.Tags;
            var child = ChildCategory(row);
            // Text rows end their label 8 px before the value box. Every other kind reserves a
            // right-hand width by row kind through RightReserve.
            var labelRight = row is TextFeature ? TextValueRect(rowRect).x - S(8f) : rowRect.xMax - S(PadX) - RightReserve(row);
            // Saved while drawing, in screen coordinates, for the click-away test in Render on a
            // later event.
            if (ReferenceEquals(row, _colorFeature))
                _colorRowRect = new Rect(rowRect.x + groupOrigin.x, rowRect.y + groupOrigin.y, rowRect.width, rowRect.height);
            // The width is kept at least 1 px, even when the reserve leaves no room.
            var label = new Rect(rowRect.x + indent, rowRect.y, Mathf.Max(1f, labelRight - rowRect.x - indent), rowRect.height);

            if (child != null)
            {
                GUI.Label(new Rect(rowRect.x + indent - S(IndentW), rowRect.y, S(IndentW), rowRect.height),
                    _expanded.Contains(child) ? "▼" : "►", _centerStyle);
            }

            switch (row)
            {
                case InfoFeature info:
                    GUI.Label(label, info.Name, _rowStyle);
                    GUI.Label(right, info.ValueText, _rightStyle);
                    break;
                case TextFeature text:
                    GUI.Label(label, text.Name, _rowStyle);
                    DrawTextValue(entry, index, TextValueRect(rowRect), text, groupOrigin, rowRect);
                    break;
                case NumberFeature number:
                    DrawNumberRow(entry, index, rowRect, label, number, groupOrigin);
                    break;
                default:
                {
                    // The whole row is the button, checkbox included; its right padding keeps the
                    // name clear of the value drawn there.
                    var leading = (row as SubmenuFeature)?.LeadingColorLabel;
                    var style = leading != null ? _richRowStyle! : _rowStyle!;
                    // The shared style is padded for this one button and set back to 0 right
                    // after, so other rows drawn with the same style are not affected. The button
                    // spans to the row's right edge while its text stays within the label's width.
                    style.padding.right = Mathf.RoundToInt(rowRect.xMax - label.xMax);
                    var clicked = GUI.Button(new Rect(label.x, label.y, rowRect.xMax - label.x, label.height),
                        leading ?? RowLabel(row), style);
                    style.padding.right = 0;
                    if (clicked)
                    {
                        Activate(entry, index);
                        Event.current.Use();
                    }

                    DrawRowRight(row, right, rowRect);
                    break;
                }
            }

            // Tags are drawn over the label area with empty text, after the row's own label.
            if (tags is { Count: > 0 })
                _labels.DrawLabelWithTags(label, string.Empty, _rowStyle!, Mathf.Max(8, Mathf.RoundToInt(10f * _scale)), tags,
                    false, true);
        }

        /// <summary>
        /// Arms are tried in order, so the toggle and vector kinds sit ahead of plain
        /// NumberFeature. Example at scale 1: a plain number reserves 150 + 84 + 12, which is 246
        /// px.
        /// </summary>
        private float RightReserve(object row) => row switch
        {
            string or SubmenuFeature => S(24f),
            InfoFeature or ButtonFeature or ColorFeature => S(120f),
            VectorBoolFeature => S(ValueW + 60f + CheckSize + 12f),
            VectorFeature => S(ValueW + 60f),
            NumberBoolFeature => S(SliderW + ValueW + CheckSize + 24f),
            NumberFeature => S(SliderW + ValueW + 12f),
            _ => S(CheckSize + 8f)
        };

        /// <summary>
        /// Submenus get nothing here beyond their arrow. Info and text rows do not reach this
        /// method.
        /// </summary>
        private void DrawRowRight(object row, Rect right, Rect rowRect)
        {
            switch (row)
            {
                case ButtonFeature button:
                    GUI.Label(right, button.ButtonLabelUpper, _rightStyle);
                    break;
                case ColorFeature color:
                {
                    var swatch = S(20f);
                    var swatchRect = new Rect(right.xMax - swatch, rowRect.center.y - swatch * 0.5f, swatch, swatch);
                    // The swatch's border is brighter while this row's picker is open.
                    Theme.Fill(swatchRect, ReferenceEquals(color, _colorFeature) ? Theme.Text : Theme.TextDim);
                    Theme.Fill(MenuDrawing.Inset(swatchRect, Mathf.Max(1f, S(2f))), color.Value);
                    GUI.Label(new Rect(right.x, right.y, right.width - swatch - S(10f), right.height), color.GetDisplayValue(),
                        _rightStyle);
                    break;
                }
                case Feature feature when ChildCategory(row) == null:
                    DrawCheck(new Rect(right.xMax - S(CheckSize), rowRect.center.y - S(CheckSize) * 0.5f, S(CheckSize),
                        S(CheckSize)), feature.Enabled);
                    break;
            }
        }

        private void DrawCheck(Rect box, bool on)
        {
            MenuDrawing.DrawRectOutline(box, on ? Theme.Accent : Theme.TextDim, Mathf.Max(1f, S(1f)));
            if (!on)
                return;
            Theme.Fill(MenuDrawing.Inset(box, Mathf.Max(1f, S(2f))), Theme.Accent);
            GUI.Label(box, "✓", _checkStyle);
        }

        private void DrawNumberRow(RowEntry entry, int index, Rect rowRect, Rect label, NumberFeature number, Vector2 groupOrigin)
        {
            // A running x moves leftwards from the row's right edge as each part of the row is
            // placed.
            var x = rowRect.xMax - S(PadX);
            if (number is NumberBoolFeature toggled)
            {
                x -= S(CheckSize);
                var check = new Rect(x, rowRect.center.y - S(CheckSize) * 0.5f, S(CheckSize), S(CheckSize));
                DrawCheck(check, toggled.Enabled);
                x -= S(12f);
                // The name and the checkbox toggle the row, as Enter does in the list menu.
                if (GUI.Button(label, number.Name, _rowStyle) | GUI.Button(MenuDrawing.Inset(check, -S(4f)), string.Empty, _hiddenTextStyle))
                {
                    Activate(entry, index);
                    Event.current.Use();
                }
            }
            else
            {
                GUI.Label(label, number.Name, _rowStyle);
            }

            // Vector rows get arrows around their value and no slider or text field, so they
            // return early.
            if (number is VectorFeature or VectorBoolFeature)
            {
                // Options step with the arrows, as Left/Right do in the list menu.
                var arrow = S(30f);
                // From the right, the order is the › arrow, then the value, then the ‹ arrow.
                if (GUI.Button(new Rect(x - arrow, rowRect.y, arrow, rowRect.height), "›", _centerStyle))
                {
                    Adjust(entry, index, number, 1);
                    Event.current.Use();
                }

                GUI.Label(new Rect(x - arrow - S(ValueW), rowRect.y, S(ValueW), rowRect.height), number.GetDisplayValue(),
                    _centerStyle);
                if (GUI.Button(new Rect(x - arrow * 2f - S(ValueW), rowRect.y, arrow, rowRect.height), "‹", _centerStyle))
                {
                    Adjust(entry, index, number, -1);
                    Event.current.Use();
                }

                return;
            }

            var valueRect = new Rect(x - S(ValueW), rowRect.y, S(ValueW), rowRect.height);
            // Only the row being edited swaps its value for the field.
            if (ReferenceEquals(_editing, number))
                DrawField(valueRect, groupOrigin, rowRect, 0);
            else if (GUI.Button(valueRect, number.GetDisplayValue(), _rightStyle))
            {
                Focus(entry, index);
                // The value opens text input (Shift+Enter on a number toggle); a submit action
                // replaces it, as Enter does.
                if (number is NumberBoolFeature)
                {
                    if (number.AllowTextInput)
                        BeginEdit(number);
                }
                else
                {
                    Activate(entry, index);
                }

                Event.current.Use();
            }

            // The slider sits 8 px left of the value box.
            var slider = new Rect(valueRect.x - S(SliderW + 8f), rowRect.y, S(SliderW), rowRect.height);
            DrawSlider(slider, number);
        }

        /// <summary>
        /// The track fills with the accent up to the value. A drag sets the value on the row's
        /// step, rounded to its decimals as Left/Right steps are.
        /// </summary>
        private void DrawSlider(Rect rect, NumberFeature number)
        {
            var range = number.Max - number.Min;
            // A zero or negative range draws the fill as empty instead of dividing by zero.
            // Example: min 0, max 10, value 2.5 gives 0.25.
            var t = range > 0f ? Mathf.Clamp01((number.Value - number.Min) / range) : 0f;
            var track = new Rect(rect.x, rect.center.y - S(2f), rect.width, S(4f));
            Theme.Fill(track, Theme.Separator);
            Theme.Fill(new Rect(track.x, track.y, track.width * t, track.height), Theme.Accent);
            var thumb = S(10f);
            Theme.Fill(new Rect(track.x + track.width * t - thumb * 0.5f, rect.center.y - thumb * 0.5f, thumb, thumb), Theme.Text);

            // The slider's own styles are transparent, so the control only takes input; the track
            // and thumb seen are the fills drawn above.
            var value = GUI.HorizontalSlider(rect, number.Value, number.Min, number.Max, _sliderStyle, _thumbStyle);
            // An unchanged value returns at once, so the value is not set on every event.
            if (value == number.Value)
                return;
            CloseEditors();
            if (number.Step > 0f)
                value = number.Min + Mathf.Round((value - number.Min) / number.Step) * number.Step;
            // The digit count passed to Math.Round is kept within 0 to 6.
            number.SetValue((float)Math.Round(value, Mathf.Clamp(number.Decimals, 0, 6)));
        }

        private Rect TextValueRect(Rect rowRect)
        {
            // The value box takes 220 scaled px or 44% of the row width, whichever is smaller.
            var width = Mathf.Min(S(220f), rowRect.width * 0.44f);
            return new Rect(rowRect.xMax - S(PadX) - width, rowRect.y, width, rowRect.height);
        }

        private void DrawTextValue(RowEntry entry, int index, Rect valueRect, TextFeature text, Vector2 groupOrigin, Rect rowRect)
        {
            if (ReferenceEquals(_editing, text))
            {
                DrawField(valueRect, groupOrigin, rowRect, text.MaxLength);
                return;
            }

            if (GUI.Button(valueRect, text.GetDisplayValue(), _rightStyle))
            {
                Activate(entry, index);
                Event.current.Use();
            }
        }

        /// <summary>
        /// The one text field of the GUI. Text rows take each change at once (Escape restores the
        /// original), numbers on Enter, as in the list menu.
        /// </summary>
        private void DrawField(Rect valueRect, Vector2 groupOrigin, Rect rowRect, int maxLength)
        {
            var input = new Rect(valueRect.x, valueRect.y + S(5f), valueRect.width, valueRect.height - S(10f));
            // The whole row counts as the editor, so a click anywhere on it does not close the
            // field.
            _editorRect = new Rect(rowRect.x + groupOrigin.x, rowRect.y + groupOrigin.y, rowRect.width, rowRect.height);
            Theme.Fill(input, new Color(0f, 0f, 0f, 0.72f));
            MenuDrawing.DrawRectOutline(input, Theme.Accent, Mathf.Max(1f, S(1f)));
            GUI.SetNextControlName(FieldControl);
            // A maxLength of 0, which number rows pass, means the field has no length limit.
            var text = maxLength > 0
                ? GUI.TextField(input, _editText, maxLength, _fieldStyle)
                : GUI.TextField(input, _editText, _fieldStyle);
            if (_focusFieldNext)
            {
                // Focus is set after TextField has created the named control in this pass.
                GUI.FocusControl(FieldControl);
                _focusFieldNext = false;
            }

            // Nothing is written back unless the text actually changed.
            if (string.Equals(text, _editText, StringComparison.Ordinal))
                return;
            _editText = text;
            if (_editing is TextFeature textFeature)
            {
                // Text rows apply every keystroke; numbers wait for CommitEdit.
                textFeature.SetText(text);
                if (textFeature.RefreshRowsWhileEditing)
                    _rowsDirty = true;
            }
        }

        /// <summary>
        /// What Enter does on the row in the list menu, and a submenu opens or closes in place.
        /// </summary>
        private void Activate(RowEntry entry, int index)
        {
            var row = entry.Row;
            Focus(entry, index);
            // Navigation targets are checked before every other row kind, including submenus.
            if (row is IMenuNavigationTarget target)
            {
                NavigateTo(target);
                return;
            }

            var child = ChildCategory(row);
            if (child != null)
            {
                CloseEditors();
                // Remove returns false when the child was closed, in which case it is opened.
                if (!_expanded.Remove(child))
                    _expanded.Add(child);
                _rowsDirty = true;
                return;
            }

            switch (row)
            {
                case InfoFeature:
                    return;
                case ButtonFeature button:
                    CloseEditors();
                    try
                    {
                        // A throwing button is logged so the rest of this GUI pass still runs.
                        button.Execute();
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogError("[" + button.Name + "] " + ex);
                    }

                    // The button may have changed what the providers list, so the rows are
                    // rebuilt.
                    _rowsDirty = true;
                    return;
                case ColorFeature color:
                    // Clicking the open colour row again applies the picker; another colour row
                    // opens its own picker instead.
                    if (ReferenceEquals(_colorFeature, color))
                        CommitColorPicker();
                    else
                        BeginColorPicker(color);
                    return;
                case TextFeature text:
                    if (ReferenceEquals(_editing, text))
                        CommitEdit();
                    else
                        BeginEdit(text);
                    return;
                // Clicking a number toggle flips its enabled state; its value box opens text input
                // instead.
                case NumberBoolFeature toggled:
                    CloseEditors();
                    toggled.Enabled = !toggled.Enabled;
                    return;
                case NumberFeature number:
                    // Rows with a submit action run it in place of text input. Rows with neither
                    // do nothing.
                    if (number is IMenuSubmitAction submit)
                    {
                        CloseEditors();
                        submit.Submit();
                    }
                    else if (number.AllowTextInput)
                    {
                        BeginEdit(number);
                    }

                    return;
                case Feature feature:
                    CloseEditors();
                    // Plain features toggle, and the rows are rebuilt so the checkbox shows the
                    // new state.
                    feature.Enabled = !feature.Enabled;
                    _rowsDirty = true;
                    return;
            }
        }

        private void Adjust(RowEntry entry, int index, NumberFeature number, int direction)
        {
            // Closing the editors means an arrow click also abandons an open field without
            // applying it.
            Focus(entry, index);
            CloseEditors();
            number.Adjust(direction);
        }

        /// <summary>
        /// A search result opens its page with the path to its category expanded and shows the
        /// row it names, found as the list menu finds it.
        /// </summary>
        private void NavigateTo(IMenuNavigationTarget target)
        {
            CloseEditors();
            if (string.IsNullOrEmpty(target.TargetCategory))
                return;

            // Example: "A/B/C" expands "A/B" and "A/B/C" and shows page "A". The first part is
            // only the page and is not added to the expanded set.
            var parts = target.TargetCategory.Split('/');
            var path = parts[0];
            for (var i = 1; i < parts.Length; i++)
            {
                path += "/" + parts[i];
                _expanded.Add(path);
            }

            ShowPage(parts[0]);
            // The rows searched here are the ones ShowPage has just rebuilt with the new
            // expansions.
            for (var i = 0; i < _rows.Count; i++)
            {
                var entry = _rows[i];
                if (!string.Equals(entry.Category, target.TargetCategory, StringComparison.Ordinal) ||
                    entry.Row is SeparatorFeature || !IsTarget(target, entry.Row))
                    continue;
                Focus(entry, i);
                // Centred in the rows area; DrawRows clamps the scroll.
                _scrollY = i * S(RowH) - (_rowsAreaHeight - S(RowH)) * 0.5f;
                return;
            }
        }

        /// <summary>
        /// Any one of three tests marks the row: a submenu opening the wanted child category, a row
        /// of exactly the wanted type, or a label equal to the wanted name regardless of case.
        /// </summary>
        private static bool IsTarget(IMenuNavigationTarget target, object row)
        {
            return (!string.IsNullOrEmpty(target.TargetChildCategory) && row is SubmenuFeature submenu &&
                    string.Equals(submenu.ChildCategory, target.TargetChildCategory, StringComparison.Ordinal)) ||
                   (target.TargetFeatureType != null && row.GetType() == target.TargetFeatureType) ||
                   (!string.IsNullOrEmpty(target.TargetRowName) &&
                    string.Equals(RowLabel(row), target.TargetRowName, StringComparison.OrdinalIgnoreCase));
        }

        private void BeginEdit(Feature feature)
        {
            CloseEditors();
            _editing = feature;
            if (feature is NumberFeature number)
            {
                // Numbers start from their value in invariant culture with fixed decimals.
                // Example: 3.5 with 2 decimals gives "3.50".
                _editText = number.Value.ToString("F" + Mathf.Max(0, number.Decimals), CultureInfo.InvariantCulture);
            }
            else if (feature is TextFeature text)
            {
                _editText = text.Value;
                _editOriginal = text.Value;
            }

            _focusFieldNext = true;
            // This capture is ended in CloseEditors, which every way of leaving the field goes
            // through.
            MenuInputCapture.Begin(MenuInputCaptureReason.TextInput);
        }

        private void CommitEdit()
        {
            switch (_editing)
            {
                // Text that does not parse as a number is dropped, and the field closes with the
                // value unchanged.
                case NumberFeature number when TryParseFloat(_editText, out var value):
                    number.SetValue(value);
                    break;
                case TextFeature text:
                    text.SetText(_editText);
                    break;
            }

            CloseEditors();
        }

        private void BeginColorPicker(ColorFeature color)
        {
            CloseEditors();
            _colorFeature = color;
            _colorDragTarget = ColorDragNone;
            // The picker starts from the row's current colour, converted to HSV.
            SetPickerFromColor(color.Value);
            MenuInputCapture.Begin(MenuInputCaptureReason.ColorPicker);
        }

        private void CommitColorPicker()
        {
            // The preview colour is applied only when the picker is confirmed.
            _colorFeature?.SetColor(_colorPreview);
            CloseEditors();
        }

        /// <summary>
        /// Closes the field (a text row keeps what was typed, as in the list menu) and the picker
        /// without applying it; each releases its own capture.
        /// </summary>
        private void CloseEditors(bool restoreText = false)
        {
            if (_editing != null)
            {
                // Only Escape passes restoreText, so only Escape writes the original text back.
                if (restoreText && _editing is TextFeature text)
                    text.SetText(_editOriginal);
                _editing = null;
                _editText = string.Empty;
                _editOriginal = string.Empty;
                _focusFieldNext = false;
                // Clearing the keyboard focus stops the closed field's control from keeping it.
                GUI.FocusControl(string.Empty);
                MenuInputCapture.End(MenuInputCaptureReason.TextInput);
                _rowsDirty = true;
            }

            if (_colorFeature != null)
            {
                _colorFeature = null;
                _colorDragTarget = ColorDragNone;
                MenuInputCapture.End(MenuInputCaptureReason.ColorPicker);
                _rowsDirty = true;
            }

            _editorRect = default;
        }

        /// <summary>
        /// Enter commits and Escape cancels the open field or picker; F8 over a row starts a
        /// keybind capture for it, as in the list menu.
        /// </summary>
        private void HandleEditorKeys(Event current)
        {
            // While a keybind capture runs, keys are left alone so the capture receives them.
            if (current.type != EventType.KeyDown || RuntimeKeybinds.IsCapturing)
                return;

            var enter = current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter;
            if (_editing != null || _colorFeature != null)
            {
                if (enter)
                {
                    if (_colorFeature != null)
                        CommitColorPicker();
                    else
                        CommitEdit();
                    current.Use();
                }
                else if (current.keyCode == KeyCode.Escape)
                {
                    CloseEditors(true);
                    current.Use();
                }

                // While an editor is open, other keys, F8 included, are not acted on.
                return;
            }

            if (current.keyCode == KeyCode.F8 && _focusRow is Feature feature)
            {
                RuntimeKeybinds.BeginCapture(feature);
                current.Use();
            }
        }

        private void DrawColorPicker(Rect rect, ColorFeature color)
        {
            Theme.Fill(rect, Theme.DescBg);
            Theme.Fill(new Rect(rect.x, rect.y, rect.width, Mathf.Max(1f, S(1f))), Theme.Accent);
            // The whole picker area counts as the editor, so clicks inside it do not close it.
            _editorRect = rect;

            var pad = S(PadX);
            // Example at scale 1: 176 - 2 * 14 gives a 148 px square.
            var size = rect.height - pad * 2f;
            var square = new Rect(rect.x + pad, rect.y + pad, size, size);
            var hue = new Rect(square.xMax + S(10f), square.y, S(20f), size);
            if (_colorTextures.SaturationValue != null)
                GUI.DrawTexture(square, _colorTextures.SaturationValue, ScaleMode.StretchToFill, false);
            if (_colorTextures.Hue != null)
                GUI.DrawTexture(hue, _colorTextures.Hue, ScaleMode.StretchToFill, false);
            MenuDrawing.DrawRectOutline(square, Theme.TextDim, Mathf.Max(1f, S(1f)));
            MenuDrawing.DrawRectOutline(hue, Theme.TextDim, Mathf.Max(1f, S(1f)));
            var marker = S(8f);
            // Saturation runs left to right and value runs bottom to top. Example: saturation 0.5
            // and value 1 put the marker at the top centre.
            MenuDrawing.DrawRectOutline(new Rect(square.x + _colorSaturation * square.width - marker * 0.5f,
                square.y + (1f - _colorValue) * square.height - marker * 0.5f, marker, marker), Color.white, Mathf.Max(1f, S(2f)));
            Theme.Fill(new Rect(hue.x - S(2f), hue.y + _colorHue * hue.height - S(1.5f), hue.width + S(4f), S(3f)), Color.white);

            var x = hue.xMax + S(16f);
            var previewRect = new Rect(x, square.y, S(40f), S(40f));
            Theme.Fill(previewRect, Theme.Text);
            Theme.Fill(MenuDrawing.Inset(previewRect, Mathf.Max(1f, S(2f))), _colorPreview);
            GUI.Label(new Rect(previewRect.xMax + S(10f), previewRect.y, S(120f), previewRect.height),
                "#" + ColorUtility.ToHtmlStringRGB(_colorPreview), _rowStyle);

            // Presets are swatch buttons named after the preset; their name is not drawn.
            var swatch = S(20f);
            var swatchX = x;
            for (var i = 0; i < color.PresetCount; i++)
            {
                var swatchRect = new Rect(swatchX, previewRect.yMax + S(12f), swatch, swatch);
                // Presets that would reach into the right padding are not drawn.
                if (swatchRect.xMax > rect.xMax - pad)
                    break;
                Theme.Fill(swatchRect, color.GetPresetColor(i));
                // Each preset's name is the button's content but drawn invisible by the
                // transparent text style.
                if (GUI.Button(swatchRect, color.GetPresetName(i), _hiddenTextStyle))
                {
                    SetPickerFromColor(color.GetPresetColor(i));
                    Event.current.Use();
                }

                swatchX += swatch + S(6f);
            }

            var buttonW = S(72f);
            var buttonH = S(28f);
            var ok = new Rect(rect.xMax - pad - buttonW, square.yMax - buttonH, buttonW, buttonH);
            Theme.Fill(ok, Theme.Accent);
            if (GUI.Button(ok, "OK", _centerStyle))
            {
                CommitColorPicker();
                Event.current.Use();
                // Returning right after OK or Cancel keeps the mouse handling from working on a
                // picker that is already closed.
                return;
            }

            var cancel = new Rect(ok.x - S(8f) - buttonW, ok.y, buttonW, buttonH);
            Theme.Fill(cancel, Theme.RowBg);
            if (GUI.Button(cancel, "Cancel", _centerStyle))
            {
                CloseEditors();
                Event.current.Use();
                return;
            }

            HandleColorPickerMouse(square, hue);
        }

        private void HandleColorPickerMouse(Rect square, Rect hue)
        {
            var current = Event.current;
            if (current.type == EventType.MouseDown)
            {
                // A press inside the square or the strip falls through and applies at once, so a
                // single click sets the colour without dragging. A press elsewhere is ignored.
                if (square.Contains(current.mousePosition))
                    _colorDragTarget = ColorDragSaturationValue;
                else if (hue.Contains(current.mousePosition))
                    _colorDragTarget = ColorDragHue;
                else
                    return;
            }
            else if (current.type == EventType.MouseUp)
            {
                _colorDragTarget = ColorDragNone;
                return;
            }
            else if (current.type != EventType.MouseDrag || _colorDragTarget == ColorDragNone)
            {
                return;
            }

            if (_colorDragTarget == ColorDragSaturationValue)
            {
                // Max(1, ...) guards the division when the picker has no height.
                _colorSaturation = Mathf.Clamp01((current.mousePosition.x - square.x) / Mathf.Max(1f, square.width));
                _colorValue = Mathf.Clamp01(1f - (current.mousePosition.y - square.y) / Mathf.Max(1f, square.height));
            }
            else
            {
                _colorHue = Mathf.Clamp01((current.mousePosition.y - hue.y) / Mathf.Max(1f, hue.height));
            }

            UpdatePickerPreview();
            // Using the event keeps the drag from also reaching the window drag.
            current.Use();
        }

        private void SetPickerFromColor(Color color)
        {
            Color.RGBToHSV(color, out _colorHue, out _colorSaturation, out _colorValue);
            UpdatePickerPreview();
        }

        private void UpdatePickerPreview()
        {
            var preview = Color.HSVToRGB(_colorHue, _colorSaturation, _colorValue);
            // The picker always produces an opaque colour; any alpha the feature had is replaced
            // by 1.
            preview.a = 1f;
            _colorPreview = preview;
        }

        /// <summary>
        /// The header drags the window; MouseUp anywhere ends the drag.
        /// </summary>
        private void HandleDrag(Rect header)
        {
            var current = Event.current;
            if (current.type == EventType.MouseDown && header.Contains(current.mousePosition))
            {
                _dragging = true;
                // The grab offset keeps the header point under the cursor while the window moves.
                _dragOffset = current.mousePosition - new Vector2(_window.x, _window.y);
                current.Use();
            }
            else if (current.type == EventType.MouseUp)
            {
                _dragging = false;
            }
            else if (_dragging && current.type == EventType.MouseDrag)
            {
                // The same clamp as PlaceWindow keeps the window fully on screen while it is
                // dragged.
                _window.x = Mathf.Clamp(current.mousePosition.x - _dragOffset.x, 0f, Mathf.Max(0f, Screen.width - _window.width));
                _window.y = Mathf.Clamp(current.mousePosition.y - _dragOffset.y, 0f, Mathf.Max(0f, Screen.height - _window.height));
                current.Use();
            }
        }

        /// <summary>
        /// The panel of the row last hovered or clicked, asked from the providers every 0.15 s and
        /// drawn by the list menu's side panel renderer beside the window.
        /// </summary>
        private void DrawSidePanel()
        {
            // Only Repaint queries or draws the panel, once per frame rather than once per event.
            if (Event.current.type != EventType.Repaint || _features == null)
                return;

            var now = Time.unscaledTime;
            if (!ReferenceEquals(_panelSourceRow, _focusRow) || now >= _nextSidePanelRefreshTime)
            {
                _panelSourceRow = _focusRow;
                _nextSidePanelRefreshTime = now + SidePanelRefreshIntervalSeconds;
                _panel = null;
                // Providers are asked in order, and the first that returns a panel wins.
                if (_focusRow != null)
                    foreach (var provider in _features.SidePanelProviders)
                        if (provider.TryGetSidePanel(_focusCategory!, _focusRow, out var panel))
                        {
                            _panel = panel;
                            break;
                        }
            }

            if (_panel == null)
            {
                // With no panel, the player preview that a previous panel may have shown is
                // hidden.
                PlayerPreview?.SetVisible(false);
                return;
            }

            SidePanelRenderer?.Invoke(_panel, _window);
        }

        /// <summary>
        /// Styles are copies of the Theme styles at the current scale, rebuilt only when it
        /// changes.
        /// </summary>
        private void EnsureStyles()
        {
            if (_rowStyle != null && Mathf.Approximately(_styleScale, _scale))
                return;

            // Every style is a fresh copy at the new scale, so the Theme originals are never
            // changed.
            _styleScale = _scale;
            _rowStyle = new GUIStyle(Theme.Row) { padding = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Clip };
            _richRowStyle = new GUIStyle(_rowStyle) { richText = true };
            _rightStyle = new GUIStyle(Theme.RowRight) { padding = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Clip };
            _centerStyle = new GUIStyle(Theme.RowRight) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0), fontStyle = FontStyle.Bold };
            _titleStyle = new GUIStyle(Theme.Breadcrumb) { fontSize = Mathf.Max(1, Mathf.RoundToInt(15f * _scale)) };
            // The top padding equals the icon's offset plus its height: at scale 1, 8 + 26 is 34
            // px, so the name starts just below the icon.
            _sidebarStyle = new GUIStyle(Theme.FooterArrow)
            {
                fontSize = Mathf.Max(1, Mathf.RoundToInt(10f * _scale)),
                padding = new RectOffset(0, 0, Mathf.RoundToInt(S(IconSize + 8f)), 0),
                normal = { textColor = Theme.TextDim, background = Theme.TexTransparent }
            };
            _fieldStyle = new GUIStyle(Theme.NumberInput)
            {
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(Mathf.RoundToInt(S(8f)), Mathf.RoundToInt(S(8f)), 0, 0),
                clipping = TextClipping.Clip,
                normal = { textColor = Theme.Text },
                focused = { textColor = Theme.Text }
            };
            _descStyle = new GUIStyle(Theme.DescBody) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(Mathf.RoundToInt(S(PadX)), Mathf.RoundToInt(S(PadX)), 0, 0) };
            _checkStyle = new GUIStyle(_centerStyle) { fontSize = Mathf.Max(1, Mathf.RoundToInt(12f * _scale)), normal = { textColor = Theme.SelectedFg, background = Theme.TexTransparent } };
            // Transparent text and background, for hit areas whose content must not be drawn.
            _hiddenTextStyle = new GUIStyle { normal = { textColor = new Color(0f, 0f, 0f, 0f), background = Theme.TexTransparent } };
            _sliderStyle = new GUIStyle { normal = { background = Theme.TexTransparent } };
            _thumbStyle = new GUIStyle { padding = new RectOffset(Mathf.RoundToInt(S(5f)), Mathf.RoundToInt(S(5f)), 0, 0) };
            // The tag label renderer is cleared whenever the styles are rebuilt at a new scale.
            _labels.Clear();
        }

        /// <summary>
        /// Invariant culture first, then the current one, as the list menu parses.
        /// </summary>
        private static bool TryParseFloat(string text, out float value)
        {
            // Example: "1.5" parses in invariant culture. "1,5" fails there, because
            // NumberStyles.Float does not allow thousands separators, and then parses as 1.5 in a
            // culture that uses a decimal comma.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// One visible row with the category it was listed under and its submenu depth, 0 for the
        /// page's own rows.
        /// </summary>
        private readonly struct RowEntry
        {
            public RowEntry(object row, string category, int depth)
            {
                Row = row;
                Category = category;
                Depth = depth;
            }

            public object Row { get; }
            public string Category { get; }
            public int Depth { get; }
        }
    }

    /// <summary>
    /// The click GUI's sidebar icons: plain white shapes generated on first use, one per page
    /// position, tinted when drawn.
    /// </summary>
    public static class ClickGuiIcons
    {
        private const int Size = 32;
        private const int ShapeCount = 10;
        /// <summary>
        /// Cached by shape rather than by page, so pages 0 and 10 share one texture.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> Icons = new();

        internal static Texture2D Get(int index)
        {
            var shape = index % ShapeCount;
            // Unity's implicit bool is false for a destroyed texture, so a texture destroyed
            // elsewhere is built again here.
            if (Icons.TryGetValue(shape, out var icon) && icon)
                return icon;

            // HideAndDontSave keeps the texture out of scene saving and unloading, so it lives
            // until Shutdown destroys it.
            icon = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                // u and v run -1..1 across the icon, v upwards.
                var u = (x + 0.5f) / Size * 2f - 1f;
                // Example: x = 0 gives (0.5 / 32) * 2 - 1, which is -0.96875. v runs upwards
                // because SetPixel's row 0 is the bottom of the texture.
                var v = (y + 0.5f) / Size * 2f - 1f;
                // Outside pixels are white with zero alpha, so GUI.color tints only the shape.
                icon.SetPixel(x, y, Inside(shape, u, v) ? Color.white : new Color(1f, 1f, 1f, 0f));
            }

            // No mipmaps are generated and the pixels stay readable after the upload.
            icon.Apply(false, false);
            Icons[shape] = icon;
            return icon;
        }

        private static bool Inside(int shape, float u, float v)
        {
            float au = Mathf.Abs(u), av = Mathf.Abs(v), r2 = u * u + v * v;
            // Shapes by index: 0 a disc of radius 0.8, 1 a diamond, 2 a square ring, 3 a triangle
            // pointing up, 4 a plus, 5 a ring from radius 0.5 to 0.8, 6 three horizontal bars, 7
            // an X inside a disc, 8 a filled square, and the default four dots of radius 0.3
            // centred at plus or minus 0.4 on both axes.
            return shape switch
            {
                0 => r2 < 0.64f,
                1 => au + av < 0.85f,
                2 => Mathf.Max(au, av) < 0.75f && Mathf.Max(au, av) > 0.45f,
                3 => v > -0.6f && v < 0.75f && au < (0.75f - v) * 0.55f,
                4 => (au < 0.22f && av < 0.8f) || (av < 0.22f && au < 0.8f),
                5 => r2 < 0.64f && r2 > 0.25f,
                6 => au < 0.75f && (av < 0.12f || Mathf.Abs(v - 0.5f) < 0.12f || Mathf.Abs(v + 0.5f) < 0.12f),
                7 => r2 < 0.72f && (Mathf.Abs(u - v) < 0.28f || Mathf.Abs(u + v) < 0.28f),
                8 => Mathf.Max(au, av) < 0.65f,
                _ => (au - 0.4f) * (au - 0.4f) + (av - 0.4f) * (av - 0.4f) < 0.09f
            };
        }

        /// <summary>
        /// Destroys the icons; Get builds them again when next drawn.
        /// </summary>
        public static void Shutdown()
        {
            // The check skips textures that are already destroyed before Destroy is called.
            foreach (var icon in Icons.Values)
                if (icon)
                    Object.Destroy(icon);
            // Clearing the cache lets Get build fresh textures the next time an icon is drawn.
            Icons.Clear();
        }
    }
}
