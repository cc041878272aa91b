using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;

namespace Obrenix.Synch;

/// <summary>
/// One line of the table – a file or folder in one place, in another, or both.
/// </summary>
public sealed class Row
{
    public const int Same = 0, SourceOnly = 1, TargetOnly = 2, Different = 3, Unreadable = 4;
    public const int KindNone = 0, KindFile = 1, KindDir = 2, KindLink = 3;

    public int State { get; init; }
    public string Name { get; init; } = "";
    public string Rel { get; init; } = "";
    public bool IsDir { get; init; }
    public bool IsUp { get; init; }
    public int SrcKind { get; init; }
    public int TgtKind { get; init; }
    public ulong SrcSize { get; init; }
    public ulong TgtSize { get; init; }
    public ulong SrcTime { get; init; }
    public ulong TgtTime { get; init; }
    public ulong Differ { get; init; }
    public ulong Missing { get; init; }
    public string Note { get; init; } = "";

    /// <summary>
    /// The ".." row counts as present on both sides and as a folder, so it gets no marks and no
    /// tone but can still be opened.
    /// </summary>
    public static Row Up() => new() { Name = "..", IsUp = true, IsDir = true, SrcKind = KindDir, TgtKind = KindDir };

    public static Row From(JsonElement e) => new()
    {
        Name = e.GetProperty("name").GetString() ?? "",
        Rel = e.GetProperty("rel").GetString() ?? "",
        State = e.GetProperty("state").GetInt32(),
        IsDir = e.GetProperty("dir").GetBoolean(),
        SrcKind = e.GetProperty("sk").GetInt32(),
        TgtKind = e.GetProperty("tk").GetInt32(),
        SrcSize = e.GetProperty("ss").GetUInt64(),
        TgtSize = e.GetProperty("ts").GetUInt64(),
        // File times come as text.
        SrcTime = ulong.Parse(e.GetProperty("sm").GetString() ?? "0", CultureInfo.InvariantCulture),
        TgtTime = ulong.Parse(e.GetProperty("tm").GetString() ?? "0", CultureInfo.InvariantCulture),
        Note = e.GetProperty("note").GetString() ?? "",
        Differ = e.GetProperty("differ").GetUInt64(),
        Missing = e.GetProperty("missing").GetUInt64(),
    };

    /// <summary>
    /// A side counts as present when its kind is anything but KindNone, which is why a row only in
    /// the Target shows a blank Source cell.
    /// </summary>
    public bool InSource => IsUp || SrcKind != KindNone;
    public bool InTarget => IsUp || TgtKind != KindNone;

    /// <summary>
    /// A folder that exists on both sides is rendered "same" when its own
    /// metadata matches, but its *contents* can still differ – those roll up
    /// here so the red marker shows before opening it.
    /// </summary>
    public bool FolderDiffers => IsDir && State == Same && Differ + Missing > 0;

    /// <summary>
    /// True for any row carrying information worth showing.
    /// </summary>
    public bool IsDifference => IsUp || State != Same || FolderDiffers;

    private string Tone(bool here)
    {
        // Empty cells and the up row get no tone, so a row present on one side colours only that
        // side.
        if (IsUp || !here) return "";
        switch (State)
        {
            case SourceOnly:
            case TargetOnly:
                return "blue";
            case Different:
                return "red";
            case Unreadable:
                return "warn";
        }

        // Any other state, such as Same, falls through to the rolled-up folder check.
        return FolderDiffers ? "red" : "";
    }

    public string SrcTone => Tone(InSource);
    public string TgtTone => Tone(InTarget);

    private string Mark(bool here)
    {
        if (IsUp || !here) return "";
        if (State == SourceOnly) return ">";
        if (State == TargetOnly) return "<";
        if (State == Different) return "≠";
        if (State == Unreadable) return "!";
        return FolderDiffers ? "≠" : "";
    }

    public string SrcMark => Mark(InSource);
    public string TgtMark => Mark(InTarget);

    /// <summary>
    /// Shortcuts get a link glyph rather than the file's own icon – opening
    /// one goes to wherever it points.
    /// </summary>
    private string Icon(int kind) => IsUp ? "↰" : kind switch
    {
        KindLink => "↪",
        KindDir => "📁",
        _ => "",
    };

