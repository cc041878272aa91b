/*
 * Keeps the chosen local folder, the pins and the addresses as indented JSON. The file path comes
 * from OBRENIX_COPY_SETTINGS or, when that is unset or empty, from the roaming application data
 * folder. Load falls back to defaults when the file is missing or cannot be parsed. Save writes a
 * temporary file and renames it over the real one, and ignores any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrenix.Copy;

/// <summary>
/// Remembered state (saved write-then-rename).
/// </summary>
public sealed class CopySettings
{
    private static string FilePath
    {
        get
        {
            // The environment variable is read again on every access, so a change takes effect on
            // the next Load or Save.
            var env = Environment.GetEnvironmentVariable("OBRENIX_COPY_SETTINGS");
            return string.IsNullOrEmpty(env)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBRENIX", "copy.json")
                : env;
        }
    }

    public string LocalFolder { get; set; } = "";
    /// <summary>
    /// Keys compare case-insensitively; the JSON is read back into these dictionaries, which keeps
    /// the comparer.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> Pins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> Addresses { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static CopySettings Load()
    {
        try
        {
            var s = JsonSerializer.Deserialize<CopySettings>(File.ReadAllText(FilePath));
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // defaults.
            return s ?? new CopySettings();
        }
        catch { return new CopySettings(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The ".tmp" sibling is in the same folder as the target, so the move is a rename. A
            // crash while writing leaves the previous copy.json intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }
}
