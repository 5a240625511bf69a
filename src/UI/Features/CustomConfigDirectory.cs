/*
 * Supplies menu rows and a details side panel for the saved-config browser. GetRows reads the
 * category path. A bare root, either the legacy or the newer one, yields the new-file fields
 * followed by one submenu per saved file. A root followed by "/" and a file name yields that
 * file's action rows. Each submenu's category is built as root + "/" + fileName, which is how
 * opening it routes back into GetRows with a file name. Action and text rows keep their
 * ConfigFileEntry so TryGetSidePanel can describe the file. Pending text lives in
 * CustomConfigSelection, and the buttons call ConfigService and report through NotificationSystem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TelvaRen.UI;
using UnityEngine;
using TelvaRen.Core;

namespace TelvaRen.UI.Features;

public class CustomConfigDirectory : Feature, IMenuRowProvider, IMenuSidePanelProvider
{
    /// <summary>
    /// Both roots are accepted by TryGetCategoryRoot. They are tried in this order: legacy first,
    /// then the newer one.
    /// </summary>
    private const string LegacyCustomConfigCategory = "Settings/Config/Custom Saves";
    private const string GwyfCustomConfigCategory = "Config/Custom Saves";

    public CustomConfigDirectory()
    {
        Name = "Config Directory";
        Description = "Lists saved config JSON files.";
    }

    public IEnumerable<object> GetRows(string category)
    {
        // An unknown category gives an empty sequence rather than null.
        if (!TryGetCategoryRoot(category, out string categoryRoot, out string fileName))
            return System.Array.Empty<object>();

        // fileName is empty for the bare root and also for "root/" with nothing after the slash.
        // Both of those build the list view. A path like "Config/Custom Saves/config_a.json"
        // instead builds the actions for "config_a.json".
        if (!string.IsNullOrEmpty(fileName))
            return BuildConfigActions(fileName);

        return BuildConfigRows(categoryRoot);
    }

    public bool TryGetSidePanel(string category, object selectedRow, out MenuSidePanel panel)
    {
        panel = null;
        ConfigFileEntry entry = null;
        // Only the per-file row types carry an entry. Any other selection returns false and leaves
        // panel null.
        if (selectedRow is ConfigFileAction action) entry = action.Entry;
        else if (selectedRow is ConfigFileText text) entry = text.Entry;
        else if (selectedRow is ConfigFileSubmenu submenu) entry = submenu.Entry;
        if (entry == null) return false;

        FileInfo fileInfo = null;
        // The file may have been removed since the list was built. Any exception, or a missing
        // file, leaves fileInfo null, so Size and Modified show "-".
        try { if (File.Exists(entry.Path)) fileInfo = new FileInfo(entry.Path); }
        catch { fileInfo = null; }

        // Created and Updated come from the metadata strings stored with the entry, through
        // FormatUtc. Modified is the file system's local last-write time.
        panel = new MenuSidePanel(
            "CONFIG FILE",
            entry.DisplayName,
            new List<InfoFeature>
            {
                new InfoFeature("File", entry.FileName),
                new InfoFeature("Note", string.IsNullOrWhiteSpace(entry.Note) ? "-" : entry.Note),
                new InfoFeature("Folder", ConfigService.ConfigDirectory),
                new InfoFeature("Size", fileInfo == null ? "-" : FormatBytes(fileInfo.Length)),
                new InfoFeature("Created", FormatUtc(entry.CreatedAtUtc)),
                new InfoFeature("Updated", FormatUtc(entry.UpdatedAtUtc)),
                new InfoFeature("Modified", fileInfo == null ? "-" : fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
            },
            tags: BuildTags(entry));
        return true;
    }

    private static IEnumerable<object> BuildConfigRows(string categoryRoot)
    {
        // The file list is fetched again on every call, so renames and deletions show the next
        // time rows are built.
        IReadOnlyList<ConfigFileEntry> files = ConfigService.GetConfigFiles();
        var rows = new List<object>
        {
            new CustomConfigName(),
            new CustomConfigNote(),
            new SaveCustomConfig()
        };

        // The separator is only added when there are files. When there are none, a placeholder row
        // follows instead. Either way the three new-file rows always come first.
        if (files.Count > 0)
            rows.Add(new SeparatorFeature());

        rows.AddRange(files.Select(file => new ConfigFileSubmenu(file, categoryRoot)));

        if (files.Count == 0)
            rows.Add(new InfoFeature("Config Files", "None", "Save a custom config first."));

        return rows;
    }

    private static IEnumerable<object> BuildConfigActions(string fileName)
    {
        // The name is matched case-insensitively. If the file is gone by the time its submenu
        // opens, a single "Not found" row is returned in place of the actions.
        ConfigFileEntry entry = ConfigService.GetConfigFiles()
            .FirstOrDefault(file => string.Equals(file.FileName, fileName, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
            return new[] { (object)new InfoFeature("Config", "Not found", "This config file no longer exists.") };

        var rows = new List<object>
        {
            new ConfigFileNoteText(entry),
            new SaveConfigFileNote(entry),
            new LoadConfigFile(entry),
            new OverrideConfigFile(entry)
        };
        // The main file gets only the note and load/override rows. Custom files also get the name
        // field at the top and Rename and Delete at the end, giving the order: name, note, save
        // note, load, override, rename, delete.
        if (!entry.IsMain)
        {
            rows.Insert(0, new ConfigFileNameText(entry));
            rows.Add(new RenameConfigFile(entry));
            rows.Add(new DeleteConfigFile(entry));
        }
        return rows;
    }

    private static List<MenuTag> BuildTags(ConfigFileEntry entry)
    {
        var tags = new List<MenuTag>
        {
            new MenuTag("JSON", new Color(0.22f, 0.50f, 0.90f))
        };
        // Every tag list starts with JSON. MAIN or CUSTOM is chosen by comparing the file name
        // with "config.json", ignoring case. A null entry gets CUSTOM.
        if (string.Equals(entry?.FileName, "config.json", StringComparison.OrdinalIgnoreCase))
            tags.Add(new MenuTag("MAIN", new Color(0.18f, 0.58f, 0.48f)));
        else
            tags.Add(new MenuTag("CUSTOM", new Color(0.42f, 0.56f, 0.22f)));
        return tags;
    }

    private sealed class ConfigFileSubmenu : SubmenuFeature
    {
        public ConfigFileSubmenu(ConfigFileEntry entry, string categoryRoot)
            : base(entry?.DisplayName ?? "Config", categoryRoot + "/" + (entry?.FileName ?? string.Empty), "Open actions for this saved config.", BuildTags(entry))
        {
            Entry = entry;
        }

        public ConfigFileEntry Entry { get; }
    }


    /// <summary>
    /// Entry and tags are fixed when the row is built. TryGetSidePanel finds the entry by matching
    /// on this base type and on ConfigFileText.
    /// </summary>
    private abstract class ConfigFileAction : ButtonFeature, IMenuTagProvider
    {
        protected ConfigFileAction(ConfigFileEntry entry)
        {
            Entry = entry;
            Tags = BuildTags(entry);
        }

        public ConfigFileEntry Entry { get; }
        public List<MenuTag> Tags { get; }
    }

    private abstract class ConfigFileText : TextFeature, IMenuTagProvider
    {
        protected ConfigFileText(ConfigFileEntry entry)
        {
            Entry = entry;
            Tags = BuildTags(entry);
        }

        public ConfigFileEntry Entry { get; }
        public List<MenuTag> Tags { get; }
    }

    private sealed class ConfigFileNameText : ConfigFileText
    {
        public ConfigFileNameText(ConfigFileEntry entry) : base(entry)
        {
            Name = "File Name";
            Description = "New custom config filename. Rename writes to config_<name>.json.";
            EmptyDisplayText = "Config name";
            MaxLength = 64;
            // Starts from the pending edit for this file if one exists, otherwise from the entry's
            // display name.
            SetText(CustomConfigSelection.GetEditName(entry));
        }

        protected override void OnTextChanged(string newValue)
        {
            // Every change is stored under this file's name. RenameConfigFile reads it back when
            // pressed.
            CustomConfigSelection.SetEditName(Entry, newValue);
        }
    }

    private sealed class ConfigFileNoteText : ConfigFileText
    {
        public ConfigFileNoteText(ConfigFileEntry entry) : base(entry)
        {
            Name = "File Note";
            Description = "Optional note stored inside this config file.";
            EmptyDisplayText = "Optional note";
            MaxLength = 220;
            SetText(CustomConfigSelection.GetEditNote(entry));
        }

        protected override void OnTextChanged(string newValue)
        {
            // The stored note is what SaveConfigFileNote and OverrideConfigFile send, so typing
            // alone changes nothing on disk.
            CustomConfigSelection.SetEditNote(Entry, newValue);
        }
    }

    private sealed class SaveConfigFileNote : ConfigFileAction
    {
        public SaveConfigFileNote(ConfigFileEntry entry) : base(entry)
        {
            Name = "Save Note";
            Description = "Update this config file's note without changing feature settings.";
            ButtonLabel = "Save";
        }

        public override void Execute()
        {
            // Sends the pending note, or the entry's stored note if nothing was typed.
            if (ConfigService.UpdateFileNote(Entry?.FileName, CustomConfigSelection.GetEditNote(Entry)))
                NotificationSystem.Push("Config Note Saved", Entry.FileName, NotificationKind.Success);
            else
                NotificationSystem.Push("Config Note Failed", Entry?.FileName ?? "Config", NotificationKind.Warning);
        }
    }

    private sealed class LoadConfigFile : ConfigFileAction
    {
        public LoadConfigFile(ConfigFileEntry entry) : base(entry)
        {
            Name = "Load";
            Description = "Load this saved config.";
            ButtonLabel = "Load";
        }

        public override void Execute()
        {
            if (ConfigService.LoadFile(Entry?.FileName))
                NotificationSystem.Push("Config Loaded", Entry.FileName, NotificationKind.Success);
            else
                NotificationSystem.Push("Config Load Failed", Entry?.FileName ?? "Config", NotificationKind.Warning);
        }
    }

    private sealed class OverrideConfigFile : ConfigFileAction
    {
        public OverrideConfigFile(ConfigFileEntry entry) : base(entry)
        {
            Name = "Override";
            Description = "Overwrite this config file with current menu settings.";
            ButtonLabel = "Save";
        }

        public override void Execute()
        {
            // Writes the current menu state together with the pending note, so a note typed but
            // not yet saved goes into the file too.
            if (ConfigService.SaveToFile(Entry?.FileName, CustomConfigSelection.GetEditNote(Entry), true))
                NotificationSystem.Push("Config Overridden", Entry.FileName, NotificationKind.Success);
            else
                NotificationSystem.Push("Config Override Failed", Entry?.FileName ?? "Config", NotificationKind.Warning);
        }
    }

    private sealed class RenameConfigFile : ConfigFileAction
    {
        public RenameConfigFile(ConfigFileEntry entry) : base(entry)
        {
            Name = "Rename";
            Description = "Rename this custom config file and keep its saved settings.";
            ButtonLabel = "Rename";
        }

        public override void Execute()
        {
            // If the field was never edited, this is the entry's current display name.
            string newName = CustomConfigSelection.GetEditName(Entry);
            if (ConfigService.RenameFile(Entry?.FileName, newName))
            {
                NotificationSystem.Push("Config Renamed", ConfigService.NormalizeConfigName(newName), NotificationKind.Success);
                // Pending text is cleared only on success, so after a failed rename the typed name
                // stays in the field.
                CustomConfigSelection.ClearEdit(Entry);
            }
            else
            {
                NotificationSystem.Push("Config Rename Failed", Entry?.FileName ?? "Config", NotificationKind.Warning);
            }
        }
    }

    private sealed class DeleteConfigFile : ConfigFileAction
    {
        public DeleteConfigFile(ConfigFileEntry entry) : base(entry)
        {
            Name = "Delete";
            Description = "Delete this saved config file.";
            ButtonLabel = "Delete";
        }

        public override void Execute()
        {
            if (ConfigService.DeleteFile(Entry?.FileName))
            {
                NotificationSystem.Push("Config Deleted", Entry.FileName, NotificationKind.Success);
                // Clearing matters because edits are keyed by file name. Without it, a later file
                // saved under the same name would open with this file's leftover text.
                CustomConfigSelection.ClearEdit(Entry);
            }
            else
            {
                NotificationSystem.Push("Config Delete Failed", Entry?.FileName ?? "Config", NotificationKind.Warning);
            }
        }
    }

    /// <summary>
    /// For example, 1023 gives "1023 B" and 1536 gives "1.5 KB". There is no larger unit, so 5 MiB
    /// shows as "5120.0 KB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        return (bytes / 1024f).ToString("F1", CultureInfo.InvariantCulture) + " KB";
    }

    private static string FormatUtc(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "-";
        // A string with no zone is taken as UTC, and the result is kept in UTC before being
        // converted to local time for display. Blank or unparseable input shows "-".
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed)) return "-";
        return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    private static bool TryGetCategoryRoot(string category, out string categoryRoot, out string fileName)
    {
        categoryRoot = null;
        fileName = null;
        // For each root in turn, an exact match is tried first, then the root followed by "/". The
        // comparison is ordinal, so case must match. A null category matches neither and returns
        // false.
        foreach (string root in new[] { LegacyCustomConfigCategory, GwyfCustomConfigCategory })
        {
            if (string.Equals(category, root, StringComparison.Ordinal))
            {
                categoryRoot = root;
                fileName = string.Empty;
                return true;
            }

            string prefix = root + "/";
            if (category != null && category.StartsWith(prefix, StringComparison.Ordinal))
            {
                categoryRoot = root;
                fileName = category.Substring(prefix.Length);
                return true;
            }
        }
        return false;
    }
}
