using System;
using TelvaRen.Core;
using UnityEngine;

namespace TelvaRen.UI
{
    /// <summary>
    /// The click-style window UI that MenuUI shows instead of the list when MenuConfig.UseClickGui
    /// is set. Only the surface MenuUI drives is here so far; it draws nothing yet.
    /// </summary>
    public sealed class ClickGuiUI : IDisposable
    {
        public bool BlocksGlobalHotkeys => false;
        public Action? CloseRequested { get; set; }
        public ISelectedPlayerPreviewPanel? PlayerPreview { get; set; }
        public Action<MenuSidePanel?, Rect>? SidePanelRenderer { get; set; }

        public void Bind(FeatureManager features)
        {
        }

        public void PrepareColorPicker()
        {
        }

        public void Render(float scale)
        {
        }

        public void NotifyHidden()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Icon textures of the click GUI; none are built yet.
    /// </summary>
    public static class ClickGuiIcons
    {
        public static void Shutdown()
        {
        }
    }
}
