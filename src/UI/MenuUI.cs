using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.UI;

/// <summary>
/// Overlay list menu. Unity calls OnGUI once per GUI event, so per-frame work (row refresh, layout,
/// overlays, notifications) is guarded by frame counters, while input handling runs on every event.
/// </summary>
public class MenuUI : MonoBehaviour
{
    /// <summary>
    /// Control names passed to GUI.SetNextControlName, so the editors can focus their field by
    /// name.
    /// </summary>
    private const string NumberInputControl = "TelvaRen_NumberInput";
    private const string TextInputControl = "TelvaRen_TextInput";
    /// <summary>
    /// Row providers are polled at most once per second, so their rows can change while a category
    /// is open.
    /// </summary>
    private const float ProviderRefreshIntervalSeconds = 1f;
    private const float SidePanelRefreshIntervalSeconds = 0.15f;
    /// <summary>
    /// Base sizes in unscaled pixels. Everything drawn goes through S(), so at a UI scale of 1.5 a
    /// row is 57 px tall.
    /// </summary>
    private const float RowH = 38f;
    private const float HeroH = 96f;
    private const float TitleBarH = 34f;
    private const float Gap = 8f;
    private const float DescMinH = 54f;
    private const float DescMaxH = 320f;
    private const float FooterH = 38f;
    private const float FooterGapH = 8f;
    private const float DiamondSize = 56f;
    private const float NumberBoolValueW = 72f;
    private const float VectorBoolValueW = 128f;
    private const float ToggleGapW = 8f;
    private const float ColorPickerH = 224f;
    private const float ColorSwatchSize = 20f;
    private const float ColorHueStripW = 22f;
    private const float DescPadX = 16f;
    private const float DescPadTop = 12f;
    private const float DescPadBottom = 12f;
    private const float ScrollbarW = 8f;
    private const float ScrollbarGap = 9f;
    private const float InitialWindowInsetX = 140f;
    private const float InitialWindowInsetY = 88f;
    private const float InitialWindowScreenInsetX = 0.1f;
    private const float InitialWindowScreenInsetY = 0.1f;
    /// <summary>
    /// In Unity IMGUI a lower GUI.depth draws on top. Overlays draw under the menu (0), and
    /// notifications draw over both.
    /// </summary>
    private const int OverlayGuiDepth = 2_000;
    private const int MenuGuiDepth = 0;
    private const int NotificationGuiDepth = -2_000;
    private const int ColorTextureSize = 128;
    /// <summary>
    /// Values for _colorDragTarget. The target is set on MouseDown, so a drag keeps editing the
    /// same area after the cursor leaves it.
    /// </summary>
    private const int ColorDragNone = 0;
    private const int ColorDragSaturationValue = 1;
    private const int ColorDragHue = 2;

    private readonly Dictionary<string, string> _categoryTitles = new();
    private readonly ClickGuiUI _clickGui = new();
    private readonly ColorPickerTextures _colorTextures = new(ColorTextureSize);
    private readonly MenuSidePanelRenderer _sidePanelRenderer;
    private readonly StringBuilder _descriptionWrapBuilder = new();
    private readonly MenuLabelRenderer _labels = new();
    private readonly Stack<MenuNavigationState> _navigationStack = new();
    private readonly List<object> _rows = new();

    private bool _animationsInited;
    private MenuSidePanel? _cachedSidePanel;

    private string? _category;

    private GUIStyle? _chevronStyleNormal;
    private GUIStyle? _chevronStyleSelected;
    private int _colorDragTarget = ColorDragNone;
    private float _colorHue;
    private GUIStyle? _colorPickerBodyStyle;
    private GUIStyle? _colorPickerTitleStyle;
    private float _colorSaturation;
    private float _colorValue;

    private GUIStyle? _colorValueStyleNormal;
    private GUIStyle? _colorValueStyleSelected;
    private float _descriptionGapH;
    private float _descriptionH;
    private object? _descriptionSourceRow;
    private bool _descriptionSourceValid;
    private GUIStyle? _descriptionTextStyle;
    private Vector2 _dragOffset;
    private bool _dragging;
    private bool _editingColor;
    private ColorFeature? _editingColorFeature;
    private bool _editingNumber;
    private NumberFeature? _editingNumberFeature;
    private TextFeature? _editingTextFeature;
    private bool _editingTextFeatureActive;
    private FeatureManager? _features;
    private bool _focusNumberInputNext;
    private bool _focusTextInputNext;
    private GUIStyle? _footerChevronStyle;
    private float _footerGapH;
    private float _footerH;
    private bool _hasPositionedWindow;
    private float _heroH;
    private float _highlightY;
    private float _highlightYTarget;
    private bool _isOpen;
    private bool _layoutEditingColor;
    private bool _layoutShowDescription;
    private bool _layoutShowFooter;
    private GUIStyle? _leadingColorRowSelectedStyle;
    private GUIStyle? _leadingColorRowStyle;
    private bool _listMenuCaptureActive;
    private GUIStyle? _numberValueStyleNormal;
    private GUIStyle? _numberValueStyleSelected;
    private float _pickerH;
    private float _rowsH;
    private float _scrollY;
    private float _scrollYTarget;
    private int _selected;
    private ISelectedPlayerPreviewPanel? _selectedPlayerPreviewPanel;
    private bool _shutdown;
    private string? _sidePanelSourceCategory;
    private object? _sidePanelSourceRow;
    private GUIStyle? _textInputPlaceholderStyle;
    private GUIStyle? _textInputStyle;
    private GUIStyle? _textValueStyleNormal;
    private GUIStyle? _textValueStyleSelected;
    private bool _themeInitialized;
    private float _titleH;
    private GUIStyle? _toggleRightStyleNormal;
    private GUIStyle? _toggleRightStyleSelected;
    private GUIStyle? _toggleStyleNormal;
    private GUIStyle? _toggleStyleSelected;
    private float _wrappedDescriptionHeight;

    /// <summary>
    /// A value of -1 here means "not built yet", so the first comparison against the real scale
    /// always misses and the cache is built.
    /// </summary>
    private float _colorPickerStyleScale = -1f;
    private string _descriptionForRow = string.Empty;
    private float _descriptionTextStyleScale = -1f;
    private int _editingColorIndex = -1;
    private Color _editingColorPreview = Color.white;
    private int _editingNumberIndex = -1;
    private string _editingText = string.Empty;
    private int _editingTextIndex = -1;
    private string _editingTextOriginal = string.Empty;
    /// <summary>
    /// Frame markers start at -1 so the first frame always runs.
    /// </summary>
    private int _lastMenuRefreshFrame = -1;
    private int _lastOverlayRenderFrame = -1;
    private string _layoutDescription = string.Empty;
    /// <summary>
    /// The _layout* fields snapshot the inputs of the last layout pass. NeedsLayoutRecalculation
    /// compares against them, and -1 forces the first pass.
    /// </summary>
    private int _layoutMaxVisibleRows = -1;
    private float _layoutMenuWidth = -1f;
    private int _layoutRowsCount = -1;
    private float _layoutScale = -1f;
    private int _layoutSelected = -1;
    /// <summary>
    /// Negative infinity makes the first provider or side-panel refresh happen at once.
    /// </summary>
    private float _nextProviderRefreshTime = float.NegativeInfinity;
    private float _nextSidePanelRefreshTime = float.NegativeInfinity;
    private bool _rowsDirty = true;
    private float _scale = 1f;
    private float _toggleTextWidth = -1f;
    private float _toggleTextWidthScale = -1f;
    private float _valueStyleScale = -1f;
    /// <summary>
    /// The -1 position is only a placeholder. EnsureInitialWindowPosition places the window on the
    /// first layout.
    /// </summary>
    private Rect _window = new(-1f, -1f, 480f, 720f);
    private float _wrappedDescriptionScale = -1f;
    private string _wrappedDescriptionSource = string.Empty;
    private string _wrappedDescriptionText = string.Empty;
    private float _wrappedDescriptionWidth = -1f;

    /// <summary>
    /// Static, so notifications render once per frame even when more than one MenuUI exists.
    /// </summary>
    private static int _lastNotificationRenderFrame = -1;

