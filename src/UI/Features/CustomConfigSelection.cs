/*
 * Shared static state for config editing. Name and Note hold the text for the next new file. Two
 * dictionaries keep pending per-file name and note edits, keyed by file name without regard to
 * case. The getters fall back to the entry's stored DisplayName or Note until an edit exists, and
 * ClearEdit removes both edits so that fallback returns. A null entry is ignored on writes and
 * reads as an empty string.
 */
using System;
using System.Collections.Generic;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

internal static class CustomConfigSelection
{
    public static string Name = "1";
    public static string Note = string.Empty;

    private static readonly Dictionary<string, string> EditNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> EditNotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static string GetEditName(ConfigFileEntry entry)
    {
        if (entry == null) return string.Empty;
        return EditNames.TryGetValue(entry.FileName, out string value) ? value : entry.DisplayName;
    }

    public static void SetEditName(ConfigFileEntry entry, string value)
    {
        if (entry == null) return;
        // A blank name reverts to the display name instead of being stored empty.
        EditNames[entry.FileName] = string.IsNullOrWhiteSpace(value) ? entry.DisplayName : value.Trim();
    }

    public static string GetEditNote(ConfigFileEntry entry)
    {
        if (entry == null) return string.Empty;
        return EditNotes.TryGetValue(entry.FileName, out string value) ? value : entry.Note;
    }

    public static void SetEditNote(ConfigFileEntry entry, string value)
    {
        if (entry == null) return;
        EditNotes[entry.FileName] = value ?? string.Empty;
    }

    public static void ClearEdit(ConfigFileEntry entry)
    {
        if (entry == null) return;
        EditNames.Remove(entry.FileName);
        EditNotes.Remove(entry.FileName);
    }
}
