using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Obrenix.Synch;

/// <summary>
/// Remembered state (saved write-then-rename).
/// </summary>
public sealed class SynchSettings
{
    /// <summary>
    /// The file sits under the per-user roaming application data folder.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBRENIX", "synch.json");

    public string Source { get; set; } = "";
    public string Target { get; set; } = "";
    public string Filter { get; set; } = "";
    public string Exclude { get; set; } = "";
    public bool Content { get; set; }
    public int View { get; set; }
    public int Workers { get; set; }
    public bool DeleteWithoutList { get; set; }
    public bool Maximized { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public List<string> RecentSources { get; set; } = [];
    public List<string> RecentTargets { get; set; } = [];

    public static SynchSettings Load()
    {
        try
        {
            // A missing file, an unreadable file or malformed JSON all fall back to defaults. The
            // literal null deserializes to null and is handled on the next line.
            var s = JsonSerializer.Deserialize<SynchSettings>(File.ReadAllText(FilePath));
            return s ?? new SynchSettings();
        }
        catch { return new SynchSettings(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temporary file and then moving it over the old one means a failed write
            // leaves the previous settings intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }
}
