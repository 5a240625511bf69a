using System.Collections.Generic;
using TelvaRen.Features;
using TelvaRen.Features.Self;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UI = UnityEngine.UI;

namespace TelvaRen.Core
{
    /// <summary>
    /// One informational row with a preformatted value text.
    /// </summary>
    public class InfoFeature : Feature
    {
        public string ValueText { get; protected set; }

        public InfoFeature(string name, string valueText, string description = "")
        {
            Name = name;
            ValueText = valueText;
            Description = description;
        }
    }

    /// <summary>
    /// Visual-only spacing inside a menu's feature list: an empty row
    /// with no name or description.
    /// </summary>
    public class SeparatorFeature : Feature
    {
        public SeparatorFeature()
        {
            Name = string.Empty;
            Description = string.Empty;
        }
    }

    /// <summary>
    /// A row that navigates into a child menu instead of toggling a value.
    /// </summary>
    public class SubmenuFeature : Feature, IMenuTagProvider
    {
        public string ChildCategory { get; }
        public string? LeadingColorLabel { get; }
        /// <summary>
        /// Never null; a missing list becomes an empty one.
        /// </summary>
        public List<MenuTag> Tags { get; }

        public SubmenuFeature(string name, string childCategory,
            string description = "", List<MenuTag>? tags = null, Color? leadingColor = null)
        {
            Name = name;
            ChildCategory = childCategory;
            // A null or empty description falls back to "Open the <name> menu.".
            Description = string.IsNullOrEmpty(description) ? "Open the " + name + " menu." : description;
            Tags = tags ?? new List<MenuTag>();
            // The label is only set when a colour is given. Red, for example, gives
            // "<color=#FF0000>●</color> " followed by the name; without a colour it stays null.
            LeadingColorLabel = leadingColor is Color color
                ? $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>●</color> " + name
                : null;
        }
    }

    /// <summary>
    /// Optional right panel. A consumer supplies every visible value
    /// as plain preformatted text.
    /// </summary>
    public sealed class MenuSidePanel
    {
        /// <param name="showInfoPanel">Draw the info box that lists
        /// status rows below the header.</param>
        public MenuSidePanel(string title, string subtitle, List<InfoFeature> rows,
            Texture? previewTexture = null, List<MenuTag>? tags = null,
            bool flipPreviewVertically = false, bool showInfoPanel = true,
            bool showPlayerPreview = true, Rect? previewTextureUv = null,
            Texture? platformIcon = null)
        {
            Title = title;
            Subtitle = subtitle;
            // Null lists become empty ones, so consumers can iterate Rows and Tags without null
            // checks.
            Rows = rows ?? new List<InfoFeature>();
            PreviewTexture = previewTexture;
            PreviewTextureUv = previewTextureUv;
            PlatformIcon = platformIcon;
            Tags = tags ?? new List<MenuTag>();
            FlipPreviewVertically = flipPreviewVertically;
            ShowInfoPanel = showInfoPanel;
            ShowPlayerPreview = showPlayerPreview;
        }

        public string Title { get; }
        public string Subtitle { get; }
        public List<InfoFeature> Rows { get; }
        public Texture? PreviewTexture { get; }
        public Rect? PreviewTextureUv { get; }
        public Texture? PlatformIcon { get; }
        public List<MenuTag> Tags { get; }
        public bool FlipPreviewVertically { get; }
        public bool ShowInfoPanel { get; }
        public bool ShowPlayerPreview { get; }
    }

    public sealed class MenuTag
    {
        public MenuTag(string text, Color color)
        {
            // Null text is stored as empty, so Text is never null.
            Text = text ?? string.Empty;
            Color = color;
        }

        public string Text { get; }
        public Color Color { get; }
    }
}