    public string SrcIcon => Icon(SrcKind);
    public string TgtIcon => Icon(TgtKind);

    public string SrcName => InSource ? Name : "";
    public string TgtName => InTarget ? Name : "";

    public FontStyle SrcStyle => SrcKind == KindLink ? FontStyles.Italic : FontStyles.Normal;
    public FontStyle TgtStyle => TgtKind == KindLink ? FontStyles.Italic : FontStyles.Normal;

    private string SizeText(int kind, ulong size)
    {
        // A side where the item is missing shows no size at all.
        if (IsUp || kind == KindNone) return "";
        if (kind == KindDir)
        {
            // A folder's own size means nothing – count what is not the
            // same instead, or leave the cell blank when nothing is wrong.
            bool any = Differ + Missing > 0;
            // A folder with nothing counted below it shows blank when it is the same, and the word
            // "folder" when its own state differs.
            if (!any) return State == Same ? "" : "folder";
            var parts = new List<string>();
            // With Differ at 3 and Missing at 1200, this reads "3 differ, 1,200 missing" under a
            // culture that groups with commas.
            if (Differ > 0) parts.Add($"{Differ:N0} differ");
            if (Missing > 0) parts.Add($"{Missing:N0} missing");
            return string.Join(", ", parts);
        }
        if (kind == KindLink) return "link";
        return size.ToString("N0", CultureInfo.CurrentCulture);
    }

    public string SrcSizeText => SizeText(SrcKind, SrcSize);
    public string TgtSizeText => SizeText(TgtKind, TgtSize);

    public static string TimeText(ulong ft)
    {
        // Zero means no time, so it shows blank rather than the 1601 start of Windows file time.
        if (ft == 0) return "";
        try
        {
            // Values past the range of DateTime throw, and that is caught below and shown blank,
            // as is any value whose top bit is set and turns negative in the cast.
            var dt = DateTime.FromFileTimeUtc((long)ft).ToLocalTime();
            return dt.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        }
        catch (ArgumentOutOfRangeException) { return ""; }
    }

    /// <summary>
    /// Only files show a time, because folder and link times are left blank.
    /// </summary>
    public string SrcTimeText => SrcKind == KindFile ? TimeText(SrcTime) : "";
    public string TgtTimeText => TgtKind == KindFile ? TimeText(TgtTime) : "";

    /// <summary>
    /// Null when there is nothing to say, so the table shows no tooltip at
    /// all rather than an empty one.
    /// </summary>
    public string? ToolTipOrNull => ToolTip.Length > 0 ? ToolTip : null;

    /// <summary>What a row reads as when the table offers it to a screen reader.</summary>
    public string Spoken => IsUp ? "Up one folder" :
        ToolTip.Length > 0 ? Name + ", " + ToolTip :
            FolderDiffers ? Name + ", " + SrcSizeText : Name + ", same";
    /// <summary>
    /// The screen reader text is also what the row turns into as a string.
    /// </summary>
    public override string ToString() => Spoken;

    /// <summary>
    /// Different and Unreadable rows prefer the core's note and fall back to a fixed phrase.
    /// </summary>
    public string ToolTip => State switch
    {
        SourceOnly => "Only in the Source",
        TargetOnly => "Only in the Target",
        Different => string.IsNullOrEmpty(Note) ? "Different" : Note,
        Unreadable => string.IsNullOrEmpty(Note) ? "Could not be read" : Note,
        _ => "",
    };
}

/// <summary>
/// The UI picks a theme colour by name through dynamic resources, so a light
/// or dark switch re-paints without the view model knowing anything about
/// brushes at all.
/// </summary>
internal static class Theme
{
    public const string Primary = "TextFillColorPrimaryBrush";
    public const string Normal = "TextFillColorSecondaryBrush";
    public const string Good = "SystemFillColorSuccessBrush";
    public const string Warn = "SystemFillColorCautionBrush";
    public const string Bad = "SystemFillColorCriticalBrush";
    public const string Blue = "SynchBlueBrush";

    /// <summary>
    /// This binds to a resource by key rather than setting a brush, so the colour follows a theme
    /// change, and it returns the element so the calls can chain.
    /// </summary>
    public static T Fg<T>(this T element, string key) where T : FrameworkElement
    {
        element.SetResourceReference(TextElement.ForegroundProperty, key);
        return element;
    }
}
