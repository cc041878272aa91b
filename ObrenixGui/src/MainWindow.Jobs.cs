/*
 * Runs the window's archive jobs: a multi-folder backup into one .obrenix per folder, single
 * compressions routed by the output name to the zip, 7z, self-extracting, tar or OBRENIX writer,
 * and extraction of foreign archives. The jobs ask before anything already on disk is replaced,
 * run the native call off the UI thread with a progress callback held alive across it, and report
 * through Append, Finish or Fail. The backup shares the flags _backupRunning, _copyPhase, _cancel,
 * _cancelAll, CancelCopies and the pause gate with BackupCancel_Click, which pauses compression,
 * asks what to do and then releases it. Background copies to the destination are all awaited
 * before the backup is reported.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace Obrenix.Gui;

/// <summary>The backup and compress jobs, the zip, 7z, tar and self-extracting writers, and extraction of foreign archives.</summary>
public partial class MainWindow : Window
{
    // ------------------------------------------------------------- backup
    //
    // Backup mode: the GUI compresses each of one or more folders into its own
    // .obrenix in the target folder, and each finished archive is copied to its
    // destination while the next folder is being compressed.
    private async Task BackupAsync()
    {
        if (_busy || !LicenseAllows(needsPro: true)) return;
        var target = BackupTarget.Text.Trim();
        var folders = BackupFolders.Items.Cast<string>().ToArray();
        if (target.Length == 0 || folders.Length == 0)
        {
            Append("Set the target folder and add at least one folder to back up.");
            return;
        }
        try { Directory.CreateDirectory(target); }
        catch (Exception e) { Append("Cannot use the target folder: " + e.Message); return; }

        // The options are built once, using the first folder's archive path, and the same settings
        // then serve every folder in the loop.
        var opt = await BuildOptionsAsync(Path.Combine(target, Path.GetFileName(
            folders[0].TrimEnd('\\', '/')) + ".obrenix"));
        var started = DateTime.Now;
        // Counters for the closing summary; a folder counted in done can later move to cancelled
        // or failed if its copy to the destination does not finish.
        var done = 0; var skipped = 0; var cancelled = 0; var failed = 0;
        ulong bytesIn = 0, bytesOut = 0;
        // Each entry pairs a folder name with the still-running copy of its finished archive, so
        // the copies can be awaited together once compression ends.
        var copies = new List<(string Name, Task Task)>();
        // These flags are read by BackupCancel_Click: _backupRunning lets it act at all, and
        // _copyPhase decides whether it asks about folders or about copies.
        _backupRunning = true;
        _copyPhase = false;
        _cancelAll = false;
        CancelCopies = false;
        _copyQueued = 0;
        SetBusy(true);
        try
        {
        for (int i = 0; i < folders.Length; i++)
        {
            var folder = folders[i];
            var leaf = Path.GetFileName(folder.TrimEnd('\\', '/'));
            var archive = Path.Combine(target, leaf + ".obrenix");
            _backupCurrent = leaf;
            BackupStatus.Text = $"Folder {i + 1} of {folders.Length}: {leaf} -> {archive}";

            // A fresh copy of the options for every folder, so one folder's
            // answer to the replace question does not carry over to the next.
            var forOne = opt;
            // Overwrite starts at 0 for each folder and is raised to 1 only after this folder's
            // own Yes, so a replace agreed for one folder never reaches the next.
            forOne.Overwrite = 0;
            if (File.Exists(archive))
            {
                if (MessageBox.Show(this,
                        archive + " already exists.\n\nReplace it? The old archive is " +
                        "only removed once the new one is complete. No skips this folder.",
                        "OBRENIX backup", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    skipped++;
                    Append($"Skipped {leaf}: {archive} kept.");
                    continue;
                }
                forOne.Overwrite = 1;
            }

            // _cancel is cleared per folder, so "Cancel this folder" stops only the folder being
            // compressed when it was answered.
            _cancel = false;
            _started = DateTime.Now;
            Progress.Value = 0;
            Append($"Backing up {folder} -> {archive}...");
            _progressLabel = "Compressing " + leaf + ".obrenix: ";
            ProgressText.Text = _progressLabel + "starting...";
            var cb = MakeProgress();
            // Staged, not packed straight in: the next folder's compression must
            // not wait on the network or on a network drive.
            var (rc, stats, error, copiedTo) =
                await CompressStagedAsync(archive, new[] { folder }, forOne, cb);
            // The progress delegate is handed to native code; keeping it reachable until the await
            // returns stops the garbage collector from freeing it while it can still be called.
            GC.KeepAlive(cb);
            // The copy is NOT waited for here: it runs while the next folder is
            // being compressed, and it is collected after the loop.
            if (rc == 0 && copiedTo != Task.CompletedTask) copies.Add((leaf, copiedTo));
            // A non-zero result counts as a cancellation only when the user set _cancel through
            // the pause question; any other non-zero result falls through to the failure branch.
            if (rc != 0 && _cancel)
            {
                cancelled++;
                if (_cancelAll)
                {
                    // Cancel all: the archive being written is removed too.
                    var rest = folders.Length - i - 1;
                    Append($"Cancelled {leaf} and stopped the backup: its archive was " +
                           $"removed, {rest} folder(s) not started; archives already " +
                           $"written are untouched.");
                    // Cancel all also stops copies of archives finished earlier in this run, since
                    // they are still in flight.
                    CancelCopies = true;
                    break;
                }
                Append($"Cancelled {leaf}: its archive was removed; finished archives " +
                       "and the remaining folders are untouched.");
                continue;
            }
            if (rc != 0) { failed++; Append($"{leaf} failed: {error}"); continue; }

            done++;
            bytesIn += stats.BytesIn;
            bytesOut += stats.BytesOut;
            // This is the output size as a share of the input: 1000 bytes in and 400 out give
            // 40.0%; an empty input reports 0 instead of dividing by zero.
            double savedPct = stats.BytesIn == 0 ? 0 : 100.0 * stats.BytesOut / stats.BytesIn;
            Append($"  {leaf}: done in {FormatDuration(stats.Seconds)}, " +
                   $"{stats.Files:N0} files in {stats.Dirs:N0} folders, " +
                   $"{FormatBytes(stats.BytesIn)} -> {FormatBytes(stats.BytesOut)} " +
                   $"({savedPct:0.0}% of the original)");
            AppendSkipped(stats);
        }
        }
        finally { _backupCurrent = ""; }

        // Every copy still running finishes before this is called done: closing
        // the window while a copy still wrote could cut an archive short.
        try
        {
            if (copies.Count > 0)
            {
                _copyPhase = true;
                // Covers a Cancel all answered while a folder still finished compressing normally:
                // the loop never reached its break, but the copies must still stop.
                if (_cancelAll) CancelCopies = true;
                ProgressText.Text = $"Compression finished; waiting for {copies.Count} " +
                                    $"cop{(copies.Count == 1 ? "y" : "ies")} to the destination...";
                // Copies are awaited in the order they were queued; each one's fault is caught on
                // its own, so one failed copy does not stop the others from being waited for.
                foreach (var (_, task) in copies)
                {
                    // A cancelled or failed copy takes back the success counted for that folder,
                    // so done reports only archives that reached the destination.
                    try { await task; }
                    catch (OperationCanceledException) { cancelled++; done--; }
                    catch (Exception) { failed++; done--; }
                }
                CopyRow.Visibility = Visibility.Collapsed;
            }
        }
        finally { _copyPhase = false; _backupRunning = false; SetBusy(false); }

        double totalSeconds = (DateTime.Now - started).TotalSeconds;
        // Same ratio as per folder, over the totals of the folders that compressed successfully.
        double pct = bytesIn == 0 ? 0 : 100.0 * bytesOut / bytesIn;
        var summary = $"Backup finished in {FormatDuration(totalSeconds)}: {done} archived, " +
                      $"{skipped} skipped, {cancelled} cancelled, {failed} failed; " +
                      $"{FormatBytes(bytesIn)} -> {FormatBytes(bytesOut)} " +
                      $"({pct:0.0}% of the original) in {target}";
        BackupStatus.Text = summary;
        RefreshBackupExisting();
        // Cancellations and skips still end as a normal finish; only a failure switches the status
        // line to the failure text.
        if (failed == 0) Finish(summary);
        else { ProgressText.Text = "Finished with failures"; Append(summary); }
    }

    // The backup window's one question: a bordered modal window with as many
    // buttons as the choice needs, because a plain message box offers a fixed
    // pair of buttons and pausing the backup needs three answers.
    private int AskChoice(string title, string text, string[] buttons, int defaultIndex,
                          int width = 520)
    {
        // The answer starts as the default, so closing the window from its title bar returns the
        // default choice.
        var result = defaultIndex;
        var dlg = new Window { Title = title, Owner = this, Width = width,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, FontFamily = FontFamily, FontSize = FontSize,
            ShowInTaskbar = false };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var row = new System.Windows.Controls.StackPanel
        { Orientation = System.Windows.Controls.Orientation.Horizontal,
          HorizontalAlignment = HorizontalAlignment.Right };
        for (int i = 0; i < buttons.Length; i++)
        {
            // Copies the loop index so each click handler keeps its own button's number instead of
            // sharing the loop variable.
            int idx = i;
            var b = new System.Windows.Controls.Button
            { Content = buttons[i], MinWidth = 120, Margin = new Thickness(8, 0, 0, 0),
              Padding = new Thickness(10, 4, 10, 4), IsDefault = i == defaultIndex,
              IsCancel = i == defaultIndex };
            // Setting DialogResult closes the modal window and lets ShowDialog return with the
            // index just stored.
            b.Click += (_, _) => { result = idx; dlg.DialogResult = true; };
            row.Children.Add(b);
        }
        panel.Children.Add(row);
        dlg.Content = panel;
        dlg.ShowDialog();
        return result;
    }

    private void BackupCancel_Click(object sender, RoutedEventArgs e)
    {
        // Ignored outside a running backup, so the same button does nothing during a plain
        // compression.
        if (!_busy || !_backupRunning) return;
        if (_copyPhase)
        {
            // Compression is done; only the copies are left, so the only choice
            // is whether to stop them.
            if (AskChoice("OBRENIX backup",
                    "Compression is finished; archives are still being copied to the " +
                    "destination.\n\nStop the copies? The copy in progress is removed " +
                    "and the queued ones are not started. Archives already copied stay.",
                    new[] { "Stop the copies", "Keep copying" }, 1) == 0)
            { CancelCopies = true; Append("Stopping the copies to the destination..."); }
            return;
        }
        // Pausing holds the compression at the pause gate while the question is
        // open; "Resume" lets it go on.
        _pauseGate.Reset();
        ProgressText.Text = "Paused";
        int answer = AskChoice("OBRENIX backup",
            $"The backup is paused on folder '{_backupCurrent}'.\n\n" +
            "Cancel this folder: its unfinished archive is removed and the remaining " +
            "folders carry on.\n" +
            "Cancel all: the same, the remaining folders are not started and copies " +
            "still on their way to the destination are stopped and removed.\n" +
            "Resume: keep going.\n\nArchives already written are never touched.",
            new[] { "Cancel this folder", "Cancel all", "Resume" }, 2);
        if (answer == 0)
        {
            _cancel = true;
            Append($"Cancelling {_backupCurrent}...");
        }
        else if (answer == 1)
        {
            // Both flags are set: _cancel removes the current folder's archive, and _cancelAll
            // makes the backup loop break once that folder ends.
            _cancel = true;
            _cancelAll = true;
            Append($"Cancelling {_backupCurrent} and the remaining folders...");
        }
        else ProgressText.Text = "";
        // Released after every answer, so compression continues and, after a cancel, sees the
        // flags set above.
        _pauseGate.Set();
    }

    // ------------------------------------------------------------ compress
    private async Task CompressAsync()
    {
        if (_busy || !LicenseAllows(needsPro: true)) return;
        var inputs = Inputs.Items.Cast<string>().ToArray();
        var archive = ArchiveOut.Text.Trim();
        if (inputs.Length == 0 || archive.Length == 0)
        {
            Append("Add at least one file or folder and choose an archive path.");
            return;
        }

        // Standard .zip output goes through the zip writer instead of OBRENIX.
        if (IsZipPath(archive)) { await ZipAsync(inputs, archive); return; }
        if (Is7zPath(archive)) { await SevenZAsync(inputs, archive); return; }
        if (IsSfxPath(archive)) { await SfxAsync(inputs, archive); return; }
        // A non-zero format number marks a tar name; any name that matches none of the checks is
        // written as an OBRENIX archive.
        if (Native.TarFormatFromName(archive) != 0)
        { await TarAsync(inputs, archive, Native.TarFormatFromName(archive)); return; }

        var opt = await BuildOptionsAsync(archive);
        if (File.Exists(archive))
        {
            if (MessageBox.Show(this,
                    $"{archive} already exists.\n\nReplace it? The old file is only removed once the new archive is complete.",
                    "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                Append("Cancelled: the archive was not replaced.");
                return;
            }
            opt.Overwrite = 1;
        }

        SetBusy(true);
        // Resets the copy state left by an earlier job before this compression may queue a copy of
        // its own.
        CancelCopies = false;
        _copyQueued = 0;
        Append($"Compressing {inputs.Length} item(s) to {archive} (level {opt.Level})...");
        _progressLabel = "Compressing " + Path.GetFileName(archive) + ": ";
        ProgressText.Text = _progressLabel + "starting...";
        var cb = MakeProgress();

        // The compression runs off the UI thread; a copy to the destination, if
        // any, is waited for before the result is shown.
        var (rc, stats, error, copiedTo) = await CompressStagedAsync(
            archive, inputs, opt, cb);
        GC.KeepAlive(cb);

        if (rc == 0)
        {
            // Awaiting Task.CompletedTask returns at once when no copy was made; a cancelled or
            // failed copy turns the job into a failure with its message.
            try { await copiedTo; }
            catch (OperationCanceledException)
            { rc = -1; error = "the copy to the destination was cancelled"; }
            catch (Exception e) { rc = -1; error = e.Message; }
        }
        SetBusy(false);
        CopyRow.Visibility = Visibility.Collapsed;

        if (rc != 0) { Fail("Compression", error); return; }

        // Throughput in MiB per second: 2147483648 bytes in 4 seconds give 512; a duration of 0 is
        // raised to 0.001 seconds so the division stays finite.
        double mbps = stats.BytesIn / Math.Max(stats.Seconds, 0.001) / 1048576.0;
        double pct = stats.BytesIn == 0 ? 0 : 100.0 * stats.BytesOut / stats.BytesIn;
        Finish($"Done in {FormatDuration(stats.Seconds)}: {stats.Files:N0} files in {stats.Dirs:N0} folders, " +
               $"{FormatBytes(stats.BytesIn)} -> {FormatBytes(stats.BytesOut)} " +
               $"({pct:0.0}% of the original size, {100.0 - pct:0.0}% saved)\n" +
               $"  {mbps:0} MB/s on {stats.Threads} workers; {stats.Chunks:N0} chunks " +
               $"({stats.GpuChunks:N0} coded on GPU, {stats.CpuChunks:N0} on CPU), " +
               $"{stats.DupChunks:N0} duplicates, {stats.StoredChunks:N0} stored raw; {stats.Backend}");
        AppendSkipped(stats);
        ShowInBrowser(archive, false);
    }

    private async Task ZipAsync(string[] inputs, string archive)
    {
        // Zip uses the library defaults with a fixed level 6 rather than the window's OBRENIX
        // options; only the locked-file choice is taken from the window.
        Native.mc_default_options(out var opt);
        opt.Level = 6;
        opt.SkipUnreadable = SkipLockedBox.IsChecked == true ? 1 : 0;
        if (File.Exists(archive))
        {
            if (MessageBox.Show(this,
                    $"{archive} already exists.\n\nReplace it? The old file is only removed once the new zip is complete.",
                    "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                Append("Cancelled: the zip was not replaced.");
                return;
            }
            // Overwrite is set only after the user agrees; with 0 the replace question above is
            // the only path to replacing a file.
            opt.Overwrite = 1;
        }

        SetBusy(true);
        Append($"Zipping {inputs.Length} item(s) to {archive} (standard zip, Deflate on all cores)...");
        _progressLabel = "Zipping " + Path.GetFileName(archive) + ": ";
        ProgressText.Text = _progressLabel + "starting...";
        var cb = MakeProgress();
        // The native call runs on a worker thread; its error text is read in the same task right
        // after a non-zero result and is empty on success.
        var (rc, stats, error) = await Task.Run(() =>
        {
            int r = Native.CreateZip(archive, inputs, ref opt, cb, out var s);
            return (r, s, r != 0 ? Native.LastError() : "");
        });
        GC.KeepAlive(cb);
        SetBusy(false);

        if (rc != 0) { Fail("Zipping", error); return; }

        double pct = stats.BytesIn == 0 ? 0 : 100.0 * stats.BytesOut / stats.BytesIn;
        Finish($"Zip done in {FormatDuration(stats.Seconds)}: {stats.Files:N0} files, " +
               $"{FormatBytes(stats.BytesIn)} -> {FormatBytes(stats.BytesOut)} " +
               $"({pct:0.0}% of the original size), {stats.StoredChunks:N0} stored without compression; " +
               $"{stats.Backend}. Any computer can open it.");
        AppendSkipped(stats);
    }

    private async Task SfxAsync(string[] inputs, string program)
    {
        // Unlike the zip, 7z and tar writers, the self-extracting program is built with the
        // window's full OBRENIX options.
        var opt = await BuildOptionsAsync(program);
        if (File.Exists(program))
        {
            if (MessageBox.Show(this,
                    $"{program} already exists.\n\nReplace it? The old file is only removed once the new program is complete.",
                    "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                Append("Cancelled: the program was not replaced.");
                return;
            }
            opt.Overwrite = 1;
        }

        SetBusy(true);
        Append($"Compressing {inputs.Length} item(s) into the self-extracting program {program} (level {opt.Level})...");
        _progressLabel = "Compressing " + Path.GetFileName(program) + ": ";
        ProgressText.Text = _progressLabel + "starting...";
        var cb = MakeProgress();
        var (rc, stats, error) = await Task.Run(() =>
        {
            int r = Native.CompressSfx(program, inputs, ref opt, cb, out var s);
            return (r, s, r != 0 ? Native.LastError() : "");
        });
        GC.KeepAlive(cb);
        SetBusy(false);

        if (rc != 0) { Fail("Self-extracting program", error); return; }

        // The reported output size comes from the finished file, which includes the extract
        // program; if it cannot be read the size stays 0.
        long size = 0;
        try { size = new FileInfo(program).Length; }
        catch { }
        // The percentage still uses the compressed data size from the statistics, so it leaves out
        // the extract program, as the message says.
        double pct = stats.BytesIn == 0 ? 0 : 100.0 * stats.BytesOut / stats.BytesIn;
        Finish($"Self-extracting program done in {FormatDuration(stats.Seconds)}: {stats.Files:N0} files, " +
               $"{FormatBytes(stats.BytesIn)} -> {FormatBytes((ulong)size)} " +
               $"({pct:0.0}% of the original size, plus the small extract program). " +
               "Double-clicking it on any Windows PC extracts the files on every core; " +
               "it is not code-signed, so Windows may first say it is from an unknown publisher." +
               (size > 4293918720L ? " Over 4 GB, it cannot be code-signed later." : ""));
        AppendSkipped(stats);
    }

    private async Task TarAsync(string[] inputs, string archive, int format)
    {
        Native.mc_default_options(out var opt);
        // Tar uses the library defaults, with a level of -1 passed as is and the locked-file
        // choice taken from the window.
        opt.Level = -1;
        opt.SkipUnreadable = SkipLockedBox.IsChecked == true ? 1 : 0;
        // The format's display name is used in the replace question, the progress and the final
        // message, so all three name the same kind of file.
        var kind = Native.FormatName(format);
        if (File.Exists(archive))
        {
            if (MessageBox.Show(this,
                    $"{archive} already exists.\n\nReplace it? The old file is only removed once the new {kind} file is complete.",
                    "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                Append($"Cancelled: the {kind} file was not replaced.");
                return;
            }
            opt.Overwrite = 1;
        }

        SetBusy(true);
        Append($"Packing {inputs.Length} item(s) to {archive} ({kind}, compressed on all cores)...");
        _progressLabel = "Packing " + Path.GetFileName(archive) + ": ";
        ProgressText.Text = _progressLabel + "starting...";
        var cb = MakeProgress();
        var (rc, stats, error) = await Task.Run(() =>
        {
            int r = Native.CreateTar(format, archive, inputs, ref opt, cb, out var s);
            return (r, s, r != 0 ? Native.LastError() : "");
        });
        GC.KeepAlive(cb);
        SetBusy(false);

        if (rc != 0) { Fail("Packing", error); return; }

        double pct = stats.BytesIn == 0 ? 0 : 100.0 * stats.BytesOut / stats.BytesIn;
        Finish($"{kind} done in {FormatDuration(stats.Seconds)}: {stats.Files:N0} files, " +
               $"{FormatBytes(stats.BytesIn)} -> {FormatBytes(stats.BytesOut)} " +
               $"({pct:0.0}% of the original size); {stats.Backend}. " +
               "Linux, macOS, 7-Zip and Windows' own tar open it.");
        AppendSkipped(stats);
    }

    // ---------------------------------------------------------------- extract
    // Zip, 7-Zip and tar archives all open right here in the GUI.
    private async Task ExtractForeignAsync(string archive, string outDir)
    {
        if (_busy || !LicenseAllows(needsPro: false)) return;
        // The format is detected from the archive itself before extraction, only to name it in the
        // messages.
        var kind = Native.FormatName(Native.mc_detect_format(archive));
        SelectTab("Compress");
        SetBusy(true);
        Append($"Extracting {archive} ({kind}) to {outDir}...");
        _progressLabel = "Extracting " + Path.GetFileName(archive) + ": ";
        ProgressText.Text = _progressLabel + "starting...";
        var cb = MakeProgress();
        // Captured by the local function below and read at each call, so setting it to 1 before
        // the second run makes that run replace files.
        int overwrite = 0;

        Task<(int, Native.Stats, string)> ExtractOnce() => Task.Run(() =>
        {
            int r = Native.ExtractForeign(archive, outDir, overwrite, cb, out var s);
            return (r, s, r != 0 ? Native.LastError() : "");
        });

        var (rc, stats, error) = await ExtractOnce();
        // A first run that would replace existing files fails with a message starting "would
        // replace"; the user is asked and, on Yes, the whole extraction runs again with replacing
        // allowed.
        if (rc != 0 && error.StartsWith("would replace", StringComparison.Ordinal))
        {
            // Busy is dropped while the question is open, and is set again only if extraction is
            // retried.
            SetBusy(false);
            if (MessageBox.Show(this,
                    error + "\n\nReplace them? Each file is replaced only once its new copy is complete.",
                    "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                Append("Cancelled: no files were replaced.");
                return;
            }
            SetBusy(true);
            overwrite = 1;
            (rc, stats, error) = await ExtractOnce();
        }
        GC.KeepAlive(cb);
        SetBusy(false);

        if (rc != 0) { Fail("Extraction", error); return; }

        Finish($"Extracted {stats.Files:N0} file(s), {FormatBytes(stats.BytesOut)} in " +
               $"{FormatDuration(stats.Seconds)} from the {kind} file to {outDir}.");
        // The native side lists the entries it did not extract, separated by newlines; empty lines
        // are dropped before counting.
        var notExtracted = Native.Skipped;
        if (notExtracted.Length > 0)
        {
            var lines = notExtracted.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Singular or plural by count: 1 gives "1 entry was", 3 give "3 entries were".
            Append($"  {lines.Length} entr{(lines.Length == 1 ? "y was" : "ies were")} not extracted:");
            // At most 20 entries are listed; with 25, the first 20 are shown followed by "... and
            // 5 more".
            foreach (var line in lines.Take(20)) Append("    " + line);
            if (lines.Length > 20) Append($"    ... and {lines.Length - 20} more");
        }
    }

    private async Task SevenZAsync(string[] inputs, string archive)
    {
        // 7z, like zip, uses the library defaults with its own fixed level 5 and the window's
        // locked-file choice.
        Native.mc_default_options(out var opt);
        opt.Level = 5;
        opt.SkipUnreadable = SkipLockedBox.IsChecked == true ? 1 : 0;
        if (File.Exists(archive))
        {
            if (MessageBox.Show(this,
                    $"{archive} already exists.\n\nReplace it? The old file is only removed once the new 7z file is complete.",
                    "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                Append("Cancelled: the 7z file was not replaced.");
                return;
            }
            opt.Overwrite = 1;
        }

        SetBusy(true);
        Append($"Packing {inputs.Length} item(s) to {archive} (standard 7z, LZMA2 on all cores)...");
        _progressLabel = "Packing " + Path.GetFileName(archive) + ": ";
        ProgressText.Text = _progressLabel + "starting...";
        var cb = MakeProgress();
        var (rc, stats, error) = await Task.Run(() =>
        {
            // Same pattern as the other writers: a worker thread, the error text read right after
            // a non-zero result, and empty on success.
            int r = Native.Create7z(archive, inputs, ref opt, cb, out var s);
            return (r, s, r != 0 ? Native.LastError() : "");
        });
        GC.KeepAlive(cb);
        SetBusy(false);

        if (rc != 0) { Fail("Packing", error); return; }

        double pct = stats.BytesIn == 0 ? 0 : 100.0 * stats.BytesOut / stats.BytesIn;
        Finish($"7z done in {FormatDuration(stats.Seconds)}: {stats.Files:N0} files, " +
               $"{FormatBytes(stats.BytesIn)} -> {FormatBytes(stats.BytesOut)} " +
               $"({pct:0.0}% of the original size); {stats.Backend}. " +
               "7-Zip, NanaZip and Windows 11 open it.");
        AppendSkipped(stats);
    }

    private async void ConvertZip_Click(object sender, RoutedEventArgs e)
    {
        // The first filter selects the zip, 7z and tar names the converter handles; the second
        // shows every file.
        var dlg = new OpenFileDialog
        {
            Filter = "Zip, 7z and tar files (*.zip;*.7z;*.tar;*.tar.gz;*.tgz;*.tar.xz;*.txz;*.tar.bz2;*.tbz2)" +
                     "|*.zip;*.7z;*.tar;*.tar.gz;*.tgz;*.tar.xz;*.txz;*.tar.bz2;*.tbz2|All files (*.*)|*.*",
            Title = "Zip, 7z or tar file to convert to OBRENIX"
        };
        // A closed or cancelled dialog leaves without doing anything.
        if (dlg.ShowDialog(this) != true) return;
        await ConvertToObrenixAsync(dlg.FileName);
    }
}
