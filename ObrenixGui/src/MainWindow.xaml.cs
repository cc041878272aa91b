using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Obrenix.Gui;

public partial class MainWindow : Window
{
    private const int Activated = 2;

    private void RefreshLicense()
    {
        // The capacities are passed to the core as buffer sizes. A message longer than 1023
        // characters, or a machine id longer than 63, would not fit.
        var mid = new StringBuilder(64);
        var msg = new StringBuilder(1024);
        _licenseState = Native.mc_license_status(mid, mid.Capacity, msg, msg.Capacity);
        _machineId = mid.ToString();
        LicenseText.Text = msg.ToString();
        bool blocked = _licenseState >= Activated;
        Theme.Fg(LicenseText, blocked ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        LicenseButton.FontWeight = blocked ? FontWeights.Bold : FontWeights.Normal;
        // Re-applies the button states while idle, so a blocked licence is reflected at once.
        // During a running job the buttons are left alone.
        if (blocked && !_busy) SetBusy(false);
        RefreshPremium();
    }
    private void RefreshPremium()
    {
        var msg = new StringBuilder(1024);
        _premiumState = Native.mc_premium_status(msg, msg.Capacity, out _);
        _premiumText = msg.ToString();
        // Shown on the MCP status line too.
        bool show = _premiumState == Activated;
        foreach (var (banner, text) in new[] { (McpPremiumBanner, McpPremiumText) })
        {
            // Premium state 1 hides the banner, and any other state shows it. This is a different
            // test from the highlight below, which applies at state 2 only.
            banner.Visibility = _premiumState == 1 ? Visibility.Collapsed : Visibility.Visible;
            text.Text = _premiumText;
            Theme.Fg(text, show ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
            text.FontWeight = show ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>The premium gate before an action starts. True when it may start.</summary>
    private bool PremiumAllows()
    {
        RefreshPremium();
        // Only premium state 2 stops an action; every other state lets it start.
        if (_premiumState != Activated) return true;
        Append(_premiumText);
        License_Click(this, new()); // the licence page: where the user enters the key
        // Re-read after License_Click, which calls RefreshLicense and so RefreshPremium. If
        // _premiumState is no longer 2, the action goes ahead.
        return _premiumState != Activated;
    }

    /// <summary>Before an action: the licence gate. State 4 still allows actions that do not
    /// compress. True when the action may run.</summary>
    private bool LicenseAllows(bool needsPro = false)
    {
        // Installed key states 2 and up block actions. State 4 is the one exception: it still lets
        // a non-compressing action run. So extraction and testing pass at 4, but compression needs
        // a state below 2.
        bool allowed() => _licenseState < Activated || (!needsPro && _licenseState == 4);
        if (allowed()) return true;
        Append("Blocked: " + LicenseText.Text);
        License_Click(this, new()); // show why and where to enter a key
        // Re-evaluated after the licence page has been shown, because showing it refreshes
        // _licenseState. An installed key can therefore let the action go ahead in the same call.
        return allowed();
    }

    /// <summary>Built on first use: it reads its state from this window and installs keys
    /// through the core.</summary>
    private void CreateLicensePanel()
    {
        // The panel is built once and reused. Its state delegate reads the window's current fields
        // on every call.
        if (_licensePanel is not null) return;
        _licensePanel = new LicensePanel(
            () => new LicensePanel.State(_licenseState, LicenseText.Text, _machineId,
                                          _premiumState, _premiumText),
            key =>
            {
                // A non-zero result from the core is a failure, and the core's last error becomes
                // the message shown. A null return means the key was installed.
                if (Native.mc_license_install(key) != 0) return Native.LastError();
                RefreshLicense();
                return null;
            },
            Append,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OBRENIX", "licence-buyer.json"));
        LicenseTab.Content = _licensePanel;
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        RefreshLicense();
        CreateLicensePanel();
        _licensePanel!.Refresh();
        Tabs.SelectedItem = LicenseTab;
    }

    /// <summary>Right-click integration: OBRENIX.exe /c files… or OBRENIX.exe /x archive.
    /// Everything a context-menu item needs, without clicking through the window.</summary>
    private async Task HandleCommandLine(string[] args)
    {
        if (args.Length == 0) return;
        var verb = args[0].ToLowerInvariant();

        if ((verb is "/backup" or "-backup") && args.Length >= 3)
        {
            BackupTarget.Text = args[1];
            AddBackupFolders(args.Skip(2));
            SelectTab("Backup");
            return;
        }
        if (verb is "/backupfrom" or "-backupfrom")
        {
            // The Explorer entry: the selection becomes the backup sources.
            BackupFolders.Items.Clear();
            AddBackupFolders(ShellPaths(args));
            SelectTab("Backup");
            return;
        }
        if (verb is "/c" or "-c" or "/cw" or "-cw" or "/czip" or "/ctgz" or "-czip" or "-ctgz"
            or "/c7z" or "-c7z")
        {
            var paths = ShellPaths(args).Where(p => File.Exists(p) || Directory.Exists(p)).ToArray();
            if (paths.Length == 0) return;
            Inputs.Items.Clear();
            ArchiveOut.Text = "";
            AddInputs(paths);
            SelectTab("Compress");
            if (verb is "/cw" or "-cw")
            {
                // Choose where to save: pre-filled, then Save As.
                var dlg = new SaveFileDialog { Filter = "OBRENIX archive (*.obrenix)|*.obrenix", Title = "Where to save the OBRENIX archive", InitialDirectory = Path.GetDirectoryName(ArchiveOut.Text) ?? "", FileName = Path.GetFileName(ArchiveOut.Text) };
                if (dlg.ShowDialog(this) != true) return;
                ArchiveOut.Text = dlg.FileName;
            }
            else
            {
                // The trailing backslash is trimmed so that a folder such as "C:\data\" is named
                // "data". Without it, GetFileName would return an empty string.
                var first = paths[0].TrimEnd('\\');
                var ext = verb is "/czip" or "-czip" ? ".zip" : verb is "/c7z" or "-c7z" ? ".7z" : verb is "/ctgz" or "-ctgz" ? ".tar.gz" : ".obrenix";
                ArchiveOut.Text = Path.Combine(Path.GetDirectoryName(first) ?? Environment.CurrentDirectory,
                                               Path.GetFileName(first) + ext);
                // The output directory chosen here is kept, so later input changes do not move the
                // archive.
                _keepCompressOutDir = true; // the chosen archive name stands across the folders
            }
            Append($"Shell: compress {paths.Length} item(s) to {ArchiveOut.Text}");
            await CompressAsync();
            return;
        }
        // A foreign archive (zip, 7z and friends): extract into a folder beside it, right
        // beside it, or to a chosen folder.
        if (args.Length == 2 && verb is "/x" or "/xhere" or "/xto" or "-x" or "-xhere" or "-xto"
            && File.Exists(args[1]) && Native.IsForeign(Native.mc_detect_format(args[1])))
        {
            var archive = args[1];
            var dir = Path.GetDirectoryName(archive) ?? "";
            var target = Path.Combine(dir, Native.ArchiveStem(archive));
            if (verb is "/xhere" or "-xhere") target = dir;
            else if (verb is "/xto" or "-xto")
            {
                var pick = new OpenFolderDialog { Title = $"Extract {Path.GetFileName(archive)} to", InitialDirectory = dir };
                if (pick.ShowDialog(this) != true) { Append("Extraction cancelled: no folder chosen."); return; }
                target = pick.FolderName;
            }
            await ExtractForeignAsync(archive, target);
            return;
        }
        // Extract or test a whole archive from the Extract tab.
        if (args.Length >= 2 && verb is "/x" or "/xhere" or "/t" or "-x" or "-xhere" or "-t"
            && File.Exists(args[1]))
        {
            var archive = args[1];
            ShowInBrowser(archive, true);
            if (verb is "/t" or "-t")
            {
                await VerifyAsync();
                return;
            }
            var dir = Path.GetDirectoryName(archive) ?? "";
            BrowserOutDir.Text = verb is "/xhere" or "-xhere"
                ? dir : Path.Combine(dir, Path.GetFileNameWithoutExtension(archive));
            await Extract([], "everything");
            return;
        }
        // Extract a selection, or ask where: /xsel archive list, /xto archive [list].
        if ((args.Length >= 3 && verb is "/xsel" or "-xsel"
            || args.Length >= 2 && verb is "/xto" or "-xto") && File.Exists(args[1]))
        {
            var archive = args[1];
            string[]? wanted = null;
            if (args.Length >= 3)
            {
                if (!IsShellList(args[2]))
                {
                    Fail("Extraction", "the list of entries must be one the Explorer extension wrote: " + args[2]);
                    return;
                }
                try
                {
                    wanted = File.ReadAllLines(args[2], Encoding.UTF8)
                                 .Select(l => l.Trim().Replace('\\', '/')).Where(l => l.Length > 0).ToArray();
                }
                catch (Exception x)
                {
                    Fail("Extraction", "cannot read the list of entries: " + x.Message);
                    return;
                }
                finally
                {
                    // The list file is deleted in every case: after a successful read, after a
                    // read error, and after parsing.
                    try { File.Delete(args[2]); } catch { }
                }
            }
            ShowInBrowser(archive, true);
            uint[] selection = [];
            if (wanted is not null)
            {
                if (!ReadArchive(archive, out var rows, out _, out var error))
                {
                    Fail("Extraction", error);
                    return;
                }
                // A wanted entry ending in '/' selects every row under that folder prefix; any
                // other entry must match a path exactly. For example, "docs/" picks "docs/a.txt"
                // and "docs/b/c.txt".
                selection = rows.Where(r => wanted.Any(w => w.EndsWith('/') ? r.Path.StartsWith(w, StringComparison.Ordinal) : r.Path == w))
                                .Select(r => (uint)r.Index).ToArray();
                // An explicit list that matches nothing stops here. Without this check, an empty
                // selection would be passed to Extract, which is the same call made for
                // "everything".
                if (selection.Length == 0)
                {
                    Fail("Extraction", "none of the selected entries are in the archive");
                    return;
                }
            }
            var adir = Path.GetDirectoryName(archive) ?? "";
            if (verb is "/xto" or "-xto")
            {
                // Ask for the destination right now.
                var pick = new OpenFolderDialog { Title = $"Extract {Path.GetFileName(archive)} to", InitialDirectory = adir };
                if (pick.ShowDialog(this) != true) { Append("Extraction cancelled: no folder chosen."); return; }
                BrowserOutDir.Text = pick.FolderName;
            }
            else
                BrowserOutDir.Text = Path.Combine(adir, Path.GetFileNameWithoutExtension(archive));
            await Extract(selection, wanted is null ? "everything" : selection.Length == 1 ? "1 file" : $"{selection.Length:N0} files");
            return;
        }
        // Convert right-click verbs: to OBRENIX, or from OBRENIX to another archive shape.
        if (args.Length >= 2 && verb is "/convert" or "-convert" && File.Exists(args[1]))
        {
            await ConvertToObrenixAsync(args[1]);
            return;
        }
        if (args.Length >= 2 && verb is "/tozip" or "-tozip" or "/totgz" or "-totgz" or "/totxz" or "-totxz"
            or "/to7z" or "-to7z" && File.Exists(args[1]))
        {
            var archive = args[1];
            // Every other verb in this branch is txz.
            var fmt = verb is "/tozip" or "-tozip" ? Native.FormatZip : verb is "/to7z" or "-to7z" ? Native.FormatSevenZ
                    : verb is "/totgz" or "-totgz" ? Native.FormatTarGz : Native.FormatTarXz;
            await ConvertFromObrenixAsync(archive, fmt);
            return;
        }
        // "Add to archive": the selected names come in a list file, optionally under a folder
        // path inside the archive (/add archive list [folder]); the list is deleted once read.
        if (args.Length >= 3 && verb is "/add" or "-add" && File.Exists(args[1]))
        {
            var archive = args[1];
            if (!IsShellList(args[2]))
            {
                Fail("Adding", "the list of files must be one the Explorer extension wrote: " + args[2]);
                return;
            }
            string[] paths;
            try
            {
                paths = File.ReadAllLines(args[2], Encoding.UTF8)
                            .Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
            }
            catch (Exception x)
            {
                Fail("Adding", "cannot read the list of files to add: " + x.Message);
                return;
            }
            finally
            {
                try { File.Delete(args[2]); } catch { }
            }
            // The folder is normalised to forward slashes with exactly one trailing '/'. For
            // example, "\a\b\" becomes "a/b/". An empty folder string means the archive root.
            var folder = args.Length >= 4 ? args[3].Replace('\\', '/').Trim('/') : "";
            if (folder.Length > 0) folder += "/";
            ShowInBrowser(archive, true);       // the Extract tab, inputs in place
            await AddToArchiveAsync(archive, paths, folder);
            return;
        }
        if (File.Exists(args[0])) ShowInBrowser(args[0], true); // double-clicked archive: put it there
    }

    /// <summary>Paths from the Explorer forms: files directly, or an @listfile written by the
    /// extension, which is read and then deleted.</summary>
    private static string[] ShellPaths(string[] args)
    {
        // Only the exact form "verb @listfile" is read as a list. Any other argument shape is
        // taken as plain paths, including an @ path that fails IsShellList. A list that cannot be
        // read yields no paths, and the file is deleted either way.
        if (args.Length == 2 && args[1].StartsWith('@') && IsShellList(args[1][1..]))
        {
            try { return File.ReadAllLines(args[1][1..], Encoding.UTF8).Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray(); }
            catch { return []; }
            finally { try { File.Delete(args[1][1..]); } catch { } }
        }
        return args.Skip(1).ToArray();
    }

    /// <summary>True for a .txt list file under the temp folder's OBRENIX\lists that is no reparse
    /// point: only such a file may steer the command line.</summary>
    private static bool IsShellList(string path)
    {
        try
        {
            // The trailing separator makes sure a sibling folder whose name merely starts with
            // "lists" is not accepted.
            var dir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "OBRENIX", "lists")) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            // Checking for a reparse point keeps a link inside the lists folder from pointing the
            // command line at a file elsewhere.
            return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                && full.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                && (File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0;
        }
        catch { return false; }
    }
    private void SelectTab(string header)
    {
        foreach (TabItem tab in Tabs.Items)
            if ((tab.Header as string)?.Trim() == header) { Tabs.SelectedItem = tab; return; }
    }

    public static string FormatBytes(ulong b)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = b;
        int u = 0;
        // The loop stops at TB. For example, 1536 bytes prints as "1.5 KB", while values under
        // 1024 print as the exact byte count.
        while (value >= 1024 && u < units.Length - 1) { value /= 1024; u++; }
        return u == 0 ? $"{b} B" : $"{value:0.0} {units[u]}";
    }

    private void Append(string line)
    {
        Log.AppendText(line + Environment.NewLine);
        Log.ScrollToEnd();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        CompressButton.IsEnabled = BackupButton.IsEnabled = !busy;
        ProfileTabRoot.IsEnabled = !busy;
        BrowserVerifyButton.IsEnabled = !busy && _browserArchive.Length > 0;
        UpdateBrowserButtons();
        CancelButton1.IsEnabled = CancelButton2.IsEnabled = busy;
        // Backup cancel is offered only while a backup is the job that is running.
        BackupCancelButton.IsEnabled = busy && _backupRunning;
        BackupTarget.IsEnabled = BackupBrowseButton.IsEnabled
            = BackupAddButton.IsEnabled = BackupRemoveButton.IsEnabled
            = BackupClearButton.IsEnabled = !busy;     // folders and target untouched mid-backup
        BackupFolders.AllowDrop = !busy;
        if (busy)
        {
            // Starting a job clears any earlier cancel and restarts the clock that MB/s is
            // measured against.
            _cancel = false;
            _started = DateTime.Now;
            Progress.Value = 0;
            ProgressText.Text = "";
            _progressLabel = "";
        }
    }

    /// <summary>The core's queue report: a command waits for its turn while others run first.
    /// Said plainly while waiting, and a sentence in the log when the turn comes,
    /// because a queued copy does not move and looks hung otherwise.</summary>
    private void OnQueueWait(string verb, string target, int place, string waitingFor,
                             double waitedSeconds, IntPtr user)
    {
        string name = Path.GetFileName(target.TrimEnd('\\', '/'));
        if (name.Length == 0) name = target;
        // The core may report from another thread, so every UI change is marshalled to the
        // dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            bool copy = verb is "Copying" or "Sending";
            if (place > 0)
            {
                string line = $"OBRENIX is busy: {verb.ToLowerInvariant()} {name} is number {place} "
                    + $"in the queue" + (waitingFor.Length > 0 ? ", waiting for " + waitingFor : "");
                if (copy)
                {
                    // A copy has no progress bar: its only feedback is this line,
                    // and an unexplained silent copy is what a freeze looks like.
                    CopyRow.Visibility = Visibility.Visible;
                    CopyText.Text = line;
                }
                else
                {
                    ProgressText.Text = line;
                }
                // Each target is logged once while it waits. A place of 0 removes it, so a later
                // wait for the same target is logged again.
                if (_queueLogged.Add(target))
                    Append($"Queued: {verb} {name} waits for its turn (OBRENIX FIFO Server).");
            }
            else
            {
                _queueLogged.Remove(target);
                if (waitedSeconds >= 1)
                    Append($"  {name}: waited {FormatDuration(waitedSeconds)} in the queue.");
                // The waiting line is replaced only if it is still what the label shows. This
                // avoids overwriting real progress that has already arrived.
                if (!copy && ProgressText.Text.StartsWith("OBRENIX is busy", StringComparison.Ordinal))
                    ProgressText.Text = _progressLabel + "starting...";
            }
        });
    }
    private Native.ProgressCallback MakeProgress() => (done, total, _) =>
    {
        // (0, 0) carries no progress: only the pause and cancel checks.
        if (done == 0 && total == 0)
        {
            // A (0, 0) call is a poll from the core. It blocks while paused, and the return value
            // tells the core what to do: 0 means cancel, 1 means go on.
            _pauseGate.Wait(); // wait as long as the user wishes while paused
            return _cancel ? 0 : 1;
        }
        var elapsed = (DateTime.Now - _started).TotalSeconds;
        // Bytes per elapsed second, shown in MiB. For example, 524288000 bytes after 10 s gives 50
        // MB/s.
        double mbps = elapsed > 0 ? done / elapsed / 1048576.0 : 0;
        Dispatcher.BeginInvoke(() =>
        {
            // The bar is assumed to run from 0 to 1000, giving 0.1% steps. When the total is 0 the
            // bar shows zero rather than dividing by zero.
            Progress.Value = total == 0 ? 0 : 1000.0 * done / total;
            ProgressText.Text = $"{_progressLabel}{FormatBytes(done)} / {FormatBytes(total)}   {mbps:0} MB/s";
        });
        // This runs on the core's calling thread, after the UI update has been posted, so a pause
        // holds the core here without freezing the window.
        _pauseGate.Wait(); // wait as long as the user wishes while paused
        return _cancel ? 0 : 1;
    };

    private void Finish(string summary)
    {
        Progress.Value = Progress.Maximum;
        ProgressText.Text = "Done";
        Append(summary);
    }

    private void Fail(string what, string error)
    {
        ProgressText.Text = "Failed";
        ReportError(what + " failed: " + error);
    }

    /// <summary>Every failure: on the screen and, when the core is up, in the core's error log.</summary>
    public void ReportError(string line)
    {
        Append(line);
        // Logging is best effort: the entry is already on the screen, and a core that is not
        // loaded must not turn reporting into a second failure.
        try { Native.mc_log_error("obrenix-gui", line); } catch { }
    }

    private void AddInputs(IEnumerable<string> paths)
    {
        foreach (var p in paths)
            if (!Inputs.Items.Contains(p)) Inputs.Items.Add(p);
        // The output name is filled in only when it is empty, so a name the user typed or one set
        // from the shell is kept.
        if (string.IsNullOrWhiteSpace(ArchiveOut.Text) && Inputs.Items.Count > 0)
        {
            var first = ((string)Inputs.Items[0]).TrimEnd('\\');
            // A chosen output folder wins; otherwise the first input's parent.
            var dir = _compressOutDir.Length > 0 && Directory.Exists(_compressOutDir)
                ? _compressOutDir
                : Path.GetDirectoryName(first) ?? Environment.CurrentDirectory;
            ArchiveOut.Text = Path.Combine(dir, Path.GetFileName(first) + ".obrenix");
        }
    }
    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = "Add files" };
        if (dlg.ShowDialog(this) == true) AddInputs(dlg.FileNames);
    }
    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Multiselect = true, Title = "Add folders" };
        if (dlg.ShowDialog(this) == true) AddInputs(dlg.FolderNames);
    }
    private void Inputs_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddInputs(paths);
    }
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Inputs.SelectedItems.Cast<object>().ToList()) Inputs.Items.Remove(item);
    }
    private void Clear_Click(object sender, RoutedEventArgs e) => Inputs.Items.Clear();

    /// <summary>Seconds as the rest of the log writes seconds: decimals below a minute,
    /// whole seconds above it.</summary>
    private static string FormatDuration(double seconds)
    {
        if (seconds < 60) return $"{seconds:0.0} s";
        var t = TimeSpan.FromSeconds(seconds);
        // Hours are counted from TotalHours, so a span longer than a day still shows, for example,
        // "25 h 0 min 0 s".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min {t.Seconds} s"
                                 : $"{t.Minutes} min {t.Seconds} s";
    }

    /// <summary>The application version in three parts, read from the assembly itself.</summary>
    private static string AppVersion()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "?" : v.ToString(3);
    }

    /// <summary>obrenix-mcp.exe, wherever this installation put it: under AppData or beside the GUI.</summary>
    private static string McpExe
    {
        get
        {
            var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                       "OBRENIX", "mcp", "obrenix-mcp.exe");
            // A copy under AppData takes precedence over one beside the executable.
            return File.Exists(roaming) ? roaming : Path.Combine(AppContext.BaseDirectory, "mcp", "obrenix-mcp.exe");
        }
    }

    private void InitMcpTab()
    {
        _mcpTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _mcpTimer.Tick += (_, _) => RefreshMcpStatus();
        _mcpTimer.Start();
        RefreshMcpStatus();
        McpRegistrationText.Text = DescribeMcpRegistration();
        McpTools.Text = File.Exists(McpExe)
            ? "obrenix_version, obrenix_activity, obrenix_compress, obrenix_extract, obrenix_verify, obrenix_list, obrenix_profile, "
              + "obrenix_peers, obrenix_send, obrenix_receive_start, obrenix_receive_status, obrenix_receive_stop, "
              + "obrenix_gpu, obrenix_license, obrenix_selftest, obrenix_cmp, obrenix_gentest, obrenix_bench\n\nServer: " + McpExe
            : "The MCP server is not installed. Run the OBRENIX installer again and tick "
              + "\"MCP server for AI assistants\".";
    }
}
