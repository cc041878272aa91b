/*
 * Row records for archive listings, set once through init-only properties, with computed text
 * properties that format sizes through MainWindow.FormatBytes and dates with the "g" pattern.
 * ExplorerRow holds either a folder node or a file row and reads all its texts from the one chosen
 * by IsFolder.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace Obrenix.Gui;

public sealed class ArchiveFileRow
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required ulong Size { get; init; }
    public required DateTime Modified { get; init; }
    public string SizeText => MainWindow.FormatBytes(Size);
    public string ModifiedText => Modified.ToString("g");
}

public sealed class ExplorerRow
{
    public required string Name { get; init; }
    public required bool IsFolder { get; init; }
    /// <summary>
    /// Node and File default to null, and each text reads only the one that matches IsFolder, so
    /// the other may stay unset.
    /// </summary>
    public MainWindow.ArchiveNode Node { get; init; } = null!;
    public ArchiveRow File { get; init; } = null!;
    /// <summary>
    /// A folder with Node.Count 1200 shows "1,200 files". A file "report.pdf" shows "PDF file",
    /// while a bare "." extension or no extension shows "File".
    /// </summary>
    public string Type => IsFolder
        ? (Node.Count == 1 ? "1 file" : $"{Node.Count:N0} files")
        : (Path.GetExtension(Name) is { Length: > 1 } extension ? extension[1..].ToUpperInvariant() + " file" : "File");
    public string SizeText => IsFolder ? MainWindow.FormatBytes(Node.Size) : MainWindow.FormatBytes(File.Size);
    public string StoredText => IsFolder ? "" : MainWindow.FormatBytes(File.Stored);
    /// <summary>
    /// Size 300 and Stored 100 show "3.00". Stored 0 shows a blank instead of dividing by zero.
    /// </summary>
    public string RatioText => IsFolder || File.Stored == 0 ? "" : $"{File.Size / (double)File.Stored:0.00}";
    /// <summary>
    /// DateTime.MinValue marks an unknown date and shows a blank.
    /// </summary>
    public string ModifiedText => IsFolder || File.Modified == DateTime.MinValue ? "" : File.Modified.ToString("g");
}

public sealed class ArchiveRow
{
    public required int Index { get; init; }
    public required string Path { get; init; }
    public required ulong Size { get; init; }
    public required ulong Stored { get; init; }
    public required ulong Chunks { get; init; }
    public required DateTime Modified { get; init; }
    public string SizeText => MainWindow.FormatBytes(Size);
    public string StoredText => MainWindow.FormatBytes(Stored);
    /// <summary>
    /// A zero Stored value shows "-" rather than a ratio.
    /// </summary>
    public string RatioText => Stored == 0 ? "-" : $"{Size / (double)Stored:0.00}";
}
