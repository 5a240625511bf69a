/*
 * Declares the contracts a menu feature can implement: supplying rows for a category, a side panel
 * for the selected row, display tags, a colour override, a submit action, and a destination the
 * menu can navigate to.
 */
namespace TelvaRen.Core;

using System;
using System.Collections.Generic;

public interface IMenuSidePanelProvider
{
    /// <summary>
    /// Returns false when there is no panel for this category and row. The out value is only
    /// meaningful after a true result.
    /// </summary>
    bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel);
}

public interface IMenuRowProvider
{
    IEnumerable<object> GetRows(string category);
}

public interface IMenuTagProvider
{
    List<MenuTag> Tags { get; }
}

public interface IColorOverrideState
{
    bool ColorOverrideActive { get; }
    void ApplyColorOverride(UnityEngine.Color color, bool active);
}

public interface IMenuSubmitAction
{
    void Submit();
}

public interface IMenuNavigationTarget
{
    string TargetCategory { get; }
    string TargetChildCategory { get; }
    Type TargetFeatureType { get; }
    string TargetRowName { get; }
}
