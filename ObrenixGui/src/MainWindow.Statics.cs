using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Obrenix.Gui;

/// <summary>The static state the partial files share, and a folder node of an archive listing.</summary>
public partial class MainWindow : Window
{
    // Every port a host server could be on: the default, or a consecutive one per instance.
    static readonly int[] McpStatusPorts = Enumerable.Range(48619, 10).Concat(Enumerable.Range(48640, 20)).ToArray();

    // One shared client, with a hard deadline on every request.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // Signature of the last successful explorer listing.
    static volatile string _lastExtractSignature = "";

    // Reports the command a Claude Code configuration registers for this tool, flagging it when that file is gone.
    static void ReportClaudeCodeCommand(JsonElement servers, string where, List<string> lines)
    {
        // Returns silently unless servers is an object holding an "obrenix" entry with a "command"
        // property, so a missing or differently named entry adds no line.
        if (servers.ValueKind != JsonValueKind.Object ||
            !servers.TryGetProperty("obrenix", out var obrenix) || !obrenix.TryGetProperty("command", out var cmd))
            return;
        // A null command becomes empty, which File.Exists reports false, so it is flagged stale.
        var command = cmd.GetString() ?? "";
        lines.Add($"Claude Code {where}: {command}{(File.Exists(command) ? "" : "   <- STALE, that file no longer exists; press Install for me and register")}");
    }

    // A folder of an archive listing: its size and file count, its subfolders and its own files.
    public sealed class ArchiveNode
    {
        public string Name = "";
        public string Prefix = "";
        public ArchiveNode? Parent;
        /// <summary>
        /// Size is unsigned 64-bit, so sums of large files do not go negative.
        /// </summary>
        public ulong Size;
        public int Count;
        /// <summary>
        /// Subfolder names compare case-insensitively, so "Docs" and "docs" share one node, and
        /// enumeration is in sorted order.
        /// </summary>
        public readonly SortedDictionary<string, ArchiveNode> Children =
            new(StringComparer.OrdinalIgnoreCase);
        public readonly List<ArchiveRow> Files = new();
    }
}