    public MenuUI()
    {
        _sidePanelRenderer = new MenuSidePanelRenderer(_labels);
        // Goes through the setter, so the input-capture and controller state match the configured
        // launch state from the start.
        IsOpen = MenuConfig.OpenMenuOnLaunch;
    }

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Returns early on no change, so the capture calls and the controller reset run only
            // on a real transition.
            if (_isOpen == value)
                return;
            _isOpen = value;
            if (!value)
                EnsureListMenuCapture(false);
            MenuInputCapture.SetMenuOpen(value);
            MenuControllerInput.Reset();
        }
    }

    /// <summary>
    /// True while an inline editor or the click GUI holds keyboard input. Global hotkeys must not
    /// fire on keys typed into a field.
    /// </summary>
    public bool BlocksGlobalHotkeys => IsOpen &&
                                       (_editingNumber || _editingTextFeatureActive || _editingColor ||
                                        _clickGui.BlocksGlobalHotkeys);

    private float RowHeight => S(RowH);

    private void Awake()
    {
        EnsureThemeInitialized();
    }

    private void Update()
    {
        if (_shutdown)
            return;

        // Ticked every frame, even when the menu is closed.
        _selectedPlayerPreviewPanel?.Tick();

        if (IsOpen)
        {
            // Color textures are rebuilt from the current hue before OnGUI draws them. Only the
            // active UI style needs them.
            if (MenuConfig.UseClickGui)
                _clickGui.PrepareColorPicker();
            else if (_editingColor)
                _colorTextures.Prepare(_colorHue);
        }

        if (FirstTimeTutorial.IsPending)
            FirstTimeTutorial.EnsureCapture();

        EnsureListMenuCapture(false);

        if (IsOpen && _features != null)
            HandleController();

        // Until the first layout pass snaps the highlight to the selected row, there is nothing to
        // animate toward.
        if (!_animationsInited)
            return;

        var dt = Time.unscaledDeltaTime;
        // The speed is clamped to at least 1 so the highlight always converges.
        var speed = Mathf.Max(1f, MenuConfig.HighlightLerpSpeed);
        // Exponential smoothing that does not depend on frame rate. With speed 12: dt 1/60 gives
        // alpha ≈ 0.18 and dt 1/30 gives ≈ 0.33, so the highlight covers the same distance per
        // second at either rate.
        var alpha = 1f - Mathf.Exp(-speed * dt);
        _highlightY = Mathf.Lerp(_highlightY, _highlightYTarget, alpha);
        _scrollY = Mathf.Lerp(_scrollY, _scrollYTarget, alpha);
    }

    private void OnDestroy()
    {
        Shutdown();
    }

    public void OnGUI()
    {
        if (_shutdown)
            return;

        EnsureThemeInitialized();

        var eventType = Event.current.type;
        // Only absolute-position GUI calls are used, never GUILayout, so Layout and Ignore events
        // have nothing to do here. Skipping them avoids doing all the work twice per frame.
        if (eventType == EventType.Layout ||
            eventType == EventType.Ignore)
            return;

        // While the first-run tutorial is pending, the menu is hidden and every editor is closed.
        // Only the tutorial, the prompt and notifications draw.
        if (FirstTimeTutorial.IsPending)
        {
            EnsureListMenuCapture(false);
            _selectedPlayerPreviewPanel?.SetVisible(false);
            _clickGui.NotifyHidden();
            // The Cancel* calls release their own input capture, so an editor left open while
            // hidden cannot keep keyboard input captured.
            if (_editingNumber)
                CancelNumberTextInput();
            if (_editingTextFeatureActive)
                CancelTextInput(false);
            if (_editingColor)
                CancelColorPicker();
            RenderDiscordPrompt();
            RenderNotifications();
            return;
        }

        // Closed or unbound: the same teardown as above, but feature overlays and the keybind
        // confirmation still draw.
        if (!IsOpen || _features == null)
        {
            EnsureListMenuCapture(false);
            _selectedPlayerPreviewPanel?.SetVisible(false);
            _clickGui.NotifyHidden();
            if (_editingNumber)
                CancelNumberTextInput();
            if (_editingTextFeatureActive)
                CancelTextInput(false);
            if (_editingColor)
                CancelColorPicker();
            RenderFeatureOverlays();
            RenderDiscordPrompt();
            TelvaRen.Features.Settings.RuntimeKeybinds.RenderPendingConfirmation();
            RenderNotifications();
            return;
        }

        GUI.depth = MenuGuiDepth;

        if (MenuConfig.UseClickGui)
        {
            EnsureListMenuCapture(false);
            RenderClickGui();
            return;
        }

        EnsureListMenuCapture(false);
        _clickGui.NotifyHidden();

        // Enter and Escape for the inline editors are handled before anything is drawn, and the
        // event is Used. Otherwise the same key would reach HandleKeyboard after the editor closes
        // and activate the row again.
        HandleNumberEditorCommitKeys();
        HandleTextEditorCommitKeys();
        RefreshMenuForFrame();

        // Sections are stacked top to bottom. The heights added here must match the sum in
        // RecalculateMenuLayout, or the window rect and the drawn content will disagree.
        var windowY = _window.y;

        DrawShadow();
        DrawHero(new Rect(_window.x, windowY, _window.width, _heroH));
        windowY += _heroH;
        DrawTitleBar(new Rect(_window.x, windowY, _window.width, _titleH), _titleH);
        windowY += _titleH;
        DrawRows(new Rect(_window.x, windowY, _window.width, _rowsH));
        windowY += _rowsH;
        if (_editingColor && _editingColorFeature != null)
        {
            DrawColorPicker(new Rect(_window.x, windowY, _window.width, _pickerH), _editingColorFeature);
            windowY += _pickerH;
        }

        if (MenuConfig.ShowFooter)
        {
            DrawFooterSpacer(new Rect(_window.x, windowY, _window.width, _footerGapH));
            windowY += _footerGapH;
            DrawFooter(new Rect(_window.x, windowY, _window.width, _footerH));
            windowY += _footerH;
        }

        if (MenuConfig.ShowDescription)
        {
            // This gap is non-zero only when the footer is hidden. With a footer, the footer
            // itself separates rows from description.
            if (_descriptionGapH > 0f)
            {
                DrawGap(new Rect(_window.x, windowY, _window.width, _descriptionGapH));
                windowY += _descriptionGapH;
            }

            DrawDescription(new Rect(_window.x, windowY, _window.width, _descriptionH));
        }

        DrawSidePanelIfNeeded();
        // Keyboard and drag handling run after the rows are drawn, so clicks on row editors are
        // handled first.
        HandleKeyboard();
        HandleDrag();
        RenderFeatureOverlays();
        RenderDiscordPrompt();
        TelvaRen.Features.Settings.RuntimeKeybinds.RenderPendingConfirmation();
        RenderNotifications();
    }

    public void Shutdown()
    {
        // Idempotent. OnDestroy calls it again after an explicit shutdown.
        if (_shutdown)
            return;

        _shutdown = true;
        // Disabling the component stops Update and OnGUI from running against the disposed
        // resources below.
        enabled = false;

        EnsureListMenuCapture(false);
        _clickGui.Dispose();
        _sidePanelRenderer.Dispose();
        _labels.Clear();
        MenuInputCapture.SetMenuOpen(false);
        MenuInputCapture.EndAll();
        MenuControllerInput.Reset();

        // The finally block releases the remaining references even if the preview panel throws
        // while disposing.
        try
        {
            _selectedPlayerPreviewPanel?.Dispose();
        }
        finally
        {
            _selectedPlayerPreviewPanel = null;
            _colorTextures.Dispose();
            _editingColorFeature = null;
            _editingNumberFeature = null;
            _editingTextFeature = null;
            _features = null;
            _rows.Clear();
            _cachedSidePanel = null;
            _navigationStack.Clear();
        }
    }

    /// <summary>
    /// Converts a base size to screen pixels at the current UI scale.
    /// </summary>
    private float S(float value)
    {
        return value * _scale;
    }

    public void Bind(FeatureManager fm, ISelectedPlayerPreviewPanel? playerPreview = null)
    {
        // Disposes a previously bound preview panel first, so rebinding does not leak it.
        _selectedPlayerPreviewPanel?.Dispose();
        _selectedPlayerPreviewPanel = playerPreview;
        _features = fm;
        _clickGui.Bind(fm);
        _clickGui.CloseRequested = () => IsOpen = false;
        _clickGui.PlayerPreview = _selectedPlayerPreviewPanel;
        _clickGui.SidePanelRenderer = RenderSidePanelExternal;
        // A forced refresh plus layout, so the first frame after binding already has rows and a
        // window size.
        RefreshRows(true);
        RecalculateMenuLayout();
    }

    /// <summary>
    /// Begin and End are called only on a state change, so capture calls for this reason are never
    /// doubled or left unmatched.
    /// </summary>
    private void EnsureListMenuCapture(bool active)
    {
        if (_listMenuCaptureActive == active)
            return;

        _listMenuCaptureActive = active;
        if (active)
            MenuInputCapture.Begin(MenuInputCaptureReason.ListMenu);
        else
            MenuInputCapture.End(MenuInputCaptureReason.ListMenu);
    }

    private void RenderClickGui()
    {
        // The list-menu editors cannot stay open while the click GUI is shown.
        if (_editingNumber)
            CancelNumberTextInput();
        if (_editingTextFeatureActive)
            CancelTextInput(false);
        if (_editingColor)
            CancelColorPicker();

        _scale = MenuConfig.GetResolvedUIScale();
        Theme.ApplyScale(_scale);
        _clickGui.Render(_scale);
        RenderFeatureOverlays();
        RenderDiscordPrompt();
        TelvaRen.Features.Settings.RuntimeKeybinds.RenderPendingConfirmation();
        RenderNotifications();
    }

    private void EnsureThemeInitialized()
    {
        if (_themeInitialized)
            return;

        Theme.Init();
        _themeInitialized = true;
    }

    /// <summary>
    /// Styles are copies of Theme styles at the current scale. They are rebuilt only when the scale
    /// changes, since creating a GUIStyle every event would allocate constantly.
    /// </summary>
    private void EnsureValueStyles()
    {
        if (Mathf.Approximately(_valueStyleScale, _scale) && _numberValueStyleNormal != null)
            return;

        _valueStyleScale = _scale;
        _numberValueStyleNormal = new GUIStyle(Theme.RowRight)
        {
            alignment = TextAnchor.MiddleRight,
            padding = new RectOffset(0, 0, 0, 0)
        };
        _numberValueStyleSelected = new GUIStyle(Theme.RowRightSelected)
        {
            alignment = TextAnchor.MiddleRight,
            padding = new RectOffset(0, 0, 0, 0)
        };
        _textValueStyleNormal = new GUIStyle(Theme.RowRight)
        {
            alignment = TextAnchor.MiddleRight,
            padding = new RectOffset(0, 0, 0, 0),
            wordWrap = false,
            clipping = TextClipping.Clip
        };
        _textValueStyleSelected = new GUIStyle(Theme.RowRightSelected)
        {
            alignment = TextAnchor.MiddleRight,
            padding = new RectOffset(0, 0, 0, 0),
            wordWrap = false,
            clipping = TextClipping.Clip
        };
        // The chevron glyph is sized like the color swatch: 20 px at scale 1, and never below 1.
        var chevronSize = Mathf.Max(1, Mathf.RoundToInt(ColorSwatchSize * _scale));
        _chevronStyleNormal = new GUIStyle(Theme.RowRight)
        {
            fontSize = chevronSize,
            fontStyle = FontStyle.Bold
        };
        _chevronStyleSelected = new GUIStyle(Theme.RowRightSelected)
        {
            fontSize = chevronSize,
            fontStyle = FontStyle.Bold
        };
        _footerChevronStyle = new GUIStyle(Theme.FooterArrow)
        {
            fontSize = chevronSize,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };
        // Right padding keeps the color text clear of the swatch: 16 + 20 + 10 = 46 px at scale 1.
        var colorPad = Mathf.RoundToInt(S(DescPadX) + S(ColorSwatchSize) + S(10f));
        _colorValueStyleNormal = new GUIStyle(Theme.RowRight) { padding = new RectOffset(0, colorPad, 0, 0) };
        _colorValueStyleSelected = new GUIStyle(Theme.RowRightSelected) { padding = new RectOffset(0, colorPad, 0, 0) };
        _toggleStyleNormal = BuildToggleStyle(false, false);
        _toggleStyleSelected = BuildToggleStyle(true, false);
        _toggleRightStyleNormal = BuildToggleStyle(false, true);
        _toggleRightStyleSelected = BuildToggleStyle(true, true);
        _textInputStyle = new GUIStyle(Theme.NumberInput)
        {
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(Mathf.RoundToInt(S(8f)), Mathf.RoundToInt(S(8f)), 0, 0),
            clipping = TextClipping.Clip,
            normal = { textColor = Theme.Text },
            focused = { textColor = Theme.Text },
            active = { textColor = Theme.Text },
            hover = { textColor = Theme.Text }
        };
        var mutedText = new Color(Theme.TextDim.r, Theme.TextDim.g, Theme.TextDim.b, 0.78f);
        _textInputPlaceholderStyle = new GUIStyle(_textInputStyle)
        {
            normal = { textColor = mutedText },
            focused = { textColor = mutedText }
        };

        // The label renderer's cache is dropped together with the styles, so it is refilled at the
        // new scale.
        _labels.Clear();
    }

    private GUIStyle BuildToggleStyle(bool highlighted, bool alignRight)
    {
        var style = new GUIStyle(highlighted ? Theme.RowRightSelected : Theme.RowRight)
        {
            fontStyle = FontStyle.Bold,
            fontSize = Mathf.Max(1, Mathf.RoundToInt(15f * _scale))
        };
        if (alignRight)
        {
            style.alignment = TextAnchor.MiddleRight;
            style.padding = new RectOffset(0, 0, 0, 0);
        }

        return style;
    }

    /// <summary>
    /// Runs at most once per frame, even though OnGUI runs for every event.
    /// </summary>
    private void RefreshMenuForFrame()
    {
        var frame = Time.frameCount;
        if (_lastMenuRefreshFrame == frame)
            return;

        _lastMenuRefreshFrame = frame;
        _scale = MenuConfig.GetResolvedUIScale();
        Theme.ApplyScale(_scale);
        RefreshRows(false);
        RecalculateMenuLayout();
    }

    /// <summary>
    /// Recomputes window size and section heights only when one of the inputs compared in
    /// NeedsLayoutRecalculation changed.
    /// </summary>
    private void RecalculateMenuLayout()
    {
        var selectedDescription = MenuConfig.ShowDescription
            ? GetSelectedDescription()
            : string.Empty;
        if (!NeedsLayoutRecalculation(selectedDescription))
        {
            // Even without a relayout, the window is re-clamped, because the screen size can
            // change between frames.
            EnsureInitialWindowPosition();
            ClampWindowToScreen();
            return;
        }

        _window.width = MenuConfig.MenuWidth * _scale;
        _heroH = S(HeroH);
        _titleH = S(TitleBarH);
        _footerH = MenuConfig.ShowFooter ? S(FooterH) : 0f;
        _footerGapH = MenuConfig.ShowFooter ? S(FooterGapH) : 0f;
        // The description gets its own gap only when no footer is drawn between it and the rows.
        _descriptionGapH = MenuConfig.ShowDescription && !MenuConfig.ShowFooter ? S(Gap) : 0f;
        _descriptionH = MenuConfig.ShowDescription ? CalculateDescriptionHeight(_window.width, selectedDescription) : 0f;
        _pickerH = _editingColor ? S(ColorPickerH) : 0f;
        // At least 1 and at most MaxVisibleRows rows are shown. With no rows, the rows area is 0
        // px tall.
        var rowsToShow = Mathf.Min(_rows.Count, Mathf.Max(1, MenuConfig.MaxVisibleRows));
        _rowsH = rowsToShow * RowHeight;
        _highlightYTarget = _selected * RowHeight;
        EnsureSelectedVisible();
        // Example at scale 1 with 8 visible rows, footer on and no picker: 96 + 34 + 304 + 0 + 8 +
        // 38 + 0 + description height.
        _window.height = _heroH + _titleH + _rowsH + _pickerH + _footerGapH + _footerH + _descriptionGapH + _descriptionH;
        EnsureInitialWindowPosition();
        ClampWindowToScreen();
        CacheLayoutState(selectedDescription);
        // The first completed layout snaps the highlight to the selection, so it does not slide
        // down from the top on open.
        if (_animationsInited)
            return;

        _highlightY = _selected * RowHeight;
        _highlightYTarget = _highlightY;
        _animationsInited = true;
    }

    private bool NeedsLayoutRecalculation(string? selectedDescription)
    {
        return !Mathf.Approximately(_layoutScale, _scale) ||
               !Mathf.Approximately(_layoutMenuWidth, MenuConfig.MenuWidth) ||
               _layoutRowsCount != _rows.Count ||
               _layoutSelected != _selected ||
               _layoutMaxVisibleRows != MenuConfig.MaxVisibleRows ||
               _layoutEditingColor != _editingColor ||
               _layoutShowFooter != MenuConfig.ShowFooter ||
               _layoutShowDescription != MenuConfig.ShowDescription ||
               !string.Equals(_layoutDescription, selectedDescription, StringComparison.Ordinal);
    }

    private void CacheLayoutState(string? selectedDescription)
    {
        _layoutScale = _scale;
        _layoutMenuWidth = MenuConfig.MenuWidth;
        _layoutRowsCount = _rows.Count;
        _layoutSelected = _selected;
        _layoutMaxVisibleRows = MenuConfig.MaxVisibleRows;
        _layoutEditingColor = _editingColor;
        _layoutShowFooter = MenuConfig.ShowFooter;
        _layoutShowDescription = MenuConfig.ShowDescription;
        _layoutDescription = selectedDescription ?? string.Empty;
    }

    private void RenderFeatureOverlays()
    {
        // Overlays draw once per frame, on Repaint only. OnGUI runs for several events per frame,
        // and drawing on each would repeat the overlay work.
        if (Event.current.type != EventType.Repaint)
            return;

        var frame = Time.frameCount;
        if (_lastOverlayRenderFrame == frame)
            return;

        _lastOverlayRenderFrame = frame;
        // The caller's depth is restored in finally, so an exception in a feature overlay cannot
        // leave the rest of the GUI at overlay depth.
        var previousDepth = GUI.depth;
        GUI.depth = OverlayGuiDepth;
        try
        {
            _features?.Render();
        }
        finally
        {
            GUI.depth = previousDepth;
        }
    }

    private static void RenderNotifications()
    {
        if (Event.current.type != EventType.Repaint)
            return;

        var frame = Time.frameCount;
        if (_lastNotificationRenderFrame == frame)
            return;

        _lastNotificationRenderFrame = frame;
        var previousDepth = GUI.depth;
        GUI.depth = NotificationGuiDepth;
        try
        {
            NotificationSystem.Render();
        }
        finally
        {
            GUI.depth = previousDepth;
        }
    }

    private static void RenderDiscordPrompt()
    {
        // Drawn on every event, not just Repaint, so its controls can receive mouse input. At
        // depth -2100 it sits above notifications.
        var previousDepth = GUI.depth;
        GUI.depth = -2_100;
        try
        {
            FirstTimeTutorial.Render();
            DiscordCommunityPrompt.Render();
        }
        finally
        {
            GUI.depth = previousDepth;
        }
    }

    /// <summary>
    /// Rebuilds _rows from the current category (or the category list at the root). Unless forced,
    /// it does nothing while a number or color editor is open, because those editors are tied to a
    /// row index.
    /// </summary>
    private void RefreshRows(bool force = false)
    {
        var now = Time.unscaledTime;

        if (!force)
        {
            // A text editor blocks refresh unless its feature opts in through
            // RefreshRowsWhileEditing.
            if (_editingNumber || _editingColor || (_editingTextFeatureActive && !CanRefreshRowsWhileEditingText()))
                return;
        }

        // Provider rows can change without any dirty flag, so they are re-polled on a timer while
        // a category is open.
        var refreshProviderRows = _category != null && now >= _nextProviderRefreshTime;
        if (!force && !_rowsDirty && !refreshProviderRows)
            return;

        _rowsDirty = false;
        _nextProviderRefreshTime = now + ProviderRefreshIntervalSeconds;
        // Cleared before the null check, so an unbound menu shows no stale rows.
        _rows.Clear();
        if (_features == null)
            return;

        if (_category == null)
        {
            foreach (var category in _features.Categories)
                _rows.Add(category);
        }
        else
        {
            foreach (var feature in _features.InCategory(_category))
                _rows.Add(feature);
            foreach (var provider in _features.RowProviders)
            foreach (var row in provider.GetRows(_category))
            {
                // Providers may yield null entries. These are skipped so every row in _rows is
                // non-null.
                if (row == null)
                    continue;
                _rows.Add(row);
            }
        }

        // The selection is kept in range after the row count changes, then moved off separators.
        _selected = Mathf.Clamp(_selected, 0, Mathf.Max(0, _rows.Count - 1));
        NormalizeSelected();
        _highlightYTarget = _selected * RowHeight;
        EnsureSelectedVisible();
    }

    private void RefreshRowsNow()
    {
        _rowsDirty = true;
        RefreshRows(true);
        RecalculateMenuLayout();
    }

    /// <summary>
    /// Moves the scroll target just enough to show the selected row, then clamps it. Example: rows
    /// of 38 px and 8 visible (304 px), selected row 10: bottom is 418, so the target becomes 114.
    /// With 20 rows the maximum scroll is 760 - 304 = 456.
    /// </summary>
    private void EnsureSelectedVisible()
    {
        var rowHeight = RowHeight;
        var visible = Mathf.Max(1, MenuConfig.MaxVisibleRows) * rowHeight;
        var top = _selected * rowHeight;
        var bottom = top + rowHeight;
        if (top < _scrollYTarget) _scrollYTarget = top;
        if (bottom > _scrollYTarget + visible) _scrollYTarget = bottom - visible;

        var maxScroll = Mathf.Max(0f, _rows.Count * rowHeight - visible);
        _scrollYTarget = Mathf.Clamp(_scrollYTarget, 0f, maxScroll);
    }

    private void DrawShadow()
    {
        Theme.Fill(new Rect(_window.x + S(4f), _window.y + S(8f), _window.width, _window.height),
            new Color(0f, 0f, 0f, 0.55f));
    }

    private void DrawHero(Rect rect)
    {
        Theme.Fill(rect, Theme.Accent);
        Theme.DrawDiamond(rect.center, S(DiamondSize));
    }

    private void DrawTitleBar(Rect rect, float h)
    {
        Theme.Fill(rect, Theme.BarBg);
        Theme.Fill(
            new Rect(rect.x, rect.yMax - Mathf.Max(1f, S(ScrollbarW / 4f)), rect.width,
                Mathf.Max(1f, S(ScrollbarW / 4f))),
            Theme.Accent);

        var breadcrumb = MenuConfig.ShowBreadcrumb
            ? (_category == null ? "Home" : "Home › " + FormatCategoryPath(_category))
            : _category == null
                ? "Main Menu"
                : GetCategoryTitle(_category);
        var counterText = GetCounterText();
        GUI.Label(new Rect(rect.x, rect.y, rect.width - S(92f), h), breadcrumb, Theme.Breadcrumb);
        GUI.Label(new Rect(rect.x, rect.y, rect.width, h), counterText, Theme.Counter);
    }

    private void DrawRows(Rect rect)
    {
        Theme.Fill(rect, Theme.MenuBg);
        EnsureValueStyles();

        var rowHeight = RowHeight;
        GUI.BeginGroup(rect);

        // With no rows, lastVisible stays -1 and both loops are skipped.
        var firstVisible = 0;
        var lastVisible = -1;
        if (_rows.Count > 0)
        {
            firstVisible = rowHeight > 0f
                ? Mathf.Clamp(Mathf.FloorToInt(_scrollY / rowHeight), 0, _rows.Count - 1)
                : 0;
            // CeilToInt includes the partly visible row at the bottom edge.
            lastVisible = rowHeight > 0f
                ? Mathf.Clamp(Mathf.CeilToInt((_scrollY + rect.height) / rowHeight), 0, _rows.Count - 1)
                : _rows.Count - 1;
        }

        // Row backgrounds go first, then the highlight, then the text. That way the sliding
        // highlight sits under the labels.
        for (var i = firstVisible; i <= lastVisible; i++)
        {
            var rowRect = new Rect(0f, i * rowHeight - _scrollY, rect.width, rowHeight);
            Theme.Fill(rowRect, Theme.RowBg);
        }

        if (_rows.Count > 0)
        {
            var highlighted = new Rect(0f, _highlightY - _scrollY, rect.width, rowHeight);
            if (IsSelectable(SelectedRow())) Theme.Fill(highlighted, Theme.SelectedBg);
        }

        // The highlighted style follows the animated bar, not _selected, so the text style changes
        // as the bar passes a row. Example: highlight at 50 px with 38 px rows rounds to row 1.
        var selectedVisibleIndex = rowHeight > 0f
            ? Mathf.Clamp(Mathf.RoundToInt(_highlightY / rowHeight), 0, Mathf.Max(0, _rows.Count - 1))
            : 0;
        for (var i = firstVisible; i <= lastVisible; i++)
        {
            var rowRect = new Rect(0f, i * rowHeight - _scrollY, rect.width, rowHeight);
            DrawRowContent(rowRect, _rows[i], i, i == selectedVisibleIndex);
        }

        GUI.EndGroup();
        DrawRowsScrollbar(rect);
        // Mouse handling runs after the group is closed, so the rect and mouse position stay in
        // window coordinates.
        HandleRowMouse(rect);
    }

    private void DrawRowContent(Rect rowRect, object row, int index, bool highlighted)
    {
        if (row is SeparatorFeature)
        {
            DrawSeparator(rowRect, highlighted);
            return;
        }

        DrawRowLabel(rowRect, row, highlighted);
        DrawRowRight(rowRect, row, index, highlighted);
    }

    private void DrawRowLabel(Rect rowRect, object row, bool highlighted)
    {
        var leadingColor = (row as SubmenuFeature)?.LeadingColorLabel;
        var text = leadingColor ?? RowLabel(row);
        var style = GetRowLabelStyle(highlighted, leadingColor != null);
        var tags = GetTags(row);
        // Text rows reserve exactly their value box. Other rows reserve a fixed width per type, so
        // long labels do not run under the value.
        var rightReserve = row is TextFeature ? GetTextRightReserve(rowRect) : GetRowRightReserve(row);
        var labelRect = new Rect(rowRect.x, rowRect.y, Mathf.Max(1f, rowRect.width - rightReserve), rowRect.height);

        if (tags == null || tags.Count == 0)
        {
            GUI.Label(labelRect, text, style);
            return;
        }

        DrawLabelWithTags(labelRect, text, style, Mathf.Max(8, Mathf.RoundToInt(10f * _scale)), tags, highlighted, true);
    }

    private GUIStyle GetRowLabelStyle(bool highlighted, bool hasLeadingColor)
    {
        var baseStyle = highlighted ? Theme.RowSelected : Theme.Row;
        if (!hasLeadingColor)
            return baseStyle;

        var style = highlighted ? _leadingColorRowSelectedStyle : _leadingColorRowStyle;
        // The rich-text copy is rebuilt when the base font size changes, which happens with scale.
        if (style == null || style.fontSize != baseStyle.fontSize)
        {
            style = new GUIStyle(baseStyle) { richText = true };
            if (highlighted)
                _leadingColorRowSelectedStyle = style;
            else
                _leadingColorRowStyle = style;
        }

        return style;
    }

    private float GetRowRightReserve(object row)
    {
        // Checks go from most to least specific: NumberBoolFeature is a NumberFeature (it is
        // passed to BeginNumberTextInput), so it must come before NumberFeature, and Feature is
        // the fallback.
        if (row is string or SubmenuFeature) return S(48f);
        if (row is ButtonFeature) return S(96f);
        if (row is InfoFeature) return S(120f);
        if (row is ColorFeature) return S(118f);
        if (row is NumberBoolFeature) return S(142f);
        if (row is NumberFeature) return S(118f);
        if (row is Feature) return S(52f);
        return 0f;
    }

    private static string RowLabel(object row)
    {
        if (row is string text)
            return text;
        if (row is Feature feature)
            return feature.Name;
        return row?.ToString() ?? "?";
    }

    private static List<MenuTag>? GetTags(object row)
    {
        return row is IMenuTagProvider provider ? provider.Tags : null;
    }

    /// <summary>
    /// The type order matches GetRowRightReserve. A subtype must be tested before its base type, or
    /// it is drawn as the base.
    /// </summary>
    private void DrawRowRight(Rect rowRect, object row, int index, bool highlighted)
    {
        if (row is string or SubmenuFeature)
        {
            DrawChevron(rowRect, highlighted);
            return;
        }

        if (row is InfoFeature info)
        {
            GUI.Label(rowRect, info.ValueText, highlighted ? Theme.RowRightSelected : Theme.RowRight);
            return;
        }

        if (row is ButtonFeature button)
        {
            GUI.Label(rowRect, button.ButtonLabelUpper, highlighted ? Theme.RowRightSelected : Theme.RowRight);
            return;
        }

        if (row is ColorFeature color)
        {
            DrawColorRight(rowRect, color, index, highlighted);
            return;
        }

        if (row is TextFeature text)
        {
            DrawTextRight(rowRect, text, index, highlighted);
            return;
        }

        if (row is NumberBoolFeature boolNumber)
        {
            DrawNumberBoolRight(rowRect, boolNumber, index, highlighted);
            return;
        }

        if (row is NumberFeature number)
        {
            DrawNumberRight(rowRect, number, index, highlighted);
            return;
        }

        if (row is Feature feature)
        {
            DrawToggleState(rowRect, feature.Enabled, highlighted);
            return;
        }
    }

    private void DrawChevron(Rect rowRect, bool highlighted)
    {
        EnsureValueStyles();
        GUI.Label(rowRect, "›", highlighted ? _chevronStyleSelected : _chevronStyleNormal);
    }

    private void DrawNumberRight(Rect rowRect, NumberFeature number, int index, bool highlighted)
    {
        if (IsEditing(number, index) && number.AllowTextInput)
        {
            DrawNumberTextInput(GetNumberValueRect(rowRect, false, NumberBoolValueW));
            return;
        }

        var valueText = number.GetDisplayValue();
        // Arrows mark a value that Left/Right or text input can change. They appear only on the
        // highlighted row.
        var displayText = highlighted && (number.AllowTextInput || number is VectorFeature)
            ? "‹  " + valueText + "  ›"
            : valueText;
        GUI.Label(rowRect, displayText, highlighted ? Theme.RowRightSelected : Theme.RowRight);
    }

    private void DrawNumberBoolRight(Rect rowRect, NumberBoolFeature number, int index, bool highlighted)
    {
        var valueRect = GetNumberValueRect(rowRect, true,
            number is VectorBoolFeature ? VectorBoolValueW : NumberBoolValueW);
        var toggleRect = GetNumberBoolToggleRect(rowRect);

        if (IsEditing(number, index) && number.AllowTextInput)
        {
            DrawNumberTextInput(valueRect);
            DrawNumberBoolToggle(toggleRect, number.Enabled, highlighted);
            return;
        }

        var valueText = number.GetDisplayValue();
        var displayText = highlighted && (number.AllowTextInput || number is VectorBoolFeature)
            ? "‹  " + valueText + "  ›"
            : valueText;
        EnsureValueStyles();
        var valueStyle = highlighted ? _numberValueStyleSelected : _numberValueStyleNormal;
        GUI.Label(valueRect, displayText, valueStyle);
        DrawNumberBoolToggle(toggleRect, number.Enabled, highlighted);
    }

    private void DrawTextRight(Rect rowRect, TextFeature text, int index, bool highlighted)
    {
        var valueRect = GetTextValueRect(rowRect);
        if (IsEditing(text, index))
        {
            DrawTextInput(valueRect);
            return;
        }

        EnsureValueStyles();
        var style = highlighted ? _textValueStyleSelected : _textValueStyleNormal;
        var value = text.GetDisplayValue();
        DrawClippedLabel(valueRect, highlighted ? "‹  " + value + "  ›" : value, style);
    }

    private void DrawColorRight(Rect rowRect, ColorFeature color, int index, bool highlighted)
    {
        var swatch = S(ColorSwatchSize);
        var right = S(DescPadX);
        var swatchRect = new Rect(rowRect.xMax - right - swatch, rowRect.y + (rowRect.height - swatch) * 0.5f,
            swatch, swatch);
        EnsureValueStyles();
        var style = highlighted ? _colorValueStyleSelected : _colorValueStyleNormal;
        GUI.Label(rowRect, color.GetDisplayValue(), style);
        DrawColorSwatch(swatchRect, color.Value, highlighted, IsEditing(color, index));
    }

    /// <summary>
    /// Both the feature and the row index must match, so the editor draws only in the row it was
    /// opened from.
    /// </summary>
    private bool IsEditing(NumberFeature number, int index)
    {
        return _editingNumber && ReferenceEquals(_editingNumberFeature, number) && _editingNumberIndex == index;
    }

    private bool IsEditing(TextFeature text, int index)
    {
        return _editingTextFeatureActive && ReferenceEquals(_editingTextFeature, text) && _editingTextIndex == index;
    }

    private bool IsEditing(ColorFeature color, int index)
    {
        return _editingColor && ReferenceEquals(_editingColorFeature, color) && _editingColorIndex == index;
    }

    private bool CanRefreshRowsWhileEditingText()
    {
        return _editingTextFeatureActive && _editingTextFeature is
        {
            RefreshRowsWhileEditing: true
        };
    }

    private float GetTextRightReserve(Rect rowRect)
    {
        var valueRect = GetTextValueRect(rowRect);
        return Mathf.Max(0f, rowRect.xMax - valueRect.x);
    }

    /// <summary>
    /// The text value box sits at the right and leaves at least 132 px for the label. Example: a
    /// 480 px row at scale 1 has its right edge at 464, preferred width min(220, 211.2) = 211.2, so
    /// x = 252.8.
    /// </summary>
    private Rect GetTextValueRect(Rect rowRect)
    {
        var right = S(DescPadX);
        var rightEdge = Mathf.Max(rowRect.x, rowRect.xMax - right);
        var labelReserve = Mathf.Min(S(132f), Mathf.Max(1f, rowRect.width - S(NumberBoolValueW) - right));
        var maxWidth = Mathf.Max(1f, rightEdge - rowRect.x - labelReserve);
        var preferredWidth = Mathf.Min(S(220f), rowRect.width * 0.44f);
        var width = Mathf.Min(Mathf.Max(S(NumberBoolValueW), preferredWidth), maxWidth);
        var x = Mathf.Max(rowRect.x, rightEdge - width);
        return new Rect(x, rowRect.y, Mathf.Max(1f, rightEdge - x), rowRect.height);
    }

    /// <summary>
    /// Without a toggle slot, the value starts at 55% of the row and is at least 96 px wide even if
    /// that runs past the padding. Example: 480 px row gives x = 264 and width 200. With a toggle
    /// slot, the value sits 8 px left of the toggle.
    /// </summary>
    private Rect GetNumberValueRect(Rect rowRect, bool reserveToggleSlot, float compactValueWidth = NumberBoolValueW)
    {
        if (reserveToggleSlot)
        {
            var toggleRect = GetNumberBoolToggleRect(rowRect);
            var width = S(compactValueWidth);
            return new Rect(toggleRect.x - S(8f) - width, rowRect.y, width, rowRect.height);
        }

        var x = rowRect.x + rowRect.width * 0.55f;
        var right = S(DescPadX);
        var available = Mathf.Max(S(HeroH), rowRect.xMax - right - x);
        return new Rect(x, rowRect.y, available, rowRect.height);
    }

    private Rect GetNumberBoolToggleRect(Rect rowRect)
    {
        var right = S(DescPadX);
        var toggleW = GetToggleTextWidth();
        return new Rect(rowRect.xMax - right - toggleW, rowRect.y, toggleW, rowRect.height);
    }

    private void DrawNumberTextInput(Rect valueRect)
    {
        var inputRect = new Rect(valueRect.x, valueRect.y + S(5f), valueRect.width, valueRect.height - S(10f));
        // The name must be set immediately before the TextField it labels.
        GUI.SetNextControlName(NumberInputControl);
        _editingText = GUI.TextField(inputRect, _editingText, Theme.NumberInput);
        // Focus is requested once, after the field exists, so the user can move focus away
        // afterwards.
        if (_focusNumberInputNext)
        {
            GUI.FocusControl(NumberInputControl);
            _focusNumberInputNext = false;
        }
    }

    private void DrawTextInput(Rect valueRect)
    {
        EnsureValueStyles();
        var inputRect = new Rect(valueRect.x, valueRect.y + S(5f), valueRect.width, valueRect.height - S(10f));
        Theme.Fill(inputRect, new Color(0f, 0f, 0f, 0.72f));
        MenuDrawing.DrawRectOutline(inputRect, Theme.Accent, Mathf.Max(1f, S(1f)));
        // The placeholder draws only on Repaint, under the field, while the buffer is empty.
        if (string.IsNullOrEmpty(_editingText) && Event.current.type == EventType.Repaint)
        {
            var placeholder = _editingTextFeature?.EmptyDisplayText ?? "Text";
            GUI.Label(inputRect, placeholder, _textInputPlaceholderStyle);
        }

        GUI.SetNextControlName(TextInputControl);
        // A MaxLength of 0 or less means no length limit. Without a feature the limit is 64.
        var maxLength = _editingTextFeature?.MaxLength ?? 64;
        string newText;
        if (maxLength > 0)
        {
            newText = GUI.TextField(inputRect, _editingText, maxLength, _textInputStyle);
        }
        else
        {
            newText = GUI.TextField(inputRect, _editingText, _textInputStyle);
        }

        // Edits go to the feature live through SetText. This is why Escape has to restore
        // _editingTextOriginal.
        if (!ReferenceEquals(newText, _editingText) &&
            !string.Equals(newText, _editingText, StringComparison.Ordinal))
        {
            _editingText = newText;
            if (_editingTextFeature != null)
            {
                _editingTextFeature.SetText(_editingText);
                if (CanRefreshRowsWhileEditingText())
                    _rowsDirty = true;
            }
        }

        if (_focusTextInputNext)
        {
            GUI.FocusControl(TextInputControl);
            _focusTextInputNext = false;
        }
    }

    /// <summary>
    /// The group clips the label to the rect, so long values cannot spill over the label column.
    /// </summary>
    private static void DrawClippedLabel(Rect rect, string text, GUIStyle style)
    {
        if (rect.width <= 0f || rect.height <= 0f)
            return;

        GUI.BeginGroup(rect);
        GUI.Label(new Rect(0f, 0f, rect.width, rect.height), text ?? string.Empty, style);
        GUI.EndGroup();
    }

    /// <summary>
    /// Each button Uses its click event, so the same click is not handled again by row or drag
    /// code.
    /// </summary>
    private static void DrawEditorButtons(Rect okRect, Rect cancelRect, Action? ok, Action? cancel)
    {
        if (GUI.Button(okRect, "OK"))
        {
            ok?.Invoke();
            Event.current.Use();
        }

        if (GUI.Button(cancelRect, "X"))
        {
            cancel?.Invoke();
            Event.current.Use();
        }
    }

    private void DrawToggleState(Rect rowRect, bool on, bool highlighted)
    {
        EnsureValueStyles();
        var style = highlighted ? _toggleStyleSelected : _toggleStyleNormal;
        GUI.Label(rowRect, on ? "✓" : "X", style);
    }

    private void DrawNumberBoolToggle(Rect rowRect, bool on, bool highlighted)
    {
        EnsureValueStyles();
        var style = highlighted ? _toggleRightStyleSelected : _toggleRightStyleNormal;
        GUI.Label(rowRect, on ? "✓" : "X", style);
    }

    private void DrawColorSwatch(Rect rect, Color value, bool highlighted, bool active)
    {
        var rim = active
            ? highlighted ? Theme.SelectedFg : Theme.Text
            : highlighted
                ? Theme.SelectedFg
                : Theme.TextDim;
        Theme.Fill(rect, rim);
        Theme.Fill(MenuDrawing.Inset(rect, Mathf.Max(1f, S(2f))), value);
    }

    /// <summary>
    /// The toggle slot is as wide as the wider of the two glyphs, so the layout does not shift when
    /// the state flips. Cached per scale.
    /// </summary>
    private float GetToggleTextWidth()
    {
        if (_toggleTextWidth > 0f && Mathf.Approximately(_toggleTextWidthScale, _scale))
            return _toggleTextWidth;

        EnsureValueStyles();
        SharedLabelContent.text = "X";
        var offSize = _toggleRightStyleNormal.CalcSize(SharedLabelContent).x;
        SharedLabelContent.text = "✓";
        var onSize = _toggleRightStyleNormal.CalcSize(SharedLabelContent).x;
        _toggleTextWidthScale = _scale;
        _toggleTextWidth = Mathf.Max(offSize, onSize);
        return _toggleTextWidth;
    }

    /// <summary>
    /// Handles MouseDown and ScrollWheel, and also Repaint for hover. On Repaint, hovering selects
    /// the row under the cursor unless a drag or an editor is active.
    /// </summary>
    private void HandleRowMouse(Rect rowsArea)
    {
        if (!ShouldAcceptMenuMouseInput())
            return;

        var current = Event.current;
        if (current.type != EventType.MouseDown && current.type != EventType.Repaint &&
            current.type != EventType.ScrollWheel)
            return;

        if (!rowsArea.Contains(current.mousePosition))
            return;

        // The wheel scrolls only when there are more rows than fit. It moves about one row per 3
        // units of delta, at least 1: a delta of 9 moves 3 rows. The move stops at the ends
        // instead of wrapping.
        if (current.type == EventType.ScrollWheel)
        {
            var visible = Mathf.Min(_rows.Count, Mathf.Max(1, MenuConfig.MaxVisibleRows));
            if (_rows.Count > visible)
            {
                var direction = current.delta.y > 0f ? 1 : -1;
                var scrollRows = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(current.delta.y) / 3f));
                MoveSelectionClamped(direction, scrollRows);
                current.Use();
            }
            return;
        }

        var relativeY = current.mousePosition.y - rowsArea.y + _scrollY;
        var rowHeight = RowHeight;
        var idx = rowHeight > 0f ? Mathf.FloorToInt(relativeY / rowHeight) : 0;
        if (idx < 0 || idx >= _rows.Count)
            return;
        if (!IsSelectable(_rows[idx]))
            return;

        if (current.type == EventType.MouseDown)
        {
            // A first click only selects the row. Activation needs a click on the row that is
            // already selected.
            if (_selected != idx)
            {
                SetSelected(idx);
                current.Use();
                return;
            }

            var row = _rows[idx];
            var numberFeature = row as NumberFeature;
            var textFeature = row as TextFeature;
            var editorRect = new Rect(rowsArea.x, rowsArea.y + idx * rowHeight - _scrollY, rowsArea.width,
                rowHeight);
            // The right 45% of a number row opens text input. A click elsewhere activates the row
            // normally.
            var onNumberValue = current.mousePosition.x > rowsArea.x + rowsArea.width * 0.55f;
            var onTextValue = textFeature != null && GetTextValueRect(editorRect).Contains(current.mousePosition);
            if (numberFeature is { AllowTextInput: true } && onNumberValue)
            {
                BeginNumberTextInput(numberFeature);
            }
            else if (textFeature != null && onTextValue)
            {
                BeginTextInput(textFeature);
            }
            else
            {
                Activate(row);
            }

            current.Use();
        }
        else if (current.type == EventType.Repaint)
        {
            if (_selected != idx && !_dragging && !_editingNumber && !_editingColor && !_editingTextFeatureActive)
                SetSelected(idx);
        }
    }

    private void DrawRowsScrollbar(Rect rowsArea)
    {
        if (!MenuConfig.ShowScrollbar)
            return;

        var visible = Mathf.Min(_rows.Count, Mathf.Max(1, MenuConfig.MaxVisibleRows));
        if (_rows.Count <= visible || visible <= 0 || rowsArea.height <= 0f)
            return;

        var scrollbarWidth = S(ScrollbarW);
        var scrollbarGap = S(ScrollbarGap);
        var xOutside = rowsArea.x - scrollbarGap - scrollbarWidth;
        // The bar goes outside the window's left edge when there is room on screen. Otherwise it
        // sits inside the right edge.
        var x = xOutside >= scrollbarGap
            ? xOutside
            : rowsArea.xMax - scrollbarGap - scrollbarWidth;
        var trackRect = new Rect(x, rowsArea.y, scrollbarWidth, rowsArea.height);
        Theme.Fill(trackRect, new Color(0.05f, 0.05f, 0.05f, 0.72f));
        var trackLineW = Mathf.Max(1f, S(1f));
        Theme.Fill(new Rect(trackRect.center.x - trackLineW * 0.5f, trackRect.y, trackLineW, trackRect.height),
            new Color(0.18f, 0.18f, 0.18f, 0.9f));

        var contentHeight = _rows.Count * RowHeight;
        var visibleHeight = rowsArea.height;
        // The thumb is proportional to the visible share and at least twice the bar width.
        // Example: 304 px visible of 760 gives 121.6 px.
        var thumbHeight = Mathf.Max(scrollbarWidth * 2f, visibleHeight * (visibleHeight / Mathf.Max(visibleHeight, contentHeight)));
        // The minimum of 1 keeps the ratio finite when the content barely overflows.
        var maxScroll = Mathf.Max(1f, contentHeight - visibleHeight);
        var scrollRatio = Mathf.Clamp01(_scrollY / maxScroll);
        var thumbY = trackRect.y + (trackRect.height - thumbHeight) * scrollRatio;
        var thumbInset = Mathf.Max(1f, S(1f));
        var thumbRect = new Rect(
            trackRect.x + thumbInset,
            thumbY,
            Mathf.Max(1f, trackRect.width - thumbInset * 2f),
            thumbHeight);
        Theme.Fill(thumbRect, new Color(0.93f, 0.93f, 0.93f, 0.96f));
    }

    private void DrawGap(Rect rect)
    {
        Theme.Fill(rect, Theme.MenuBg);
    }

    private void DrawSeparator(Rect rowRect, bool highlighted)
    {
        var pad = S(DescPadX);
        var middleY = rowRect.y + rowRect.height * 0.5f;
        var lineH = Mathf.Max(1f, S(1f));
        var lineRect = new Rect(rowRect.x + pad, middleY - lineH, rowRect.width - pad * 2f, lineH);
        var secondLineRect = new Rect(rowRect.x + pad, middleY, rowRect.width - pad * 2f, lineH);
        Theme.Fill(lineRect, Theme.Separator);
        Theme.Fill(secondLineRect, new Color(Theme.TextDim.r, Theme.TextDim.g, Theme.TextDim.b, 0.45f));
    }

    private void DrawDescription(Rect rect)
    {
        Theme.Fill(rect, Theme.DescBg);
        Theme.Fill(new Rect(rect.x, rect.y, rect.width, 1f), Theme.Separator);
        var descriptionStyle = GetDescriptionTextStyle();

        // The text width here equals the width CalculateDescriptionHeight used (width minus both
        // paddings), so the wrapped-text cache hits and the text matches the height computed for
        // it.
        var textRect = GetDescriptionTextRect(rect);
        EnsureWrappedDescription(_layoutDescription, descriptionStyle, textRect.width);

        GUI.BeginGroup(textRect);

        // The style has wordWrap off. The text is already broken into lines by
        // WrapDescriptionText.
        GUI.Label(new Rect(0f, 0f, textRect.width, textRect.height), _wrappedDescriptionText, descriptionStyle);

        GUI.EndGroup();
    }

    private void DrawSidePanelIfNeeded()
    {
        if (Event.current.type != EventType.Repaint)
            return;

        var selectedRow = SelectedRow();
        // Row identity is by reference. A new row object or category drops the cached panel and
        // forces an immediate refresh.
        if (_sidePanelSourceRow != selectedRow ||
            !string.Equals(_sidePanelSourceCategory, _category, StringComparison.Ordinal))
        {
            _sidePanelSourceRow = selectedRow;
            _sidePanelSourceCategory = _category;
            _cachedSidePanel = null;
            _nextSidePanelRefreshTime = float.NegativeInfinity;
        }

        var now = Time.unscaledTime;
        // Providers are polled every 0.15 s, not every frame.
        if (now >= _nextSidePanelRefreshTime)
        {
            _nextSidePanelRefreshTime = now + SidePanelRefreshIntervalSeconds;
            if (!TryGetSidePanel(out _cachedSidePanel))
                _cachedSidePanel = null;
        }

        // With no panel, the player preview is hidden so it does not linger from an earlier row.
        if (_cachedSidePanel == null)
        {
            _selectedPlayerPreviewPanel?.SetVisible(false);
            return;
        }

        _sidePanelRenderer.Render(_cachedSidePanel, _window, _scale, _selectedPlayerPreviewPanel);
    }

    internal void RenderSidePanelExternal(MenuSidePanel? panel, Rect anchor)
    {
        if (panel == null)
            return;
        _sidePanelRenderer.Render(panel, anchor, _scale, _selectedPlayerPreviewPanel);
    }

    private bool TryGetSidePanel(out MenuSidePanel? panel)
    {
        panel = null;
        if (_features == null)
            return false;

        var selectedRow = SelectedRow();
        // The first provider that returns true wins, so provider order decides between panels that
        // overlap.
        foreach (var provider in _features.SidePanelProviders)
        {
            if (provider.TryGetSidePanel(_category, selectedRow, out panel))
                return true;
        }

        return false;
    }

    private void DrawColorPicker(Rect rect, ColorFeature color)
    {
        Theme.Fill(rect, Theme.DescBg);
        Theme.Fill(new Rect(rect.x, rect.y, rect.width, Mathf.Max(1f, S(1f))), Theme.Accent);

        var pad = S(14f);
        var gap = S(10f);
        var hueW = S(ColorHueStripW);
        // 140 px (scaled) is left for the readout beside the hue strip. Example at scale 1 in a
        // 480 px window: 480 - 28 - 22 - 10 - 140 = 280, so the square is 152 px.
        var available = rect.width - pad * 2f - hueW - gap - S(InitialWindowInsetX);
        var pickerSize = Mathf.Clamp(Mathf.Min(S(152f), available), S(HeroH), S(170f));
        var squareRect = new Rect(rect.x + pad, rect.y + S(40f), pickerSize, pickerSize);
        var hueRect = new Rect(squareRect.xMax + gap, squareRect.y, hueW, pickerSize);
        var readoutRect = new Rect(hueRect.xMax + S(14f), squareRect.y, rect.xMax - pad - hueRect.xMax - S(14f),
            pickerSize);

        if (_colorTextures.SaturationValue != null)
            GUI.DrawTexture(squareRect, _colorTextures.SaturationValue, ScaleMode.StretchToFill, false);
        if (_colorTextures.Hue != null)
            GUI.DrawTexture(hueRect, _colorTextures.Hue, ScaleMode.StretchToFill, false);

        MenuDrawing.DrawRectOutline(squareRect, Theme.TextDim, Mathf.Max(1f, S(1f)));
        MenuDrawing.DrawRectOutline(hueRect, Theme.TextDim, Mathf.Max(1f, S(1f)));
        DrawColorPickerMarkers(squareRect, hueRect);
        DrawColorPickerReadout(readoutRect, color);

        DrawColorPresetSwatches(
            new Rect(rect.x + pad, rect.yMax - S(38f), rect.width - pad * 2f, S(26f)), color);
        HandleColorPickerMouse(squareRect, hueRect, color);
    }

    private void DrawColorPickerReadout(Rect rect, ColorFeature color)
    {
        EnsureColorPickerStyles();
        var previewSize = Mathf.Min(S(DescMinH), rect.height);
        var previewRect = new Rect(rect.x, rect.y, previewSize, previewSize);
        DrawColorSwatch(previewRect, _editingColorPreview, false, true);
        var textRect = new Rect(rect.x, previewRect.yMax + S(10f), rect.width, rect.height - previewSize - S(10f));
        GUI.Label(new Rect(textRect.x, textRect.y, textRect.width, S(ColorHueStripW)),
            "#" + ColorUtility.ToHtmlStringRGB(_editingColorPreview), _colorPickerTitleStyle);
        var previewColor = _editingColorPreview;
        var channels = "R " + Mathf.RoundToInt(previewColor.r * 255f) + "   G " +
                       Mathf.RoundToInt(previewColor.g * 255f) + "   B " + Mathf.RoundToInt(previewColor.b * 255f);
        GUI.Label(new Rect(textRect.x, textRect.y + S(24f), textRect.width, S(ColorHueStripW)), channels,
            _colorPickerBodyStyle);

        var okW = S(58f);
        var okH = S(28f);
        var okGap = S(8f);
        var cancelRect = new Rect(rect.xMax - okW, rect.yMax - okH, okW, okH);
        var okRect = new Rect(cancelRect.x - okGap - okW, cancelRect.y, okW, okH);
        // OK commits the preview to the feature. X closes the picker without applying it.
        DrawEditorButtons(okRect, cancelRect, CommitColorPicker, CancelColorPicker);
    }

    private void DrawColorPresetSwatches(Rect rect, ColorFeature color)
    {
        if (color.PresetCount <= 0)
            return;

        var swatch = S(ColorHueStripW);
        var gap = S(8f);
        var x = rect.x;
        for (var i = 0; i < color.PresetCount; i++)
        {
            var swatchRect = new Rect(x, rect.y, swatch, swatch);
            // Swatches that would pass the right edge are not drawn. There is no wrap to a second
            // row.
            if (swatchRect.xMax > rect.xMax)
                break;

            var preset = color.GetPresetColor(i);
            var active = ColorApproximately(preset, _editingColorPreview);
            DrawColorSwatch(swatchRect, preset, false, active);

            var mouse = Event.current;
            if (mouse.type == EventType.MouseDown && swatchRect.Contains(mouse.mousePosition))
            {
                SetPickerFromColor(preset);
                mouse.Use();
            }

            x += swatch + gap;
        }
    }

    private void DrawColorPickerMarkers(Rect squareRect, Rect hueRect)
    {
        var markerSize = S(10f);
        // Value runs bottom to top (top edge = 1) and saturation left to right. The hue strip has
        // 0 at the top.
        var sv = new Rect(
            squareRect.x + _colorSaturation * squareRect.width - markerSize * 0.5f,
            squareRect.y + (1f - _colorValue) * squareRect.height - markerSize * 0.5f,
            markerSize,
            markerSize);
        MenuDrawing.DrawRectOutline(sv, Color.black, Mathf.Max(1f, S(2f)));
        MenuDrawing.DrawRectOutline(MenuDrawing.Inset(sv, Mathf.Max(1f, S(2f))), Color.white,
            Mathf.Max(1f, S(1f)));

        var huePos = hueRect.y + _colorHue * hueRect.height;
        var hueMarker = new Rect(hueRect.x - S(3f), huePos - S(2f), hueRect.width + S(6f), S(4f));
        Theme.Fill(hueMarker, Color.black);
        Theme.Fill(MenuDrawing.Inset(hueMarker, Mathf.Max(1f, S(1f))), Color.white);
    }

    private void HandleColorPickerMouse(Rect squareRect, Rect hueRect, ColorFeature color)
    {
        var current = Event.current;
        if (current.type == EventType.MouseDown)
        {
            if (squareRect.Contains(current.mousePosition))
            {
                _colorDragTarget = ColorDragSaturationValue;
                UpdatePickerSaturationValue(squareRect, current.mousePosition, color);
                current.Use();
            }
            else if (hueRect.Contains(current.mousePosition))
            {
                _colorDragTarget = ColorDragHue;
                UpdatePickerHue(hueRect, current.mousePosition, color);
                current.Use();
            }
        }
        else if (current.type == EventType.MouseDrag)
        {
            // The drag keeps going to the area chosen on MouseDown even after the cursor leaves
            // it. The update clamps to 0..1.
            if (_colorDragTarget == ColorDragSaturationValue)
            {
                UpdatePickerSaturationValue(squareRect, current.mousePosition, color);
                current.Use();
            }
            else if (_colorDragTarget == ColorDragHue)
            {
                UpdatePickerHue(hueRect, current.mousePosition, color);
                current.Use();
            }
        }
        else if (current.type == EventType.MouseUp)
        {
            // MouseUp ends any drag.
            _colorDragTarget = ColorDragNone;
        }
    }

    private void UpdatePickerSaturationValue(Rect rect, Vector2 mouse, ColorFeature color)
    {
        // A minimum width of 1 keeps the division finite for a collapsed rect.
        _colorSaturation = Mathf.Clamp01((mouse.x - rect.x) / Mathf.Max(1f, rect.width));
        _colorValue = Mathf.Clamp01(1f - (mouse.y - rect.y) / Mathf.Max(1f, rect.height));
        UpdatePickerPreview();
    }

    private void UpdatePickerHue(Rect rect, Vector2 mouse, ColorFeature color)
    {
        _colorHue = Mathf.Clamp01((mouse.y - rect.y) / Mathf.Max(1f, rect.height));
        UpdatePickerPreview();
    }

    private void UpdatePickerPreview()
    {
        var preview = Color.HSVToRGB(_colorHue, _colorSaturation, _colorValue);
        // The preview is always opaque. Alpha is never taken from the picker.
        preview.a = 1f;
        _editingColorPreview = preview;
    }

    private void SetPickerFromColor(Color color)
    {
        Color.RGBToHSV(color, out _colorHue, out _colorSaturation, out _colorValue);
        _colorHue = Mathf.Clamp01(_colorHue);
        _colorSaturation = Mathf.Clamp01(_colorSaturation);
        _colorValue = Mathf.Clamp01(_colorValue);
        UpdatePickerPreview();
    }

    /// <summary>
    /// Compares RGB only, within 0.001 per channel. Used to mark the preset that matches the
    /// preview.
    /// </summary>
    private static bool ColorApproximately(Color a, Color b)
    {
        return Mathf.Abs(a.r - b.r) <= 0.001f &&
               Mathf.Abs(a.g - b.g) <= 0.001f &&
               Mathf.Abs(a.b - b.b) <= 0.001f;
    }

    /// <summary>
    /// Returns the padded, clamped panel height for the wrapped description. The wrap result is
    /// cached for DrawDescription.
    /// </summary>
    private float CalculateDescriptionHeight(float width, string? description)
    {
        var descriptionStyle = GetDescriptionTextStyle();
        var textWidth = Mathf.Max(1f, width - S(DescPadX * 2f));
        EnsureWrappedDescription(description, descriptionStyle, textWidth);
        return _wrappedDescriptionHeight;
    }

    private void EnsureWrappedDescription(string? description, GUIStyle style, float textWidth)
    {
        description ??= string.Empty;
        // The cache key is text, width and scale. A change to any one of them rewraps and
        // remeasures.
        if (string.Equals(_wrappedDescriptionSource, description, StringComparison.Ordinal) &&
            Mathf.Approximately(_wrappedDescriptionWidth, textWidth) &&
            Mathf.Approximately(_wrappedDescriptionScale, _scale))
        {
            return;
        }

        _wrappedDescriptionSource = description;
        _wrappedDescriptionWidth = textWidth;
        _wrappedDescriptionScale = _scale;
        _wrappedDescriptionText = WrapDescriptionText(description, style, textWidth);
        SharedLabelContent.text = _wrappedDescriptionText;
        var calculatedHeight = style.CalcHeight(SharedLabelContent, textWidth);

        // GetDescriptionTextRect subtracts the same amount back.
        var topBottomPad = S(DescPadTop + DescPadBottom);
        // The panel height is capped at 320 px or 35% of the screen, whichever is smaller, but
        // never below the 54 px minimum. Example: a 720 px screen caps it at 252.
        var maxHeight = Mathf.Max(S(DescMinH), Mathf.Min(S(DescMaxH), Screen.height * 0.35f));
        _wrappedDescriptionHeight = Mathf.Clamp(calculatedHeight + topBottomPad, S(DescMinH), maxHeight);
    }

    private Rect GetDescriptionTextRect(Rect rect)
    {
        var horizontalPad = S(DescPadX);
        return new Rect(
            rect.x + horizontalPad,
            rect.y + S(DescPadTop),
            Mathf.Max(1f, rect.width - horizontalPad * 2f),
            Mathf.Max(1f, rect.height - S(DescPadTop + DescPadBottom)));
    }

    private GUIStyle GetDescriptionTextStyle()
    {
        if (_descriptionTextStyle != null && Mathf.Approximately(_descriptionTextStyleScale, _scale))
            return _descriptionTextStyle;

        _descriptionTextStyleScale = _scale;
        _descriptionTextStyle = new GUIStyle(Theme.DescBody)
        {
            padding = new RectOffset(0, 0, 0, 0),
            wordWrap = false
        };
        return _descriptionTextStyle;
    }

    /// <summary>
    /// Wraps by measuring with the given style. The result is returned as a new string, so reusing
    /// the builder does not change earlier results.
    /// </summary>
    private string WrapDescriptionText(string text, GUIStyle style, float maxWidth)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        _descriptionWrapBuilder.Length = 0;
        // CRLF and lone CR are turned into LF first, so every line break counts as a paragraph
        // break.
        var paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var p = 0; p < paragraphs.Length; p++)
        {
            if (p > 0)
                _descriptionWrapBuilder.Append('\n');
            AppendWrappedParagraph(paragraphs[p], style, maxWidth, _descriptionWrapBuilder);
        }

        return _descriptionWrapBuilder.ToString();
    }

    /// <summary>
    /// Greedy word wrap. Runs of spaces collapse because empty entries are removed. An empty
    /// paragraph adds nothing, leaving only the separator newline added by the caller.
    /// </summary>
    private static void AppendWrappedParagraph(string paragraph, GUIStyle style, float maxWidth, StringBuilder output)
    {
        if (string.IsNullOrEmpty(paragraph))
            return;

        var words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var line = string.Empty;

        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            var candidate = string.IsNullOrEmpty(line) ? word : line + " " + word;
            if (Fits(style, candidate, maxWidth))
            {
                line = candidate;
                continue;
            }

            if (!string.IsNullOrEmpty(line))
            {
                output.AppendLine(line);
                line = string.Empty;
            }

            if (Fits(style, word, maxWidth))
            {
                line = word;
                continue;
            }

            // A word wider than the line is split by characters. Its last piece stays in `line`,
            // so the next word can join it.
            AppendHardWrappedWord(word, style, maxWidth, output, ref line);
        }

        if (!string.IsNullOrEmpty(line))
            output.Append(line);
    }

    /// <summary>
    /// Each line gets at least one character, even if one character alone is wider than maxWidth,
    /// so the loop always makes progress.
    /// </summary>
    private static void AppendHardWrappedWord(string word, GUIStyle style, float maxWidth, StringBuilder output,
        ref string line)
    {
        line = string.Empty;
        for (var i = 0; i < word.Length; i++)
        {
            var candidate = line + word[i];
            if (Fits(style, candidate, maxWidth))
            {
                line = candidate;
                continue;
            }

            if (!string.IsNullOrEmpty(line))
                output.AppendLine(line);
            line = word[i].ToString();
        }
    }

    /// <summary>
    /// Shares SharedLabelContent with other measuring code. The text is set right before the
    /// measurement.
    /// </summary>
    private static bool Fits(GUIStyle style, string text, float maxWidth)
    {
        SharedLabelContent.text = text;
        return style.CalcSize(SharedLabelContent).x <= maxWidth;
    }

    private object? SelectedRow()
    {
        if (_rows.Count == 0 || _selected < 0 || _selected >= _rows.Count)
            return null;

        return _rows[_selected];
    }

    /// <summary>
    /// A 1-based position among selectable rows. Example: rows [A, separator, B, C] with row 2
    /// selected gives "2/3".
    /// </summary>
    private string GetCounterText()
    {
        var total = 0;
        var current = 0;
        for (var i = 0; i < _rows.Count; i++)
            if (IsSelectable(_rows[i]))
            {
                total++;
                if (i <= _selected)
                    current = total;
            }

        if (total <= 0)
            return "0/0";

        return current + "/" + total;
    }

    private static bool IsSelectable(object? row)
    {
        return row != null && row is not SeparatorFeature;
    }

    /// <summary>
    /// "a/b/c" gives "a/b". A top-level name, or one whose only slash is at index 0, has no parent
    /// and gives null.
    /// </summary>
    private static string? ParentCategory(string? category)
    {
        if (string.IsNullOrEmpty(category))
            return null;
        var idx = category.LastIndexOf('/');
        if (idx <= 0)
            return null;
        return category.Substring(0, idx);
    }

    private static string LastCategorySegment(string? category)
    {
        if (string.IsNullOrEmpty(category))
            return string.Empty;
        var idx = category.LastIndexOf('/');
        return idx < 0 ? category : category.Substring(idx + 1);
    }

    private string GetCategoryTitle(string? category)
    {
        if (string.IsNullOrEmpty(category))
            return string.Empty;

        return _categoryTitles.TryGetValue(category, out var title)
            ? title
            : LastCategorySegment(category);
    }

    /// <summary>
    /// Each prefix is looked up on its own. Example: "a/b" shows the title of "a", then " › ", then
    /// the title of "a/b".
    /// </summary>
    private string FormatCategoryPath(string? category)
    {
        if (string.IsNullOrEmpty(category))
            return string.Empty;

        var parts = category.Split('/');
        var currentPath = string.Empty;
        var title = string.Empty;
        for (var i = 0; i < parts.Length; i++)
        {
            currentPath = string.IsNullOrEmpty(currentPath) ? parts[i] : currentPath + "/" + parts[i];
            if (i > 0)
                title += " › ";
            title += GetCategoryTitle(currentPath);
        }

        return title;
    }

    /// <summary>
    /// Cached by row reference. The text is rebuilt only when a different row object is selected.
    /// </summary>
    private string? GetSelectedDescription()
    {
        var row = SelectedRow();
        if (_descriptionSourceValid && ReferenceEquals(_descriptionSourceRow, row))
            return _descriptionForRow;
        _descriptionSourceValid = true;
        _descriptionSourceRow = row;
        _descriptionForRow = DescriptionFor(row);
        return _descriptionForRow;
    }

    /// <summary>
    /// Type order matters: NumberBoolFeature and VectorFeature are tested before NumberFeature, and
    /// Feature is the fallback.
    /// </summary>
    private string DescriptionFor(object? row)
    {
        if (row == null)
            return "No items in this category.";

        if (row is string pageName)
            return "Press Enter to open the " + pageName + " menu.";

        if (row is SubmenuFeature submenu)
        {
            if (!string.IsNullOrEmpty(submenu.Description))
                return submenu.Description;
            return "Press Enter to open the " + submenu.Name + " menu.";
        }

        if (row is SeparatorFeature)
            return string.Empty;

        if (row is InfoFeature info)
        {
            if (!string.IsNullOrEmpty(info.Description))
                return info.Description;
            return info.Name + ": " + info.ValueText;
        }

        if (row is ButtonFeature button)
        {
            if (!string.IsNullOrEmpty(button.Description))
                return button.Description;
            return "Press Enter to run this action.";
        }

        if (row is ColorFeature color)
        {
            if (!string.IsNullOrEmpty(color.Description))
                return color.Description;
            return "Enter opens the color picker. Drag the square for saturation/value and the strip for hue.";
        }

        if (row is NumberBoolFeature numberBool)
        {
            if (!string.IsNullOrEmpty(numberBool.Description))
                return numberBool.Description;
            return "Enter toggles. Left/Right adjusts the number. Shift+Enter edits the value.";
        }

        if (row is VectorFeature vector)
        {
            if (!string.IsNullOrEmpty(vector.Description))
                return vector.Description;
            return "Left/Right selects an option.";
        }

        if (row is NumberFeature number)
        {
            if (!string.IsNullOrEmpty(number.Description))
                return number.Description;
            return "Min " + number.Min.ToString("F1") + "   Max " + number.Max.ToString("F1");
        }

        if (row is TextFeature text)
        {
            if (!string.IsNullOrEmpty(text.Description))
                return text.Description;
            return "Enter edits the text value.";
        }

        if (row is Feature feature)
        {
            if (!string.IsNullOrEmpty(feature.Description))
                return feature.Description;
            return "Press Enter to toggle.";
        }

        return string.Empty;
    }

    private void DrawFooterSpacer(Rect rect)
    {
        Theme.Fill(rect, Theme.BarBg);
        Theme.Fill(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Theme.Accent);
    }

    private void DrawFooter(Rect rect)
    {
        Theme.Fill(rect, Theme.BarBg);
        Theme.Fill(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Theme.Accent);

        GUI.Label(rect, "v3.6.0", Theme.FooterVersion);
        DrawFooterKeybindHint(rect);

        var hasRows = _rows.Count > 0;
        var hasUp = hasRows && _selected > 0;
        var hasDown = hasRows && _selected < _rows.Count - 1;

        var centerX = rect.x + rect.width / 2f;
        var centerY = rect.y + rect.height / 2f;
        var chevronSize = S(ColorSwatchSize);

        // Arrows show only the directions that still have rows. In the middle of the list, both
        // are stacked 0.34 × size apart.
        if (hasUp && hasDown)
        {
            var offset = chevronSize * 0.34f;
            DrawFooterChevron(CenteredSquare(centerX, centerY - offset, chevronSize), true);
            DrawFooterChevron(CenteredSquare(centerX, centerY + offset, chevronSize), false);
        }
        else if (hasUp)
        {
            DrawFooterChevron(CenteredSquare(centerX, centerY, chevronSize), true);
        }
        else if (hasDown)
        {
            DrawFooterChevron(CenteredSquare(centerX, centerY, chevronSize), false);
        }

    }

    /// <summary>
    /// Turns the "›" glyph to point down by rotating it 90° about its center. For up, it is also
    /// mirrored about the center's y.
    /// </summary>
    private void DrawFooterChevron(Rect rect, bool pointUp)
    {
        var oldMatrix = GUI.matrix;
        var pivot = (Vector3)rect.center;
        var rotated = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, 90f), Vector3.one) *
                      Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        if (pointUp)
            rotated = Matrix4x4.TRS(new Vector3(0f, pivot.y, 0f), Quaternion.identity, Vector3.one) *
                      Matrix4x4.Scale(new Vector3(1f, -1f, 1f)) *
                      Matrix4x4.TRS(new Vector3(0f, -pivot.y, 0f), Quaternion.identity, Vector3.one) *
                      rotated;

        // The matrix is composed with the current one and restored in finally, so later GUI calls
        // are not drawn rotated.
        try
        {
            GUI.matrix = oldMatrix * rotated;
            GUI.Label(rect, "›", _footerChevronStyle);
        }
        finally
        {
            GUI.matrix = oldMatrix;
        }
    }

    private static Rect CenteredSquare(float centerX, float centerY, float size)
    {
        return new Rect(centerX - size / 2f, centerY - size / 2f, size, size);
    }

    private void DrawFooterKeybindHint(Rect rect)
    {
        if (SelectedRow() is not Feature feature)
            return;

        var hint = TelvaRen.Features.Settings.RuntimeKeybinds.GetFeatureBindDescription(feature);
        if (string.IsNullOrEmpty(hint))
            return;

        GUI.Label(new Rect(rect.x + rect.width - S(230f), rect.y, S(220f), rect.height), hint, Theme.RowRight);
    }

    private void HandleNumberEditorCommitKeys()
    {
        if (!_editingNumber)
            return;

        var current = Event.current;
        if (current.type != EventType.KeyDown)
            return;

        if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
        {
            CommitNumberTextInput();
            current.Use();
        }
        else if (current.keyCode == KeyCode.Escape)
        {
            CancelNumberTextInput();
            current.Use();
        }
    }

    private void HandleTextEditorCommitKeys()
    {
        if (!_editingTextFeatureActive)
            return;

        var current = Event.current;
        if (current.type != EventType.KeyDown)
            return;

        if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
        {
            CommitTextInput();
            current.Use();
        }
        else if (current.keyCode == KeyCode.Escape)
        {
            CancelTextInput(true);
            current.Use();
        }
    }

    private void HandleController()
    {
        // While a keybind is being captured, controller input is reset, so buttons pressed for the
        // bind do not also move the menu.
        if (TelvaRen.Features.Settings.RuntimeKeybinds.IsCapturing)
        {
            MenuControllerInput.Reset();
            return;
        }

        // Ignored while the menu-toggle chord is held, so its buttons do not act as menu input.
        if (MenuControllerInput.ToggleMenuChordHeld())
            return;

        if (MenuConfig.UseClickGui)
        {
            if (MenuControllerInput.BackPressed())
                IsOpen = false;
            return;
        }

        if (_editingNumber)
        {
            HandleControllerNumberEditor();
            return;
        }

        if (_editingTextFeatureActive)
        {
            HandleControllerTextEditor();
            return;
        }

        if (_editingColor)
        {
            HandleControllerColorPicker();
            return;
        }

        var verticalDirection = MenuControllerInput.ConsumeVerticalDirection();
        if (verticalDirection != 0)
            MoveSelection(verticalDirection);

        var horizontalDirection = MenuControllerInput.ConsumeHorizontalDirection();
        if (horizontalDirection != 0)
            HandleControllerHorizontal(horizontalDirection);

        if (MenuControllerInput.ConfirmPressed())
        {
            var row = SelectedRow();
            if (row != null)
                Activate(row);
        }

        if (MenuControllerInput.BackPressed())
            NavigateBackOrClose();
    }

    private void HandleControllerNumberEditor()
    {
        // Directional input is consumed and dropped. Otherwise it would queue up and move the
        // selection once the editor closes.
        MenuControllerInput.ConsumeVerticalDirection();
        MenuControllerInput.ConsumeHorizontalDirection();

        if (MenuControllerInput.ConfirmPressed())
        {
            CommitNumberTextInput();
            MenuControllerInput.Reset();
            return;
        }

        if (MenuControllerInput.BackPressed())
        {
            CancelNumberTextInput();
            MenuControllerInput.Reset();
        }
    }

    private void HandleControllerTextEditor()
    {
        MenuControllerInput.ConsumeVerticalDirection();
        MenuControllerInput.ConsumeHorizontalDirection();

        if (MenuControllerInput.ConfirmPressed())
        {
            CommitTextInput();
            MenuControllerInput.Reset();
            return;
        }

        if (MenuControllerInput.BackPressed())
        {
            CancelTextInput(true);
            MenuControllerInput.Reset();
        }
    }

    private void HandleControllerColorPicker()
    {
        if (_editingColorFeature == null)
        {
            CancelColorPicker();
            return;
        }

        // Left/Right shift hue by 0.01 with wrap. Up/Down change value by 0.02.
        var horizontalDirection = MenuControllerInput.ConsumeHorizontalDirection();
        if (horizontalDirection != 0)
            AdjustColorHue(horizontalDirection, 0.01f);

        var verticalDirection = MenuControllerInput.ConsumeVerticalDirection();
        if (verticalDirection != 0)
            AdjustColorValue(verticalDirection, 0.02f);

        if (MenuControllerInput.ConfirmPressed())
        {
            CommitColorPicker();
            MenuControllerInput.Reset();
            return;
        }

        if (MenuControllerInput.BackPressed())
        {
            CancelColorPicker();
            MenuControllerInput.Reset();
        }
    }

    private void HandleControllerHorizontal(int direction)
    {
        if (SelectedRow() is NumberFeature)
            AdjustNumber(direction);
    }

    private void NavigateBackOrClose()
    {
        if (_category != null)
        {
            NavigateBack();
            return;
        }

        IsOpen = false;
    }

    private void HandleKeyboard()
    {
        var current = Event.current;
        if (current.type != EventType.KeyDown)
            return;

        if (TelvaRen.Features.Settings.RuntimeKeybinds.IsCapturing)
            return;

        if (_editingNumber)
            return;

        if (_editingTextFeatureActive)
            return;

        if (_editingColor)
        {
            HandleColorPickerKeyboard(current);
            return;
        }

        // Left/Right adjust only number rows (see AdjustNumber). Other rows ignore them but the
        // key is still consumed.
        switch (current.keyCode)
        {
            case KeyCode.UpArrow:
                MoveSelection(-1);
                current.Use();
                break;
            case KeyCode.DownArrow:
                MoveSelection(1);
                current.Use();
                break;
            case KeyCode.LeftArrow:
                AdjustNumber(-1);
                current.Use();
                break;
            case KeyCode.RightArrow:
                AdjustNumber(1);
                current.Use();
                break;
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
            {
                var row = SelectedRow();
                // Shift+Enter opens text input on a number-toggle row. Plain Enter toggles it.
                if (row is NumberBoolFeature numberBool && current.shift && numberBool.AllowTextInput)
                    BeginNumberTextInput(numberBool);
                else if (row != null)
                    Activate(row);
                current.Use();
                break;
            }
            case KeyCode.F8:
                if (SelectedRow() is Feature keybindFeature)
                {
                    TelvaRen.Features.Settings.RuntimeKeybinds.BeginCapture(keybindFeature);
                    current.Use();
                }
                break;
            case KeyCode.Backspace:
            // Escape and Backspace go back one level. At the top they are consumed without closing
            // the menu.
            case KeyCode.Escape:
            {
                if (_category != null)
                    NavigateBack();
                current.Use();
                break;
            }
        }
    }

    private void HandleColorPickerKeyboard(Event e)
    {
        if (_editingColorFeature == null)
        {
            CancelColorPicker();
            return;
        }

        switch (e.keyCode)
        {
            case KeyCode.LeftArrow:
                AdjustColorHue(-1, e.shift ? 0.05f : 0.01f);
                e.Use();
                break;
            case KeyCode.RightArrow:
                AdjustColorHue(1, e.shift ? 0.05f : 0.01f);
                e.Use();
                break;
            case KeyCode.UpArrow:
                // Shift switches Up/Down from value to saturation.
                if (e.shift)
                    AdjustColorSaturation(1, 0.02f);
                else
                    AdjustColorValue(-1, 0.02f);
                e.Use();
                break;
            case KeyCode.DownArrow:
                if (e.shift)
                    AdjustColorSaturation(-1, 0.02f);
                else
                    AdjustColorValue(1, 0.02f);
                e.Use();
                break;
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                CommitColorPicker();
                e.Use();
                break;
            case KeyCode.Backspace:
            case KeyCode.Escape:
                CancelColorPicker();
                e.Use();
                break;
        }
    }

    private void AdjustColorHue(int direction, float step)
    {
        // Hue wraps: 0.995 + 0.01 gives 0.005 and -0.01 gives 0.99. Saturation and value clamp
        // instead.
        _colorHue = Repeat01(_colorHue + direction * step);
        UpdatePickerPreview();
    }

    private void AdjustColorSaturation(int direction, float step)
    {
        _colorSaturation = Mathf.Clamp01(_colorSaturation + direction * step);
        UpdatePickerPreview();
    }

    /// <summary>
    /// The menu direction is inverted: "down" (+1) lowers value, so the marker moves down with the
    /// key.
    /// </summary>
    private void AdjustColorValue(int menuDirection, float step)
    {
        _colorValue = Mathf.Clamp01(_colorValue - menuDirection * step);
        UpdatePickerPreview();
    }

    /// <summary>
    /// Any open editor is closed when the selection moves to a different row, since editors are
    /// tied to their row index.
    /// </summary>
    private void SetSelected(int idx)
    {
        if (_editingNumber && idx != _selected)
            CancelNumberTextInput();
        if (_editingTextFeatureActive && idx != _selected)
            CancelTextInput(false);
        if (_editingColor && idx != _selected)
            CancelColorPicker();

        _selected = Mathf.Clamp(idx, 0, Mathf.Max(0, _rows.Count - 1));
        NormalizeSelected();
        _highlightYTarget = _selected * RowHeight;
        EnsureSelectedVisible();
    }

    /// <summary>
    /// Wraps around the ends and skips separators. If nothing else is selectable, it stays on the
    /// current row.
    /// </summary>
    private void MoveSelection(int direction)
    {
        if (_rows.Count == 0)
            return;

        var next = NextSelectableIndex(_selected, direction);
        if (next >= 0)
            SetSelected(next);
    }

    /// <summary>
    /// The wheel variant: it stops at the first or last selectable row instead of wrapping.
    /// </summary>
    private void MoveSelectionClamped(int direction, int steps)
    {
        if (_rows.Count == 0 || direction == 0)
            return;

        var candidate = _selected;
        var count = Mathf.Max(1, steps);
        for (var i = 0; i < count; i++)
        {
            var next = NextSelectableIndexClamped(candidate, direction);
            if (next < 0)
                break;
            candidate = next;
        }

        if (candidate != _selected)
            SetSelected(candidate);
    }

    /// <summary>
    /// With no rows, the selection is 0. If no row is selectable, it also falls back to 0, even
    /// though that row cannot be highlighted.
    /// </summary>
    private void NormalizeSelected()
    {
        if (_rows.Count == 0)
        {
            _selected = 0;
            return;
        }

        _selected = Mathf.Clamp(_selected, 0, _rows.Count - 1);
        if (IsSelectable(_rows[_selected]))
            return;

        var next = NextSelectableIndex(_selected, 1);
        if (next >= 0)
            _selected = next;
        else
            _selected = 0;
    }

    /// <summary>
    /// Searches forward or backward with wrap, and comes back to `start` on the last step. Example:
    /// 5 rows, start 4, direction +1 checks 0, 1, 2, 3, 4.
    /// </summary>
    private int NextSelectableIndex(int start, int direction)
    {
        if (_rows.Count == 0)
            return -1;

        var step = direction < 0 ? -1 : 1;
        for (var i = 1; i <= _rows.Count; i++)
        {
            var idx = (start + step * i) % _rows.Count;
            if (idx < 0)
                idx += _rows.Count;
            if (IsSelectable(_rows[idx]))
                return idx;
        }

        return -1;
    }

    private int NextSelectableIndexClamped(int start, int direction)
    {
        if (_rows.Count == 0)
            return -1;

        var step = direction < 0 ? -1 : 1;
        var idx = start + step;
        while (idx >= 0 && idx < _rows.Count)
        {
            if (IsSelectable(_rows[idx]))
                return idx;
            idx += step;
        }

        return -1;
    }

    private void AdjustNumber(int direction)
    {
        if (SelectedRow() is not NumberFeature number)
            return;

        number.Adjust(direction);
    }

    private void Activate(object? row)
    {
        // Navigation targets are checked before any row type, so a row that is also a Feature
        // jumps instead of toggling.
        if (row is IMenuNavigationTarget navTarget)
        {
            NavigateTo(navTarget);
            return;
        }

        // A plain string row is a top-level category, and its title is the string itself.
        if (row is string category)
        {
            CancelNumberTextInput();
            CancelTextInput(false);
            CancelColorPicker();
            PushNavigationState();
            _category = category;
            _categoryTitles[category] = category;
            _selected = 0;
            _scrollYTarget = 0f;
            RefreshRowsNow();
            return;
        }

        if (row is SubmenuFeature submenu)
        {
            CancelNumberTextInput();
            CancelTextInput(false);
            CancelColorPicker();
            PushNavigationState();
            _category = submenu.ChildCategory;
            _categoryTitles[submenu.ChildCategory] = submenu.Name;
            _selected = 0;
            _scrollYTarget = 0f;
            RefreshRowsNow();
            return;
        }

        if (row is SeparatorFeature)
            return;

        if (row is InfoFeature)
            return;

        if (row is ButtonFeature button)
        {
            CancelNumberTextInput();
            CancelTextInput(false);
            CancelColorPicker();
            // A failing action is logged and the GUI goes on drawing.
            try
            {
                button.Execute();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[" + button.Name + "] " + ex);
            }

            return;
        }

        if (row is ColorFeature color)
        {
            CancelNumberTextInput();
            CancelTextInput(false);
            // Activating the row whose picker is open commits the picked color.
            if (IsEditing(color, _selected))
                CommitColorPicker();
            else
                BeginColorPicker(color);
            return;
        }

        if (row is TextFeature textEditor)
        {
            CancelNumberTextInput();
            CancelColorPicker();
            if (IsEditing(textEditor, _selected))
                CommitTextInput();
            else
                BeginTextInput(textEditor);
            return;
        }

        if (row is NumberBoolFeature boolNumber)
        {
            CancelNumberTextInput();
            CancelTextInput(false);
            CancelColorPicker();
            boolNumber.Enabled = !boolNumber.Enabled;
            return;
        }

        if (row is NumberFeature number)
        {
            CancelTextInput(false);
            CancelColorPicker();
            // Submit actions replace text input for their rows.
            if (number is IMenuSubmitAction submit)
                submit.Submit();
            else if (number.AllowTextInput)
                BeginNumberTextInput(number);
            return;
        }

        if (row is Feature feature)
        {
            CancelNumberTextInput();
            CancelTextInput(false);
            CancelColorPicker();
            feature.Enabled = !feature.Enabled;
        }
    }

    /// <summary>
    /// A direct jump: the back stack is cleared, so Back afterwards goes to the parent path and not
    /// to where the jump started.
    /// </summary>
    private void NavigateTo(IMenuNavigationTarget target)
    {
        if (target == null)
            return;

        CancelNumberTextInput();
        CancelTextInput(false);
        CancelColorPicker();
        _navigationStack.Clear();
        _category = string.IsNullOrEmpty(target.TargetCategory) ? null : target.TargetCategory;
        if (_category != null)
            CacheCategoryTitles(_category);
        _selected = 0;
        _scrollYTarget = 0f;
        _scrollY = 0f;
        RefreshRowsNow();

        // The target row is searched only after the rows are rebuilt for the new category.
        var index = FindNavigationTargetIndex(target);
        if (index >= 0)
            SetSelected(index);
    }

    /// <summary>
    /// The first selectable row that matches any criterion wins: child category, exact runtime type
    /// (subclasses do not match), or a label equal to the name ignoring case.
    /// </summary>
    private int FindNavigationTargetIndex(IMenuNavigationTarget target)
    {
        if (target == null || _rows.Count == 0)
            return -1;

        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            if (!IsSelectable(row))
                continue;

            if (!string.IsNullOrEmpty(target.TargetChildCategory) && row is SubmenuFeature submenuTarget &&
                string.Equals(submenuTarget.ChildCategory, target.TargetChildCategory, StringComparison.Ordinal))
                return i;

            if (target.TargetFeatureType != null && row?.GetType() == target.TargetFeatureType)
                return i;

            if (!string.IsNullOrEmpty(target.TargetRowName) &&
                string.Equals(RowLabel(row), target.TargetRowName, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    private void PushNavigationState()
    {
        _navigationStack.Push(new MenuNavigationState(_category, _selected, _scrollY, _scrollYTarget));
    }

    private void NavigateBack()
    {
        CancelNumberTextInput();
        CancelTextInput(false);
        CancelColorPicker();

        if (_navigationStack.Count > 0)
        {
            // The saved scroll is applied again after the refresh, because the refresh recomputes
            // the scroll target. EnsureSelectedVisible then corrects it if the rows changed.
            var state = _navigationStack.Pop();
            _category = state.Category;
            _selected = state.SelectedIndex;
            _scrollY = state.ScrollY;
            _scrollYTarget = state.ScrollYTarget;
            RefreshRowsNow();
            _scrollY = state.ScrollY;
            _scrollYTarget = state.ScrollYTarget;
            _highlightYTarget = _selected * RowHeight;
            EnsureSelectedVisible();
            return;
        }

        // With an empty stack, for example after NavigateTo, Back goes up one path segment and
        // resets the selection.
        _category = ParentCategory(_category);
        _selected = 0;
        _scrollY = 0f;
        _scrollYTarget = 0f;
        RefreshRowsNow();
    }

    /// <summary>
    /// Fills titles for every prefix of the path without overwriting titles already set, such as
    /// submenu names.
    /// </summary>
    private void CacheCategoryTitles(string category)
    {
        if (string.IsNullOrEmpty(category))
            return;

        var parts = category.Split('/');
        var path = string.Empty;
        for (var i = 0; i < parts.Length; i++)
        {
            path = string.IsNullOrEmpty(path) ? parts[i] : path + "/" + parts[i];
            if (!_categoryTitles.ContainsKey(path))
                _categoryTitles[path] = parts[i];
        }
    }

    private void BeginNumberTextInput(NumberFeature number)
    {
        CancelTextInput(false);
        CancelColorPicker();
        _editingNumber = true;
        _editingNumberFeature = number;
        _editingNumberIndex = _selected;
        // Shown with the feature's decimals in invariant culture. Example: 1.5 with 2 decimals
        // gives "1.50". Negative decimals count as 0.
        _editingText = number.Value.ToString("F" + Mathf.Max(0, number.Decimals),
            CultureInfo.InvariantCulture);
        _focusNumberInputNext = true;
        MenuInputCapture.Begin(MenuInputCaptureReason.TextInput);
    }

    private void BeginColorPicker(ColorFeature color)
    {
        CancelNumberTextInput();
        CancelTextInput(false);
        _editingColor = true;
        _editingColorFeature = color;
        _editingColorIndex = _selected;
        _colorDragTarget = ColorDragNone;
        SetPickerFromColor(color.Value);
        MenuInputCapture.Begin(MenuInputCaptureReason.ColorPicker);
    }

    /// <summary>
    /// An unparsable entry leaves the value unchanged. The editor closes either way.
    /// </summary>
    private void CommitNumberTextInput()
    {
        if (_editingNumberFeature != null &&
            TryParseFloat(_editingText, out var value))
            _editingNumberFeature.SetValue(value);
        CancelNumberTextInput();
    }

    private void BeginTextInput(TextFeature text)
    {
        CancelNumberTextInput();
        CancelColorPicker();
        _editingTextFeatureActive = true;
        _editingTextFeature = text;
        _editingTextIndex = _selected;
        _editingText = text.Value;
        _editingTextOriginal = text.Value;
        _focusTextInputNext = true;
        MenuInputCapture.Begin(MenuInputCaptureReason.TextInput);
    }

    private void CommitTextInput()
    {
        _editingTextFeature?.SetText(_editingText);
        CancelTextInput(false);
    }

    /// <summary>
    /// The Cancel* methods can be called when nothing is open. Input capture is ended only if this
    /// editor was active, so Begin/End stay paired.
    /// </summary>
    private void CancelNumberTextInput()
    {
        var wasEditing = _editingNumber;
        _editingNumber = false;
        _editingNumberFeature = null;
        _editingNumberIndex = -1;
        _editingText = string.Empty;
        _focusNumberInputNext = false;
        // Rows are marked dirty so the refresh that was held back during editing happens now.
        _rowsDirty = true;
        // Clears keyboard focus from the text field.
        GUI.FocusControl(string.Empty);
        if (wasEditing)
            MenuInputCapture.End(MenuInputCaptureReason.TextInput);
    }

    private void CancelTextInput(bool restoreOriginal)
    {
        var wasEditing = _editingTextFeatureActive;
        // Text edits were already applied live, so cancelling with restore writes the original
        // back.
        if (restoreOriginal)
            _editingTextFeature?.SetText(_editingTextOriginal);

        _editingTextFeatureActive = false;
        _editingTextFeature = null;
        _editingTextIndex = -1;
        _editingText = string.Empty;
        _editingTextOriginal = string.Empty;
        _focusTextInputNext = false;
        _rowsDirty = true;
        GUI.FocusControl(string.Empty);
        if (wasEditing)
            MenuInputCapture.End(MenuInputCaptureReason.TextInput);
    }

    private void CancelColorPicker()
    {
        var wasEditing = _editingColor;
        _editingColor = false;
        _editingColorFeature = null;
        _editingColorIndex = -1;
        _colorDragTarget = ColorDragNone;
        _rowsDirty = true;
        if (wasEditing)
            MenuInputCapture.End(MenuInputCaptureReason.ColorPicker);
    }

    private void CommitColorPicker()
    {
        _editingColorFeature?.SetColor(_editingColorPreview);
        CancelColorPicker();
    }

    /// <summary>
    /// Invariant culture is tried first, then the current culture. With a comma-decimal culture,
    /// "1,5" fails the first parse and reads as 1.5 in the second.
    /// </summary>
    private static bool TryParseFloat(string text, out float value)
    {
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            return true;
        value = 0f;
        return false;
    }

    private static float Repeat01(float value)
    {
        value %= 1f;
        if (value < 0f)
            value += 1f;
        return value;
    }

    /// <summary>
    /// The window is dragged by its top banner. MouseUp anywhere ends the drag, and each move is
    /// clamped to the screen.
    /// </summary>
    private void HandleDrag()
    {
        if (!ShouldAcceptMenuMouseInput())
            return;

        var heroRect = new Rect(_window.x, _window.y, _window.width, S(HeroH));
        var current = Event.current;
        if (current.type == EventType.MouseDown && heroRect.Contains(current.mousePosition))
        {
            // Starting a drag closes the number and color editors. A text edit stays open.
            CancelNumberTextInput();
            CancelColorPicker();
            _dragging = true;
            _dragOffset = current.mousePosition - new Vector2(_window.x, _window.y);
            current.Use();
        }
        else if (current.type == EventType.MouseUp)
        {
            _dragging = false;
        }
        else if (_dragging && current.type == EventType.MouseDrag)
        {
            _window.x = Mathf.Clamp(current.mousePosition.x - _dragOffset.x, 0f,
                Mathf.Max(0f, Screen.width - _window.width));
            _window.y = Mathf.Clamp(current.mousePosition.y - _dragOffset.y, 0f,
                Mathf.Max(0f, Screen.height - _window.height));
            current.Use();
        }
    }

    /// <summary>
    /// Runs once, at the first layout with a valid screen size. The inset is the larger of the
    /// scaled 140/88 px and 10% of the screen, and the window is centered when twice the inset does
    /// not fit. Example: 1920 px wide screen, 480 px window: maxX = 1440, inset = 192, so x = 192.
    /// </summary>
    private void EnsureInitialWindowPosition()
    {
        if (_hasPositionedWindow || Screen.width <= 0 || Screen.height <= 0)
            return;

        var maxX = Mathf.Max(0f, Screen.width - _window.width);
        var maxY = Mathf.Max(0f, Screen.height - _window.height);
        var safeInsetX = Mathf.Max(S(InitialWindowInsetX), Screen.width * InitialWindowScreenInsetX);
        var safeInsetY = Mathf.Max(S(InitialWindowInsetY), Screen.height * InitialWindowScreenInsetY);

        _window.x = maxX <= safeInsetX * 2f
            ? maxX * 0.5f
            : Mathf.Clamp(safeInsetX, 0f, maxX);
        _window.y = maxY <= safeInsetY * 2f
            ? maxY * 0.5f
            : Mathf.Clamp(safeInsetY, 0f, maxY);
        _hasPositionedWindow = true;
    }

    private bool ShouldAcceptMenuMouseInput()
    {
        return IsOpen &&
               _features != null &&
               !TelvaRen.Features.Settings.RuntimeKeybinds.IsCapturing;
    }

    private void ClampWindowToScreen()
    {
        _window.x = Mathf.Clamp(_window.x, 0f, Mathf.Max(0f, Screen.width - _window.width));
        _window.y = Mathf.Clamp(_window.y, 0f, Mathf.Max(0f, Screen.height - _window.height));
    }

    /// <summary>
    /// One shared GUIContent for measuring, which avoids an allocation on every call. Callers set
    /// its text right before each CalcSize or CalcHeight.
    /// </summary>
    private static readonly GUIContent SharedLabelContent = new();

    private void DrawLabelWithTags(Rect rect, string text, GUIStyle style, int minimum, List<MenuTag> tags,
        bool highlighted, bool alignTagsRight = false)
    {
        _labels.SetScale(_scale);
        _labels.DrawLabelWithTags(rect, text, style, minimum, tags, highlighted, alignTagsRight);
    }

    private void EnsureColorPickerStyles()
    {
        if (_colorPickerTitleStyle != null && Mathf.Approximately(_colorPickerStyleScale, _scale))
            return;

        _colorPickerStyleScale = _scale;
        _colorPickerTitleStyle = new GUIStyle(Theme.DescTitle)
        {
            padding = new RectOffset(0, 0, 0, 0),
            alignment = TextAnchor.UpperLeft
        };
        _colorPickerBodyStyle = new GUIStyle(Theme.DescBody)
        {
            padding = new RectOffset(0, 0, 0, 0),
            alignment = TextAnchor.UpperLeft,
            wordWrap = false
        };
    }

    /// <summary>
    /// A snapshot pushed before entering a category, so NavigateBack can restore the category,
    /// selection and scroll.
    /// </summary>
    private readonly struct MenuNavigationState
    {
        public MenuNavigationState(string? category, int selectedIndex, float scrollY, float scrollYTarget)
        {
            Category = category;
            SelectedIndex = selectedIndex;
            ScrollY = scrollY;
            ScrollYTarget = scrollYTarget;
        }

        public string? Category { get; }
        public int SelectedIndex { get; }
        public float ScrollY { get; }
        public float ScrollYTarget { get; }
    }
}
