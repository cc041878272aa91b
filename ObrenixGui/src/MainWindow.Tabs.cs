using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Obrenix.Gui;

/// <summary>The MCP tab, the update check, and the Compress and Backup tabs' choices.</summary>
public partial class MainWindow : Window
{
    /// <summary>Asks each broker port on this machine for its status and shows one line per connected client.</summary>
    private async void RefreshMcpStatus()
    {
        // This method is async void and may be triggered while a poll is still waiting on the
        // ports; the flag keeps a second poll from writing the same text boxes.
        if (_mcpPolling) return;  // never overlap two polls
        _mcpPolling = true;
        try
        {
            var found = new List<JsonDocument>();
            foreach (var doc in await Task.WhenAll(McpStatusPorts.Select(async port =>
                {
                    try
                    {
                        using var client = new TcpClient();
                        var connect = client.ConnectAsync(System.Net.IPAddress.Loopback, port);
                        // The port gets 300 ms to accept. A closed port or a slow listener yields
                        // null for it instead of holding up the other ports awaited alongside it.
                        if (await Task.WhenAny(connect, Task.Delay(300)) != connect || !client.Connected) return null;
                        using var ns = client.GetStream();
                        ns.ReadTimeout = 1500;
                        // The answer to this line is the broker's status JSON.
                        var line = Encoding.UTF8.GetBytes("status\n");
                        await ns.WriteAsync(line);
                        using var reader = new StreamReader(ns, Encoding.UTF8);
                        // ReadTimeout does not apply to async reads, so WaitAsync is the limit
                        // that actually stops a listener that accepts the connection and never
                        // answers.
                        var rb = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(2));
                        return rb is null ? null : JsonDocument.Parse(rb);
                    }
                    catch { return null; }    // not an obrenix server
                })))
            {
                // Only an object carrying both "pid" and "calls" is treated as a broker status;
                // any other JSON reply is disposed here so that no document leaks.
                if (doc is not null && doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("pid", out _) && doc.RootElement.TryGetProperty("calls", out _))
                    found.Add(doc);
                else doc?.Dispose();
            }

            if (found.Count == 0)
            {
                McpStatusText.Text = "MCP server: no client connected";
                McpDetailText.Text = File.Exists(McpExe)
                    ? "Waiting for an assistant to start it. Once Claude Code or Claude Desktop uses an obrenix tool, its name, connection time and calls appear here."
                    : "";
                McpCalls.Text = "";
                return;
            }

            var lines = new List<string>();
            var calls = new List<string>();
            foreach (var doc in found)
            {
                var e = doc.RootElement;
                var client = e.TryGetProperty("client", out var cv) ? (cv.GetString() ?? "").Trim() : "";
                var state = e.TryGetProperty("state", out var sv) ? (sv.GetString() ?? "") : "";
                // Who started this particular server. A client that is not the
                // process that launched it still looks exactly like one that is,
                // apart from this line.
                var startedBy = e.TryGetProperty("parent_pid", out var pv) && pv.ValueKind == JsonValueKind.Number && pv.GetInt32() > 0
                    ? ", started by " + (e.TryGetProperty("parent_name", out var pn) && (pn.GetString() ?? "").Length > 0 ? pn.GetString() : "process") + " " + pv.GetInt32()
                    : "";
                // "pid", "connected_at" and "calls" are read with GetProperty, so a status that
                // has "pid" and "calls" but lacks "connected_at" throws out of this method, not
                // just for that one line.
                lines.Add($"{(client.Length > 0 ? client : "a client")} (process {e.GetProperty("pid").GetInt32()}{startedBy}, {state} since {e.GetProperty("connected_at").GetString()}): " +
                          $"{e.GetProperty("calls").GetInt32()} tool call(s)" +
                          (e.TryGetProperty("last_tool", out var lt) && (lt.GetString() ?? "").Length > 0 ? ", last " + lt.GetString() : ""));
                if (e.TryGetProperty("recent", out var recent))
                    foreach (var re in recent.EnumerateArray())
                        calls.Add((found.Count > 1 ? $"[{e.GetProperty("pid").GetInt32()}] " : "") + re.GetString());
                // Each document is disposed once its values have been copied into strings; nothing
                // may read "e" after this.
                doc.Dispose();
            }
            McpStatusText.Text = found.Count == 1 ? "MCP server: connected" : $"MCP server: {found.Count} connected";
            McpDetailText.Text = string.Join("\n", lines) + "\nUsing " + McpExe;
            // The recent calls are listed in reverse order, so the last entry of each "recent"
            // array comes first.
            McpCalls.Text = calls.Count == 0 ? "(no tool calls yet)" : string.Join(Environment.NewLine, calls.AsEnumerable().Reverse());
        }
        finally { _mcpPolling = false; }
    }

    /// <summary>The master MCP server (mcp\obrenix-mcp.exe), which hosts the broker by itself.</summary>
    static string McpMasterExe => System.IO.Path.Combine(AppContext.BaseDirectory, "mcp", "obrenix-mcp.exe");

    void RunMcpTool(string arg)
    {
        // --install-user / --uninstall-user are the master server's subcommands
        // (they also start the broker at sign-in); the legacy --register / --unregister
        // live in the thin client and only write the assistant config files.
        string exe = (arg is "--install-user" or "--uninstall-user") && File.Exists(McpMasterExe) ? McpMasterExe : McpExe;
        if (!File.Exists(exe)) { Append("The MCP server is not installed (re-run the installer and tick the MCP component)."); return; }
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, arg) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Standard output is read to the end before waiting, so a child that fills the pipe
            // cannot block while this thread waits for it to exit.
            var outText = p.StandardOutput.ReadToEnd();
            // The exit wait is capped at 60 s, but ReadToEnd above already returns only when the
            // child closes its output.
            p.WaitForExit(60000);
            foreach (var line in outText.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Append("MCP: " + line.Trim());
        }
        catch (Exception ex) { Append("MCP: " + ex.Message); }
    }

    /// <summary>
    /// Where each assistant is configured to find this server, and whether the
    /// file it names still exists. A stale copy left over from an earlier
    /// install answered "already registered", which was true and useless.
    /// </summary>
    static string DescribeMcpRegistration()
    {
        var found = new List<string>();
        void Look(JsonElement servers, string where)
        {
            if (servers.ValueKind != JsonValueKind.Object || !servers.TryGetProperty("obrenix", out var entry)
                || !entry.TryGetProperty("command", out var cmd)) return;
            var path = cmd.GetString() ?? "";
            // The path is checked on disk, so an entry whose file is gone is flagged rather than
            // reported as a working registration.
            found.Add($"{where}: {path}{(File.Exists(path) ? "" : "   <- STALE, that file no longer exists; press Install for me and register")}");
        }
        try
        {
            var cc = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json");
            if (File.Exists(cc))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cc));
                var root = doc.RootElement;
                if (root.TryGetProperty("mcpServers", out var global)) Look(global, "Claude Code (user scope)");
                // Claude Code may also keep a per-project "obrenix" entry; each one is listed under
                // its project name.
                if (root.TryGetProperty("projects", out var projects) && projects.ValueKind == JsonValueKind.Object)
                    foreach (var p in projects.EnumerateObject())
                        if (p.Value.TryGetProperty("mcpServers", out var local)) Look(local, $"Claude Code (project {p.Name})");
            }
            var desktop = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");
            if (File.Exists(desktop))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(desktop));
                if (doc.RootElement.TryGetProperty("mcpServers", out var list) && list.TryGetProperty("obrenix", out var entry)
                    && entry.TryGetProperty("command", out var cmd))
                {
                    var path = cmd.GetString() ?? "";
                    found.Add($"Claude Desktop: {path}{(File.Exists(path) ? "" : "   <- STALE, that file no longer exists; press Install for me and register")}");
                }
            }
        }
        catch (Exception ex) { found.Add("Registrations not read: " + ex.Message); }
        return found.Count == 0
            ? "Not registered with Claude Code or Claude Desktop on this account."
            : string.Join(Environment.NewLine, found);
    }

    void McpRegister_Click(object sender, RoutedEventArgs e)
    {
        RunMcpTool(File.Exists(McpMasterExe) ? "--install-user" : "--register");
        // The result text is re-read from the config files after the tool has run.
        McpRegistrationText.Text = DescribeMcpRegistration();   // say where it now points, not just that something was done
        RefreshMcpStatus();                     // the broker has to appear for the next assistant to find it
    }

    void McpUnregister_Click(object sender, RoutedEventArgs e)
    {
        RunMcpTool(File.Exists(McpMasterExe) ? "--uninstall-user" : "--unregister");
        McpRegistrationText.Text = DescribeMcpRegistration();
        RefreshMcpStatus();
    }

    void McpCopy_Click(object sender, RoutedEventArgs e)
    {
        var snippet = "{\n  \"mcpServers\": {\n    \"obrenix\": { \"command\": " +
                      JsonSerializer.Serialize(McpExe) + ", \"args\": [] }\n  }\n}";
        try { Clipboard.SetText(snippet); Append("MCP: config snippet copied to the clipboard."); }
        catch (Exception ex) { Append("MCP: " + ex.Message); }
    }

    /// <summary>
    /// Every link this program offers points at the project's own site and
    /// nowhere else: the update check fetches its answer from there, so the
    /// address it shows has to be on that same site, or a hijacked feed could
    /// put any page in front of the user.
    /// </summary>
    static bool IsOurSite(Uri u) => u.Scheme == Uri.UriSchemeHttps
                                  && u.Host.Equals("archiver.example", StringComparison.OrdinalIgnoreCase);

    void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Every other address is dropped silently; Handled is still set so WPF does not navigate
        // on its own.
        if (IsOurSite(e.Uri))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>
    /// Asks the site whether a version newer than this one exists. One plain
    /// request and a line read; nothing here runs on a schedule or writes
    /// anywhere.
    /// </summary>
    async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatus.Text = "Asking archiver.example...";
        UpdateLinkText.Visibility = Visibility.Collapsed;
        try
        {
            // An assembly with no version counts as 0.0, so any parsable feed version compares as
            // newer.
            var installed = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(UpdateFeed));
            var root = doc.RootElement;
            var version = root.GetProperty("version").GetString() ?? "";
            // A missing "version" property throws from GetProperty instead, and both cases end in
            // the catch below.
            if (!Version.TryParse(version, out var newest)) throw new FormatException("the feed has no readable version");
            // Three parts, the way the site counts them: the build number never
            // reaches the feed, so it is left out of both sides of the comparison.
            int c = new Version(installed.Major, installed.Minor, Math.Max(0, installed.Build))
                        .CompareTo(new Version(newest.Major, newest.Minor, Math.Max(0, newest.Build)));
            var notes = root.TryGetProperty("notes", out var nv) && nv.ValueKind == JsonValueKind.String ? nv.GetString() ?? "" : "";
            var download = root.TryGetProperty("download", out var dv) && dv.ValueKind == JsonValueKind.String ? dv.GetString() ?? "" : "";
            UpdateNotes.Text = notes;
            if (c < 0)
            {
                UpdateStatus.Text = $"Version {version} is available (you have {installed.ToString(3)}).";
                // The download address is shown only when it parses as absolute and passes
                // IsOurSite; otherwise the notice appears with no link.
                if (Uri.TryCreate(download, UriKind.Absolute, out var page) && IsOurSite(page))
                {
                    UpdateLink.NavigateUri = page;
                    UpdateLinkText.Visibility = Visibility.Visible;
                }
            }
            else UpdateStatus.Text = $"You have the latest version ({installed.ToString(3)}).";
        }
        catch (Exception ex)
        {
            UpdateStatus.Text = "Could not check: " + ex.Message + " Use the download page link to look manually.";
        }
        finally { CheckUpdatesButton.IsEnabled = true; }
    }

    void UpdateTitle()
    {
        var path = ArchiveOut?.Text?.Trim() ?? "";
        Title = path.Length == 0 ? "OBRENIX: Version " + AppVersion()
                                 : $"OBRENIX: Version {AppVersion()} [{path}]";
    }

    // The output name's extension picks the format (one source of truth).
    void ArchiveOut_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateTitle();
        if (_syncingFormat || FormatBox is null) return;
        // Setting SelectedIndex raises FormatBox_SelectionChanged, which would rewrite this text
        // and fire this handler again; the flag breaks that loop in both directions.
        _syncingFormat = true;
        var p = ArchiveOut.Text.Trim();
        var fromExt = Native.TarFormatFromName(p);
        // The extension decides the index: .zip 1, .7z 2, .exe 3, tar.xz 5 and any other tar
        // format 4, else 0 (.obrenix). The order matters, because the zip, 7z
        // and exe checks are made before the tar code is consulted.
        FormatBox.SelectedIndex = IsZipPath(p) ? 1 : Is7zPath(p) ? 2 : IsSfxPath(p) ? 3 : fromExt == Native.FormatTarXz ? 5 : fromExt == Native.FormatTarGz ? 4 : fromExt != 0 ? 4 : 0;
        _syncingFormat = false;
    }

    static bool IsZipPath(string path) =>
        System.IO.Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    static bool Is7zPath(string path) =>
        System.IO.Path.GetExtension(path).Equals(".7z", StringComparison.OrdinalIgnoreCase);

    static bool IsSfxPath(string path) =>
        System.IO.Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase);

    void FormatBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingFormat || ArchiveOut is null) return;
        var p = ArchiveOut.Text.Trim();
        if (p.Length == 0) return;
        var ext = System.IO.Path.GetExtension(p);

        // Strip a .obrenix / .zip / .7z / .exe / .tar.gz / .tar.xz so the new selection wins.
        if (Native.TarFormatFromName(p) != 0)
            p = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(p) ?? "", Native.ArchiveStem(p));
        else if (ext.Equals(".obrenix", StringComparison.OrdinalIgnoreCase)
              || ext.Equals(".zip", StringComparison.OrdinalIgnoreCase)
              || ext.Equals(".7z",  StringComparison.OrdinalIgnoreCase)
              || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            p = p[..^ext.Length];

        // Writing ArchiveOut.Text raises ArchiveOut_TextChanged, which would otherwise map the new
        // extension back onto the selection just made.
        _syncingFormat = true;
        // The indices here mirror the ones in ArchiveOut_TextChanged: picking 4 on "c:\a\b.obrenix"
        // gives "c:\a\b.tar.gz", which maps back to 4 there.
        ArchiveOut.Text = p + FormatBox.SelectedIndex switch { 1 => ".zip", 2 => ".7z", 3 => ".exe", 4 => ".tar.gz", 5 => ".tar.xz", _ => ".obrenix" };
        _syncingFormat = false;
    }

    void OpenArchiveFolder_Click(object sender, RoutedEventArgs e)
    {
        var archivePath = ArchiveOut.Text.Trim();
        // An archive name that has not been typed names no folder to open.
        var dir = archivePath.Length == 0 ? null : System.IO.Path.GetDirectoryName(archivePath);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            Append("Choose an output path in an existing folder first.");
            return;
        }
        // A trailing backslash before a closing quote escapes that quote, and
        // explorer.exe then treats the rest of the line as a second path.
        var target = dir.EndsWith('\\') ? dir + "." : dir;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + target + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) { Append("Cannot open the folder: " + ex.Message); }
    }

    void BrowseArchiveOut_Click(object sender, RoutedEventArgs e)
    {
        var current = ArchiveOut.Text.Trim();
        var tarFormat = Native.TarFormatFromName(current);
        var dlg = new SaveFileDialog
        {
            Filter = "OBRENIX archive (*.obrenix)|*.obrenix|Zip, opens anywhere (*.zip)|*.zip" +
                     "|7z, for 7-Zip (*.7z)|*.7z|Self-extracting program (*.exe)|*.exe" +
                     "|tar.gz, for Linux and macOS (*.tar.gz)|*.tar.gz|tar.xz, smaller (*.tar.xz)|*.tar.xz",
            FileName = ArchiveOut.Text,
            FilterIndex = IsZipPath(current) ? 2 : Is7zPath(current) ? 3 : IsSfxPath(current) ? 4 : tarFormat == Native.FormatTarXz ? 6 : tarFormat != 0 ? 5 : 1,
        };
        if (dlg.ShowDialog(this) == true) ArchiveOut.Text = dlg.FileName;
    }

    async void Compress_Click(object sender, RoutedEventArgs e)
    {
        // Reset before each manual compress run.
        _keepCompressOutDir = false;
        await CompressAsync();
    }

    /// <summary>
    /// The settings the screen has, as the core's options. When the profile is
    /// on, level, threads and chunk sizes come from the profile, measured for
    /// the destination's disk; the screen's own boxes for them are ignored then.
    /// </summary>
    async Task<Native.Options> BuildOptionsAsync(string archive)
    {
        Native.mc_default_options(out var opt);
        var chunk = int.Parse((string)((ComboBoxItem)ChunkBox.SelectedItem).Tag);
        if (UseProfileBox.IsChecked == true)
        {
            // A destination drive not measured before is benchmarked first, which
            // takes a while. So the screen busies itself for the choice, the same
            // state a compress run puts it in, and only when no run is already
            // holding it.
            bool wasBusy = _busy;
            if (!wasBusy) SetBusy(true);
            Append("Choosing settings from the profile (a new destination drive is measured first)...");
            (bool ok, Native.Options p, string ctx) picked;
            try
            {
                picked = await Task.Run(() =>
                {
                    var sb = new System.Text.StringBuilder(1024);
                    // The core writes its description of the chosen settings into the buffer; the
                    // capacity passed bounds what it may write.
                    bool ok = Native.mc_profile_options_for(archive, out var p, sb, sb.Capacity) == 0;
                    return (ok, p, sb.ToString());
                });
            }
            finally { if (!wasBusy) SetBusy(false); }
            var (ok, p, ctx) = picked;
            // If the profile fails, the level, thread and chunk values stay at the core defaults
            // instead of coming from the screen's boxes.
            if (ok) opt = p; // keeps the defaults if the profile failed
            Append("Profile: " + ctx);
        }
        else
        {
            opt.Level = (int)LevelSlider.Value;
            // An unreadable or negative thread count becomes 0.
            opt.Threads = int.TryParse(ThreadsBox.Text, out var t) ? Math.Max(0, t) : 0;
            opt.MinChunk = 8 * 1024;
            opt.AvgChunk = chunk * 1024;
            // For a chunk of 64 the maximum is 256 KB, and for 128 it is 512 KB: it is four times
            // the average, but never below 256 KB.
            opt.MaxChunk = Math.Max(256, chunk * 4) * 1024;
        }
        opt.UseGpu     = GpuBox.IsChecked == true ? 1 : 0;   // always manual, never profile
        opt.Dedupe     = DedupeBox.IsChecked == true ? 1 : 0;
        opt.GpuCodec   = GpuCodecBox.IsChecked == true ? 1 : 0;
        opt.GpuOnly    = GpuOnlyBox.IsChecked == true ? 1 : 0;
        opt.SkipUnreadable = SkipLockedBox.IsChecked == true ? 1 : 0;
        return opt;
    }

    /// <summary>Keep the packing tab's and the backup mode's skip-locked switches in step.</summary>
    void SkipLocked_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingSkipLocked || SkipLockedBox is null || BackupSkipLockedBox is null) return;
        _syncingSkipLocked = true;
        // Both boxes are set from the one that changed, and the flag stops their own Changed
        // events from re-entering this handler.
        SkipLockedBox.IsChecked = BackupSkipLockedBox.IsChecked = ((CheckBox)sender).IsChecked ?? false;
        _syncingSkipLocked = false;
    }

    void Resilient_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingResilient || ResilientBox is null || BackupResilientBox is null) return;
        _syncingResilient = true;
        bool onAndChecked = ((CheckBox)sender).IsChecked ?? false;
        ResilientBox.IsChecked = BackupResilientBox.IsChecked = onAndChecked;
        _syncingResilient = false;
        // The core setting is applied after the flag is cleared and only once per change, because
        // the re-entrant calls returned early.
        try { Native.mc_set_resilient(onAndChecked ? 1 : 0); } catch (Exception ex) { Append("Resilient archives not set: " + ex.Message); }
    }

    void BrowseBackupTarget_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Target folder for the backup archives" };
        if (!string.IsNullOrWhiteSpace(BackupTarget.Text) && Directory.Exists(BackupTarget.Text))
            dlg.InitialDirectory = BackupTarget.Text;
        if (dlg.ShowDialog(this) == true) BackupTarget.Text = dlg.FolderName;
    }

    /// <summary>Fill the source list, keeping it a list of folders: each one an entry and a unit of work.</summary>
    void AddBackupFolders(IEnumerable<string> paths)
    {
        foreach (var raw in paths)
        {
            // Trailing separators are removed first, so GetFileName returns the leaf name rather
            // than an empty string.
            var p = raw.TrimEnd('\\', '/');
            if (!Directory.Exists(p)) { Append("Skipped (not a folder): " + raw); continue; }
            var leaf = Path.GetFileName(p);
            // A drive root still has an empty leaf after trimming, so there is no folder name to
            // name its archive after.
            if (leaf.Length == 0) { Append("Skipped: a drive root cannot be backed up as a folder (" + raw + "); add its folders instead."); continue; }
            // A folder is refused if its exact path, ignoring case, or just its leaf name is
            // already listed, because the archive is named after the leaf.
            if (BackupFolders.Items.Cast<string>().Any(x =>
                    string.Equals(x, p, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileName(x), leaf, StringComparison.OrdinalIgnoreCase)))
            { Append("Not added: a folder called '" + leaf + "' is already in the list (archives are named after the folder, so names must be unique)."); continue; }
            BackupFolders.Items.Add(p);
        }
    }

    void AddBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Add folders to back up", Multiselect = true };
        if (dlg.ShowDialog(this) == true) AddBackupFolders(dlg.FolderNames);
    }

    void BackupFolders_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped) AddBackupFolders(dropped);
    }

    void RemoveBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing items while enumerating SelectedItems
        // would change it mid-loop.
        foreach (var item in BackupFolders.SelectedItems.Cast<object>().ToList())
            BackupFolders.Items.Remove(item);
    }

    void ClearBackupFolders_Click(object sender, RoutedEventArgs e) => BackupFolders.Items.Clear();

    async void Backup_Click(object sender, RoutedEventArgs e) => await BackupAsync();
}
