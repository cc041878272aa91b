/*
 * Drives the archive browser side of the main window: it extracts a selected folder, the selected
 * files or the whole archive, verifies an archive, adds files or folders into an open archive,
 * picks the signing key, and loads and saves window layout and paths as JSON. Extraction,
 * verification and adding follow one pattern: return if a job is busy or the license check
 * refuses, set busy and a progress label, make one progress callback, run the native call on a
 * worker thread, keep the callback alive until it returns, then clear busy and report through
 * Append, Fail or Finish. The shared _busy flag blocks new jobs, and _cancel is raised by
 * Cancel_Click and by closing the window while busy. An empty _browserArchive means no archive is
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Obrenix.Gui;

public partial class MainWindow
{
    // ---- Archives tab -------------------------------------------------------------------

    private static ScrollViewer FindScrollViewer(DependencyObject root)
    {
        // Depth-first search of the visual tree: each child is tested before its own subtree is
        // searched, so the first ScrollViewer met in that order is returned, or null when the
        // subtree holds none.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv) return sv;
            ScrollViewer found = FindScrollViewer(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Appends the file indices of this node's own files first, then recurses into each child in
    /// the order Children.Values yields them, so a folder's result covers its whole subtree.
    /// </summary>
    private static void CollectFiles(ArchiveNode node, System.Collections.Generic.List<uint> into)
    {
        foreach (ArchiveRow f in node.Files) into.Add((uint)f.Index);
        foreach (ArchiveNode child in node.Children.Values) CollectFiles(child, into);
    }

    private void BrowserExtractFolder_Click(object sender, RoutedEventArgs e)
    {
        // A folder highlighted in the file view counts as much as the tree: both are directories.
        ArchiveNode node = (BrowserGrid.SelectedItems.OfType<ExplorerRow>().FirstOrDefault(r => r.IsFolder))?.Node;
        // With no folder row highlighted in the grid, the node of the selected tree item is used
        // instead.
        node ??= (BrowserTree.SelectedItem as TreeViewItem)?.Tag as ArchiveNode;
        if (node == null) { Append("Select a folder in the tree or the file view first."); return; }
        // An empty prefix is the root; an empty index array is what RunExtract turns into a null
        // list, which is the whole-archive case.
        if (node.Prefix.Length == 0) { Extract(System.Array.Empty<uint>(), "the whole archive"); return; }
        var files = new System.Collections.Generic.List<uint>();
        CollectFiles(node, files);
        // The trailing slash is trimmed for display, so a prefix "docs/img/" with 1234 files reads
        // "folder docs/img (1,234 files)".
        Extract(files.ToArray(), $"folder {node.Prefix.TrimEnd('/')} ({files.Count:N0} files)");
    }

    private void BrowserExtractFile_Click(object sender, RoutedEventArgs e)
    {
        // Folder rows in the selection are skipped; only file rows contribute their archive
        // indices.
        uint[] files = [.. BrowserGrid.SelectedItems.OfType<ExplorerRow>().Where(r => !r.IsFolder).Select(r => (uint)r.File.Index)];
        if (files.Length == 0) { Append("Select one or more files in the file view first."); return; }
        Extract(files, files.Length == 1 ? "1 file" : $"{files.Length} files");
    }

    private void BrowserBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Folder with OBRENIX archives" };
        // The dialog starts in the current folder only when the text names a directory that
        // exists.
        if (!string.IsNullOrWhiteSpace(BrowserFolder.Text) && Directory.Exists(BrowserFolder.Text))
            dlg.InitialDirectory = BrowserFolder.Text;
        if (dlg.ShowDialog(this) == true) { BrowserFolder.Text = dlg.FolderName; RefreshBrowserFolder(); }
    }

    private void BrowserOpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "OBRENIX archive (*.obrenix)|*.obrenix|All files|*.*", Title = "Show the contents of an archive" };
        if (dlg.ShowDialog(this) != true) return;
        ShowInBrowser(dlg.FileName);
    }

    private void BrowseOutDir_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Extract to" };
        if (!string.IsNullOrWhiteSpace(BrowserOutDir.Text) && Directory.Exists(BrowserOutDir.Text))
            dlg.InitialDirectory = BrowserOutDir.Text;
        if (dlg.ShowDialog(this) == true) BrowserOutDir.Text = dlg.FolderName;
    }

    /// <summary>
    /// Called without awaiting from the click handlers, so every failure is reported through Append
    /// or Fail rather than thrown to the caller.
    /// </summary>
    private async Task Extract(uint[] files, string what)
    {
        if (_busy || !LicenseAllows()) return;
        string archive = _browserArchive;
        string outDir = BrowserOutDir.Text.Trim();
        // The archive comes from the browser state and the output folder from the text box; either
        // being empty stops before any busy state is set.
        if (archive.Length == 0 || outDir.Length == 0) { Append("Open an archive and choose an output folder."); return; }
        SetBusy(true);
        Append($"Extracting {what} from {Path.GetFileName(archive)} to {outDir}...");
        _progressLabel = $"Extracting {Path.GetFileName(archive)}: ";

        // The progress delegate is taken once, here, for the whole extraction: the library's
        // worker threads keep invoking this one pointer, for as long as the job runs, and it must
        // not be collected - or handed a fresh instance - while they do.
        Native.ProgressCallback cb = MakeProgress();
        int rc; Native.Stats st; string error;
        // The first attempt never replaces files; the native call then fails with an error
        // beginning "would replace", which triggers the question below.
        int overwrite = 0;
        (rc, st, error) = await Task.Run(() => RunExtract(archive, outDir, files, overwrite, cb));
        // The clash is recognised only by this exact, case-sensitive prefix of the error text.
        if (rc != 0 && error.StartsWith("would replace", StringComparison.Ordinal))
        {
            // The archive holds files by these names: ask rather than fail.
            SetBusy(false);
            if (MessageBox.Show(this, $"{error}\n\nReplace them? Each file is replaced only once its new copy is complete.",
                    "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                Append("Cancelled: no files were replaced."); return;
            }
            SetBusy(true);
            // The label is set again for the second run before the same callback is reused.
            _progressLabel = $"Extracting {Path.GetFileName(archive)}: ";
            overwrite = 1;   // MC_OVERWRITE_ALWAYS
            (rc, st, error) = await Task.Run(() => RunExtract(archive, outDir, files, overwrite, cb));
        }
        // Placed after both possible runs, so the one callback stays reachable until the last
        // native call has returned.
        GC.KeepAlive(cb);
        SetBusy(false);
        // RunExtract stores the signature on the worker thread; it is reported whether extraction
        // succeeded or failed.
        if (_lastExtractSignature.Length > 0) Append("Signature: " + _lastExtractSignature);
        if (rc != 0) { Fail("Extraction", error); return; }
        // Throughput is bytes divided by seconds and by 1048576; for 104857600 bytes in 2 s that
        // is 50 MB/s, and the 0.001 floor keeps a zero duration from dividing by zero.
        Finish($"Extracted {st.Files} file(s), {FormatBytes(st.BytesOut)} in {st.Seconds:0.00} s " +
               $"({st.BytesOut / Math.Max(st.Seconds, 0.001) / 1048576:0} MB/s) to {outDir}. Every chunk and file hash verified.");
    }

    /// <summary>
    /// Runs on a worker thread; it returns the code, statistics and error text together so the UI
    /// thread can decide what to show.
    /// </summary>
    private static (int rc, Native.Stats stats, string error) RunExtract(string archive, string outDir,
        uint[] files, int overwrite, Native.ProgressCallback cb)
    {
        // An empty selection is passed as a null list with count zero.
        int rc = Native.mc_extract(archive, outDir, files.Length == 0 ? null : files, files.Length,
            0, overwrite, cb, IntPtr.Zero, out Native.Stats st);
        // The error text is read straight after the failing call, before the signature query below
        // runs.
        string err = rc != 0 ? Native.LastError() : "";
        // What this extraction verified, whether its files were replaced or not.
        Native.mc_last_signature(out Native.Signature seen);
        // A null signature text is stored as an empty string, which Extract treats as nothing to
        // report.
        _lastExtractSignature = seen.Text ?? "";
        return (rc, st, err);
    }

    /// <summary>
    /// Rebuilds the key list while keeping the current choice by its Tag; _signBoxFilling stops
    /// SignBox_SelectionChanged from reacting to the clearing and refilling.
    /// </summary>
    private void RefreshSignBox()
    {
        string current = (SignBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _signBoxFilling = true;
        SignBox.Items.Clear();
        // The first entry, with an empty Tag, is the unsigned choice that every fallback below
        // selects.
        SignBox.Items.Add(new ComboBoxItem { Content = "Not signed", Tag = "" });
        foreach (var k in Native.Keys())
            SignBox.Items.Add(new ComboBoxItem
            {
                Content = k.Name, Tag = k.Name,
                ToolTip = $"Fingerprint {k.Fingerprint}" + (k.Flag ? " (asks for its passphrase)" : "")
            });
        // FindIndex gives -1 when the old key is gone, and Math.Max turns that into index 0, "Not
        // signed".
        SignBox.SelectedIndex = Math.Max(0, SignBox.Items.Cast<ComboBoxItem>().ToList()
            .FindIndex(i => (string)i.Tag == current));
        _signBoxFilling = false;
        // If a key had been chosen but the selection fell back, that key no longer exists, so the
        // native signing key is cleared to match the list.
        if (current.Length > 0 && (string)((ComboBoxItem)SignBox.SelectedItem).Tag != current)
            Native.mc_set_signing_key(null, null);      // the key was deleted
    }

    // Picking a key asks for its passphrase once, then signs every archive made this session.
    private void SignBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while the list is being filled or reset in code.
        if (_signBoxFilling || SignBox.SelectedItem is not ComboBoxItem item) return;
        string name = item.Tag as string ?? "";
        // The empty Tag of the first entry means no signing.
        if (name.Length == 0) { Native.mc_set_signing_key(null, null); return; }
        string passphrase = null;
        var key = Native.Keys().FirstOrDefault(k => k.Name == name);
        // Only keys whose Flag is set get a passphrase prompt, matching the tooltip built in
        // RefreshSignBox.
        if (key != null && key.Flag)
        {
            passphrase = Prompt.Passphrase(this, "Passphrase", $"Passphrase for the key '{name}' (kept in memory until OBRENIX closes):");
            // A null passphrase means the prompt was cancelled: the list returns to "Not signed"
            // under the guard, so this handler is not re-entered, and the native key is cleared.
            if (passphrase == null)
            {
                _signBoxFilling = true; SignBox.SelectedIndex = 0; _signBoxFilling = false;
                Native.mc_set_signing_key(null, null);
                return;
            }
        }
        // A nonzero result means the native side refused the key or passphrase; the same reset to
        // unsigned follows.
        if (Native.mc_set_signing_key(name, passphrase) != 0)
        {
            ReportError($"Cannot sign with '{name}': {Native.LastError()}");
            _signBoxFilling = true; SignBox.SelectedIndex = 0; _signBoxFilling = false;
            Native.mc_set_signing_key(null, null);
            return;
        }
        Append($"New .obrenix archives are signed with the key '{name}'.");
    }

    private void Keys_Click(object sender, RoutedEventArgs e)
    {
        var win = new KeysWindow { Owner = this };
        win.ShowDialog();
        // The key dialog may have added, deleted or trusted keys, so the list is rebuilt and the
        // open archive's signature text recomputed.
        RefreshSignBox();
        if (_browserArchive.Length > 0) ShowSignature(_browserArchive);
    }

    private void ShowSignature(string path)
    {
        // A nonzero result hides the signature line altogether instead of showing a state.
        if (Native.mc_archive_signature(path, out Native.Signature sig) != 0)
        {
            BrowserSignature.Visibility = Visibility.Collapsed;
            return;
        }
        BrowserSignature.Visibility = Visibility.Visible;
        // State 1 is a valid signature, split by whether the signer is trusted; state 2 is an
        // invalid signature; every other value is shown as unsigned.
        BrowserSignature.Text = sig.State switch
        {
            1 => sig.Trusted != 0   // valid
                ? $"Signed by {sig.Signer} (trusted), key {sig.Fingerprint}"
                : $"Signed by an unknown signer calling themselves \"{sig.Signer}\", key {sig.Fingerprint}. Trust it under Compress > Keys... once you have checked the fingerprint with them.",
            2 => $"Signature INVALID: {sig.Text}. Extraction is refused.",
            _ => "Not signed"
        };
        // The colour follows the same three states as the text: success for trusted, caution for
        // untrusted, critical for invalid.
        Theme.Fg(BrowserSignature, sig.State switch
        {
            1 => sig.Trusted != 0 ? "SystemFillColorSuccessBrush" : "SystemFillColorCautionBrush",
            2 => "SystemFillColorCriticalBrush",
            _ => "TextFillColorSecondaryBrush",
        });
    }

    /// <summary>
    /// An async void wrapper so the click event can start VerifyAsync; the work and its error
    /// reporting stay in the awaited task.
    /// </summary>
    private async void Verify_Click(object sender, RoutedEventArgs e) => await VerifyAsync();

    private async Task VerifyAsync()
    {
        if (_busy || !LicenseAllows()) return;
        string archive = _browserArchive;
        if (archive.Length == 0) { Append("Open an archive first."); return; }
        SetBusy(true);
        Append($"Verifying {archive}...");
        _progressLabel = $"Verifying {Path.GetFileName(archive)}: ";
        // One callback serves the whole verification and is kept alive below until the worker
        // returns.
        Native.ProgressCallback cb = MakeProgress();
        (int rc, Native.Stats st, string error, Native.Signature sig) = await Task.Run(() =>
        {
            int r = Native.mc_verify(archive, 0, cb, IntPtr.Zero, out Native.Stats s);
            string err = r != 0 ? Native.LastError() : "";
            // The signature is read on the same worker thread straight after mc_verify, so it
            // describes this verification.
            Native.mc_last_signature(out Native.Signature sg);
            return (r, s, err, sg);
        });
        GC.KeepAlive(cb);
        SetBusy(false);
        Append("Signature: " + sig.Text);
        if (rc != 0) { Fail("Verification", error); return; }
        // The MB/s figure is computed as in Extract, from decoded bytes over seconds with a 0.001
        // s floor.
        Finish($"Verified OK: {st.Files} file(s), {st.Chunks} chunks, {FormatBytes(st.BytesOut)} decoded in {st.Seconds:0.00} s " +
               $"({st.BytesOut / Math.Max(st.Seconds, 0.001) / 1048576:0} MB/s).");
    }

    // ---- editing an open archive: add and delete, which are updates in the same sense -----------

    // The folder selected in the tree, or the whole archive when "/" is selected.
    private string BrowserAddPrefix() => _browserNode?.Prefix ?? "";

    private void BrowserAddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = "Add files to the archive" };
        // The task is discarded; AddToArchiveAsync reports its own errors.
        if (dlg.ShowDialog(this) == true) _ = AddToArchiveAsync(_browserArchive, dlg.FileNames, BrowserAddPrefix());
    }

    private void BrowserAddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Multiselect = true, Title = "Add folders to the archive" };
        if (dlg.ShowDialog(this) == true) _ = AddToArchiveAsync(_browserArchive, dlg.FolderNames, BrowserAddPrefix());
    }

    private void BrowserDrop_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when no job runs, an archive is open and the drag carries files;
        // otherwise the drop is refused.
        e.Effects = !_busy && _browserArchive.Length > 0 && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void BrowserDrop_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_busy || _browserArchive.Length == 0) return;
        // Anything other than a non-empty list of file paths is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped || dropped.Length == 0) return;
        string prefix = BrowserAddPrefix();
        // Walks up from the element under the pointer; the first folder row or tree item found
        // sets the target, and a drop elsewhere keeps the selected folder's prefix.
        for (DependencyObject d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
        {
            // A folder's own row says exactly where it is; the tree node only covers folders
            // that already have content.
            if (d is FrameworkElement fe && fe.DataContext is ExplorerRow { IsFolder: true } row && row.Node != null)
            { prefix = row.Node.Prefix; break; }
            if (d is TreeViewItem tvi && tvi.Tag is ArchiveNode node) { prefix = node.Prefix; break; }
            // The search stops at the grid or tree itself so ancestors outside them cannot supply
            // a folder.
            if (d is DataGrid || d is TreeView) break;
        }
        _ = AddToArchiveAsync(_browserArchive, dropped, prefix);
    }

    /// <summary>
    /// Needs the pro license; the check comes before any listing or dialog.
    /// </summary>
    private async Task AddToArchiveAsync(string archive, string[] inputs, string prefix)
    {
        if (_busy || !LicenseAllows(needsPro: true)) return;
        // Paths that no longer exist are dropped; if none remain, nothing is added.
        inputs = [.. inputs.Where(p => File.Exists(p) || Directory.Exists(p))];
        if (archive.Length == 0 || inputs.Length == 0) { Append("Open an archive and choose files or folders to add."); return; }

        // Prefixes end in "/", so "docs/img/" is shown as "docs/img" and the empty prefix as the
        // archive top.
        string where = prefix.Length == 0 ? "the top of the archive" : prefix.TrimEnd('/');
        (bool listed, List<ArchiveRow> rows) = await Task.Run(() => ReadArchive(archive, out var r, out _, out _) ? (true, r) : (false, r));
        if (_busy) return;   // the right-click menu can be chosen twice, queuing a second job

        if (listed)
        {
            // The names directly under the target folder that the archive already holds.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps only the first path segment below the prefix: with prefix "docs/",
            // "docs/img/a.png" adds "img" and "docs/readme.txt" adds "readme.txt", compared
            // case-insensitively.
            foreach (ArchiveRow row in rows)
            {
                string path = row.Path.Replace('\\', '/');
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string rest = path.Substring(prefix.Length);
                int slash = rest.IndexOf('/');
                existing.Add(slash < 0 ? rest : rest.Substring(0, slash));
            }
            // Each input is named by its last segment after trimming trailing separators, so a
            // folder "C:\data\img\" clashes with an existing "img".
            List<string> clashes = inputs.Select(i => Path.GetFileName(i.TrimEnd('\\', '/'))).Where(existing.Contains).ToList();
            if (clashes.Count > 0)
            {
                // At most ten names are listed; thirteen clashes show ten lines then "... and 3
                // more".
                string shown = string.Join("\n", clashes.Take(10)) + (clashes.Count > 10 ? $"\n... and {clashes.Count - 10} more" : "");
                if (MessageBox.Show(this, $"{where} in {Path.GetFileName(archive)} already holds:\n\n{shown}\n\nFiles with the same path are replaced by the copies being added; " +
                        "other files in those folders are kept. Continue?",
                        "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    Append("Cancelled: nothing was added."); return;
                }
            }
        }

        // Compression options are built for this archive; the level shown below comes from them.
        var opt = await BuildOptionsAsync(archive);
        // A job started while the question or the options were awaited holds the screen now.
        if (_busy) return;

        SetBusy(true);
        Append($"Adding {inputs.Length} item(s) to {where} in {archive} (level {opt.Level})...");
        _progressLabel = $"Adding to {Path.GetFileName(archive)}: ";
        ProgressText.Text = _progressLabel + "starting...";
        Native.ProgressCallback cb = MakeProgress();
        // The statistics start at their default so the failure path through the catch still leaves
        // them assigned.
        int rc; Native.Stats st = default; ulong replaced = 0; string error = "";
        try
        {
            (rc, st, replaced, error) = await Task.Run(() =>
            {
                // The options are passed by reference to the native add; the count of replaced
                // files comes back separately.
                int r = Native.Add(archive, inputs, prefix, ref opt, cb, out Native.Stats s, out ulong rep);
                return (r, s, rep, r != 0 ? Native.LastError() : "");
            });
        }
        catch (Exception ex) { rc = -1; error = ex.Message; }
        finally { GC.KeepAlive(cb); SetBusy(false); }

        // The catch sets rc to -1, so a thrown exception also ends here with its message.
        if (rc != 0) { Fail("Adding", error); return; }
        Finish($"Added {st.Files:N0} file(s), {FormatBytes(st.BytesIn)}, in {FormatDuration(st.Seconds)}" +
               (replaced > 0 ? $"; replaced {replaced:N0} file(s) that were already there" : "") +
               $". The archive is now {FormatBytes(st.BytesOut)}.");
        AppendSkipped(st);
        // Other views are told the archive changed before it is reopened in the browser.
        Native.NotifyChanged(archive);
        // Show the updated contents, with the place that was added into selected.
        ShowInBrowser(archive);
        // Walks the prefix segments from the new root; a missing segment makes TryGetValue set
        // node to null and stop, so nothing is selected.
        if (_browserRoot != null)
        {
            ArchiveNode node = _browserRoot;
            foreach (string seg in prefix.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if (!node.Children.TryGetValue(seg, out node)) break;
            if (node != null) SelectNode(node);
        }
    }

    /// <summary>
    /// Sets both stop flags, one for archive jobs and one for copy operations.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { _cancel = true; CancelCopies = true; Append("Cancelling..."); }

    /// <summary>
    /// Resolves to an OBRENIX folder under the user's roaming application data.
    /// </summary>
    private static string GuiSettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBRENIX", "gui.json");

    /// <summary>
    /// Every key is optional; one that is missing or out of range leaves its control at its
    /// default.
    /// </summary>
    private void LoadGuiSettings()
    {
        try
        {
            if (!File.Exists(GuiSettingsFile)) return;
            using JsonDocument j = JsonDocument.Parse(File.ReadAllText(GuiSettingsFile));
            JsonElement r = j.RootElement;
            // A split is accepted only strictly between 0.05 and 0.95 and applied as stars, so 0.3
            // becomes 0.3* and 0.7*.
            if (r.TryGetProperty("browser_split", out JsonElement sp) && sp.TryGetDouble(out double split)
                && split > 0.05 && split < 0.95)
            {
                // Kept so a save can write it back when the layout has no measured width.
                _storedSplit = split;
                BrowserColArchives.Width = new GridLength(split, GridUnitType.Star);
                BrowserColContents.Width = new GridLength(1.0 - split, GridUnitType.Star);
            }
            if (r.TryGetProperty("browser_tree_split", out JsonElement ts) && ts.TryGetDouble(out double tree)
                && tree > 0.05 && tree < 0.95)
            {
                _storedTreeSplit = tree;
                BrowserColTree.Width = new GridLength(tree, GridUnitType.Star);
                BrowserColFiles.Width = new GridLength(1.0 - tree, GridUnitType.Star);
            }
            if (r.TryGetProperty("backup_split", out JsonElement bs) && bs.TryGetDouble(out double backup)
                && backup > 0.05 && backup < 0.95)
            {
                _storedBackupSplit = backup;
                BackupColExisting.Width = new GridLength(backup, GridUnitType.Star);
                BackupColFolders.Width = new GridLength(1.0 - backup, GridUnitType.Star);
            }
            // GetString throws on a non-string value; the catch below then stops reading, keeping
            // the settings already applied.
            if (r.TryGetProperty("browser_folder", out JsonElement f) && f.GetString() is { Length: > 0 } folder
                && Directory.Exists(folder))
            {
                BrowserFolder.Text = folder;
                // The folder's archive list is filled as soon as the saved folder is restored.
                RefreshBrowserFolder();
            }
            if (r.TryGetProperty("backup_target", out JsonElement tgt) && tgt.GetString() is { Length: > 0 } target
                && Directory.Exists(target))
                BackupTarget.Text = target;
            if (r.TryGetProperty("compress_out_dir", out JsonElement cd) && cd.GetString() is { Length: > 0 } cdir
                && Directory.Exists(cdir))
                _compressOutDir = cdir;
            // Both checkboxes take the value, but only when the JSON value is a real boolean.
            if (r.TryGetProperty("skip_locked", out JsonElement sk) && sk.ValueKind is JsonValueKind.True or JsonValueKind.False)
                SkipLockedBox.IsChecked = BackupSkipLockedBox.IsChecked = sk.GetBoolean();
            // Only true is applied; false leaves the box as it is.
            if (r.TryGetProperty("resilient", out JsonElement res) && res.ValueKind == JsonValueKind.True)
                ResilientBox.IsChecked = true;
        }
        catch (Exception ex)
        {
            Append("Window settings not read: " + ex.Message);
        }
    }

    // Saved when the window closes. Column widths are stored as a proportion of the total width
    // at save time, and reapplied as stars on the same layout, so a wider or narrower window
    // keeps the same ratio instead of clamping to a now-unreachable absolute division.
    private void SaveGuiSettings()
    {
        try
        {
            // Each pair of columns is summed so its split can be saved as a fraction, e.g. 300 and
            // 700 pixels give 0.3.
            double browserTotal = BrowserColArchives.ActualWidth + BrowserColContents.ActualWidth;
            double treeTotal = BrowserColTree.ActualWidth + BrowserColFiles.ActualWidth;
            double backupTotal = BackupColExisting.ActualWidth + BackupColFolders.ActualWidth;
            // When either browser pair has no width, both browser splits fall back to the stored
            // values; the backup pair is checked on its own.
            if (browserTotal <= 0 || treeTotal <= 0) { browserTotal = treeTotal = 0; }
            string remember = "";
            // An output path that GetDirectoryName cannot parse leaves the remembered folder
            // empty.
            try { remember = Path.GetDirectoryName(ArchiveOut.Text.Trim()) ?? ""; } catch { }
            var settings = new Dictionary<string, object>
            {
                ["browser_split"] = browserTotal > 0 ? Math.Round(BrowserColArchives.ActualWidth / browserTotal, 4) : _storedSplit,
                ["browser_tree_split"] = treeTotal > 0 ? Math.Round(BrowserColTree.ActualWidth / treeTotal, 4) : _storedTreeSplit,
                ["backup_split"] = backupTotal > 0 ? Math.Round(BackupColExisting.ActualWidth / backupTotal, 4) : _storedBackupSplit,
                ["browser_folder"] = BrowserFolder.Text.Trim(),
                ["backup_target"] = BackupTarget.Text.Trim(),
                ["compress_out_dir"] = remember.Length > 0 && !_keepCompressOutDir ? remember : _compressOutDir,
                ["skip_locked"] = SkipLockedBox.IsChecked == true,
                ["resilient"] = ResilientBox.IsChecked == true,
            };
            // The settings folder is created first so the write does not fail on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(GuiSettingsFile));
            File.WriteAllText(GuiSettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // Save failures go to the native error log, itself wrapped so closing cannot throw.
            try { Native.mc_log_error("obrenix-gui", "Window settings not saved: " + ex.Message); } catch { }
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Runs before the busy check, so settings are written even when the close is held back.
        SaveGuiSettings();
        // A long archive write or a verification running on a worker thread must not keep the
        // process alive after its window is closed. Ask it to stop and hold the close until it
        // has, so the file it was writing is not left half-done.
        if (_busy)
        {
            _cancel = true;
            // The close is cancelled while the job stops; the user must close again afterwards.
            e.Cancel = true;
            Append("Cancelling the running job; close again once it stops.");
        }
    }
}
