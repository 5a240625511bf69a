/*
 * Supplies the menu rows for the per-letter name color category. When asked for that exact
 * category, it reads the local nickname as Unicode text elements from ProfileNameColorRuntime and
 * returns a count row, a separator, and one color picker per element. Each picker is bound to its
 * element's position. It reads its starting color from the runtime and writes every change back
 * through SetLetterColor, so a color follows the index and not the character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelvaRen.Core;
using TelvaRen.Runtime.Network;
using TelvaRen.UI;
using UnityEngine;

namespace TelvaRen.Features.Actions;

public sealed class PerLetterNameColorDirectory : Feature, IMenuRowProvider
{
    private const string RowsCategory = "Network/Profile/Name Color/Per-Letter Colors";
    public PerLetterNameColorDirectory()
    {
        Name = "Per-Letter Color Editor";
        Description = "Builds one custom color picker per Unicode text element in the current raw Photon nickname.";
    }

    public IEnumerable<object> GetRows(string category)
    {
        // Ordinal match means any other path, including one differing only in case, gets no rows.
        if (!string.Equals(category, RowsCategory, StringComparison.Ordinal))
            return Array.Empty<object>();

        var elements = ProfileNameColorRuntime.GetLocalTextElements();
        // An empty nickname gives a single hint row and no pickers.
        if (elements.Length == 0)
            return new[] { new InfoFeature("Letters", "No nickname", "Set the raw nickname first.") };

        var rows = new List<object> { new InfoFeature("Unicode Elements", elements.Length.ToString(), "Combining marks and emoji sequences are colored as complete text elements."), new SeparatorFeature() };
        // The index is zero-based and is what SetLetterColor receives, so "Héllo" gives pickers 0
        // to 4, labelled Letter 1 to Letter 5.
        rows.AddRange(elements.Select((t, i) => new LetterColor(i, t)));
        return rows;
    }

    private sealed class LetterColor : ColorFeature
    {
        private readonly int _index;

        public LetterColor(int index, string element)
        {
            _index = index;
            Name = $"Letter {index + 1} · {element}";
            Description = $"Custom display color for Unicode text element {index + 1}.";
            Value = ProfileNameColorRuntime.GetLetterColor(index);
        }

        public override int PresetCount => MenuConfig.Presets.Length;
        /// <summary>
        /// An out-of-range preset index gives an empty name here and white in GetPresetColor.
        /// </summary>
        public override string GetPresetName(int index) => index >= 0 && index < MenuConfig.Presets.Length ? MenuConfig.Presets[index].Name : string.Empty;
        public override Color GetPresetColor(int index) => index >= 0 && index < MenuConfig.Presets.Length ? MenuConfig.Presets[index].Color : Color.white;
        protected override void OnColorChanged(Color newColor) => ProfileNameColorRuntime.SetLetterColor(_index, newColor);
    }
}
