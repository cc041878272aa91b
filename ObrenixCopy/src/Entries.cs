/*
 * Row models for the WPF lists: local folder entries, remote entries, pinned remotes with their
 * items, and machines. Each model turns raw fields into display text. Sizes go through
 * MainWindow.FormatBytes, directories show no size, and dates use the culture's short "g" format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Obrenix.Copy;

/// <summary>An entry of the local folder.</summary>
public sealed class LocalEntry
{
    public string Name { get; init; } = "";
    public bool IsDir { get; init; }
    public long Size { get; init; }
    public DateTime Modified { get; init; }
    public string FullPath { get; init; } = "";
 
    public string Display => IsDir ? "📁 " + Name : Name;
    public string SizeText => IsDir ? "" : MainWindow.FormatBytes((ulong)Size);
    /// <summary>
    /// DateTime.MinValue marks an unknown time and shows as blank.
    /// </summary>
    public string DateText => Modified == DateTime.MinValue ? "" : Modified.ToString("g");
}

public sealed class RemoteEntry
{
    public string Name { get; init; } = "";
    public bool IsDir { get; init; }
    public ulong Size { get; init; }
    public ulong MTime { get; init; }
    public bool Write { get; init; }

    public string Display => IsDir ? "📁 " + Name : Name;
    public string SizeText => IsDir ? "" : MainWindow.FormatBytes(Size);
    public string DateText
    {
        get
        {
            // MTime is read as a Windows FILETIME, and zero means unknown. A value above
            // long.MaxValue turns negative in the cast, so FromFileTime throws and the cell stays
            // blank.
            try { return MTime == 0 ? "" : DateTime.FromFileTime((long)MTime).ToString("g"); }
            catch { return ""; }
        }
    }
    public string AccessText => Write ? "read-write" : "read-only";
}

/// <summary>A pinned remote and its items.</summary>
public sealed class PinView
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public List<ItemView> Items { get; init; } = new();
}

public sealed class ItemView
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public bool Dir { get; init; }
    public bool Write { get; set; }
    /// <summary>
    /// Write only matters for directories; a file item is always shown as read-only.
    /// </summary>
    public string AccessText => Dir ? (Write ? "read-write" : "read-only") : "read-only (file)";
}

public sealed class MachineView
{
    public string Name { get; init; } = "";
    public string Address { get; init; } = "";
    public string Version { get; init; } = "";
    public int CopyPort { get; init; }
    /// <summary>
    /// A Version of exactly "remembered" is shown as a tag next to the address instead of a version
    /// number.
    /// </summary>
    public override string ToString()
        => Version == "remembered" ? $"{Name}  ({Address}, remembered)" : $"{Name}  ({Address})";
}
