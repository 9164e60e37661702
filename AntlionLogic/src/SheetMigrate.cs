using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace Antlion.Logic;

/// <summary>
/// What the last Upgrade did to a settings workbook, for the message bar.
/// </summary>
public class SheetMigrateReport
{
    public string FromVersion = "";
    /// <summary>
    /// The version Upgrade writes; Summary reports it in both the current and changed messages.
    /// </summary>
    public string ToVersion = "1.5";

    // "11_INPUT_SETTINGS" exists but has no key / value header row, so there
    // is no cell to write into; nothing was changed.
    public bool SettingsTableMissing;

    public bool ReadmeRefreshed;

    // The workbook was already on this version; nothing was modified.
    public bool AlreadyCurrent;

    public readonly List<string> AddedKeys = new();

    // Keys the older build wrote under a different label; moved, value kept.
    public readonly List<string> RenamedLabels = new();

    // Both names present: the new one was the one being read, so it won.
    public readonly List<string> LegacyKept = new();

    /// <summary>
    /// SettingsTableMissing is checked first in Summary, so it wins if both flags are set.
    /// </summary>
    public bool Changed => !AlreadyCurrent && !SettingsTableMissing;

    public string Summary
    {
        get
        {
            if (SettingsTableMissing)
                return "Nothing was changed: 11_INPUT_SETTINGS is missing or has no key / value header row, so there is nowhere to add settings. Put that page back (or make a new workbook), then try again.";
            if (AlreadyCurrent)
                return "This workbook is already schema " + ToVersion + " - nothing to do.";
            return Changes();
        }
    }

    private string Changes()
    {
        var parts = new List<string> { $"Schema {From()} -> {ToVersion}." };
        if (AddedKeys.Count > 0)
            parts.Add($"Added {AddedKeys.Count} setting(s): {string.Join(", ", AddedKeys)}.");
        if (RenamedLabels.Count > 0)
            parts.Add($"Renamed {RenamedLabels.Count} old name(s): {string.Join(", ", RenamedLabels)}.");
        if (LegacyKept.Count > 0)
            parts.Add("Kept " + string.Join(", ", LegacyKept) + " as is - the new name is already there and is the one that is read.");
        if (ReadmeRefreshed)
            parts.Add("00_README was rewritten for this version.");
        // With nothing added or renamed, the closing line says no new settings were needed even
        // when the readme was rewritten.
        parts.Add((AddedKeys.Count == 0 && RenamedLabels.Count == 0) ? "No new settings were needed." : "Existing values were left untouched.");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// An empty FromVersion is shown as "(unknown)".
    /// </summary>
    private string From() => FromVersion.Length > 0 ? FromVersion : "(unknown)";
}

/// <summary>
/// One cell to write to a workbook page.
/// </summary>
public sealed class SheetCellEdit
{
    public string Page = "";
    public int Row;
    public int Col;
    public string Text = "";
}
