using System;

namespace TelvaRen.Core;

/// <summary>
/// The "menu" section of a config file. Field names are the JSON keys.
/// </summary>
[Serializable]
public class MenuConfigState
{
    public int presetIndex;
    public float accentR;
    public float accentG;
    public float accentB;
    public float menuWidth;
    public float uiScale;
    public float highlightLerpSpeed;
    public int maxVisibleRows;
    public bool showBreadcrumb;
    public bool showDescription;
    public bool showFooter;
    public bool showScrollbar;
    public bool autoSave;
    public bool autoLoadOnStart;
    public bool openMenuOnLaunch;
    public bool useClickGui;
    public string menuBind;
}
