/*
 * Saves six MenuConfig values once, then forces a leaner menu on enable and on every tick. It
 * hides the breadcrumb, description, footer and scrollbar, fixes the highlight speed at 40, and
 * caps the visible rows at 10. On disable it writes back the saved values, if any were captured,
 * and clears the flag so the next enable captures again.
 */
using TelvaRen.Core;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Performance.Rendering;

public class LeanMenuRendering : MigratedPerformanceFeature
{
    public override string KeybindId => "TelvaRen.Features.Performance.LeanMenuRendering";

    private bool _captured;
    private bool _showBreadcrumb;
    private bool _showDescription;
    private bool _showFooter;
    private bool _showScrollbar;
    private float _highlightLerpSpeed;
    private int _maxVisibleRows;

    public LeanMenuRendering()
    {
        Name = "Simplified Menu Layout";
        Description = "Hides optional menu details and animation work to reduce interface rendering cost.";
    }

    protected override void OnEnable()
    {
        CaptureOriginals();
        ApplyLeanMenu();
    }

    protected override void OnDisable()
    {
        // With no capture there is nothing to restore, so MenuConfig is left as it is.
        if (!_captured)
            return;

        MenuConfig.ShowBreadcrumb = _showBreadcrumb;
        MenuConfig.ShowDescription = _showDescription;
        MenuConfig.ShowFooter = _showFooter;
        MenuConfig.ShowScrollbar = _showScrollbar;
        MenuConfig.HighlightLerpSpeed = _highlightLerpSpeed;
        MenuConfig.MaxVisibleRows = _maxVisibleRows;
        _captured = false;
    }

    public override void OnTick()
    {
        // Reapplied every tick, so any other change to these MenuConfig values is overwritten
        // while this is enabled.
        ApplyLeanMenu();
    }

    private void CaptureOriginals()
    {
        // Capturing only once keeps a repeated enable from saving lean values as the originals.
        if (_captured)
            return;

        _captured = true;
        _showBreadcrumb = MenuConfig.ShowBreadcrumb;
        _showDescription = MenuConfig.ShowDescription;
        _showFooter = MenuConfig.ShowFooter;
        _showScrollbar = MenuConfig.ShowScrollbar;
        _highlightLerpSpeed = MenuConfig.HighlightLerpSpeed;
        _maxVisibleRows = MenuConfig.MaxVisibleRows;
    }

    private static void ApplyLeanMenu()
    {
        MenuConfig.ShowBreadcrumb = false;
        MenuConfig.ShowDescription = false;
        MenuConfig.ShowFooter = false;
        MenuConfig.ShowScrollbar = false;
        MenuConfig.HighlightLerpSpeed = 40f;
        // Only lowers the row count, never raises it: 15 becomes 10 and 8 stays 8.
        MenuConfig.MaxVisibleRows = Mathf.Min(MenuConfig.MaxVisibleRows, 10);
    }
}
