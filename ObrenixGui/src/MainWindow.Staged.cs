using System.IO;
using System.Text;
using System.Windows;

namespace Obrenix.Gui;

/// <summary>Compression staged for a slow destination, and the conversions to and from OBRENIX.</summary>
public partial class MainWindow
{
    /// <summary>One copy to a destination at a time; the others wait their turn.</summary>
    private readonly SemaphoreSlim _copyTurn = new(1, 1);

    /// <summary>
    /// Compresses off the UI thread. Where the core says the destination wants staging, the archive
    /// is written to the staging folder and copiedTo is its copy to the destination, still running;
    /// otherwise it is written in place and copiedTo is Task.CompletedTask.
    /// </summary>
    private async Task<(int rc, Native.Stats stats, string error, Task copiedTo)> CompressStagedAsync(
        string archive, string[] inputs, Native.Options options, Native.ProgressCallback cb)
    {
        var dir = new StringBuilder(1024);
        var why = new StringBuilder(1024);
        if (Native.mc_staging_dir_for(archive, dir, dir.Capacity, why, why.Capacity) <= 0 || dir.Length == 0)
        {
            bool existed = File.Exists(archive);
            var (rc, stats, error) = await Task.Run(() =>
            {
                int r = Native.Compress(archive, inputs, inputs.Length, ref options, cb, IntPtr.Zero, out var s);
                return (r, s, r != 0 ? Native.LastError() : "");
            });
            // A failed or cancelled compression leaves nothing behind; an archive it was to replace stays.
            if (rc != 0 && !existed) TryDelete(archive);
            return (rc, stats, error, Task.CompletedTask);
        }

        var staged = Path.Combine(dir.ToString(), Path.GetFileName(archive));
        Append($"Writing {Path.GetFileName(archive)} in {dir} first, then copying it: {why}");
        nint follow = Native.mc_follow_new(staged, archive, options.Overwrite);
        if (follow == 0) return (-1, default, Native.LastError(), Task.CompletedTask);
        var (frc, fstats, ferror) = await Task.Run(() =>
        {
            int r = Native.CompressFollowed(follow, inputs, inputs.Length, ref options, cb, out var s);
            return (r, s, r != 0 ? Native.LastError() : "");
        });
        if (frc != 0)
        {
            Native.mc_follow_free(follow);
            TryDelete(staged);
            return (frc, fstats, ferror, Task.CompletedTask);
        }
        return (0, fstats, "", CopyToDestinationAsync(follow, archive));
    }

    /// <summary>
    /// The copy of a staged archive to its destination, after the copies before it. CancelCopies
    /// stops it: the copy in progress is cancelled, a queued one never starts, and either ends in
    /// OperationCanceledException; a failed copy ends in an exception with the core's error.
    /// </summary>
    private async Task CopyToDestinationAsync(nint follow, string archive)
    {
        _copyQueued++;
        try
        {
            await _copyTurn.WaitAsync();
            _copyQueued--;
            try
            {
                if (CancelCopies) throw new OperationCanceledException();
                CopyRow.Visibility = Visibility.Visible;
                CopyText.Text = $"Copying {Path.GetFileName(archive)} to {Path.GetDirectoryName(archive)}" +
                                (_copyQueued > 0 ? $"; {_copyQueued} more waiting" : "");
                var copy = Task.Run(() => Native.mc_follow_copy(follow, null, IntPtr.Zero));
                bool cancelled = false;
                while (await Task.WhenAny(copy, Task.Delay(200)) != copy)
                    if (CancelCopies && !cancelled) { cancelled = true; Native.mc_follow_cancel(follow); }
                int rc = await copy;
                if (cancelled || CancelCopies) throw new OperationCanceledException();
                if (rc != 0) throw new IOException(Native.LastError());
                Append($"  Copied {Path.GetFileName(archive)} to {Path.GetDirectoryName(archive)}.");
            }
            finally
            {
                _copyTurn.Release();
                if (_copyQueued == 0) CopyRow.Visibility = Visibility.Collapsed;
            }
        }
        finally { Native.mc_follow_free(follow); }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A zip, 7z or tar file to a new .obrenix beside it.</summary>
    private async Task ConvertToObrenixAsync(string source)
    {
        if (_busy || !LicenseAllows(needsPro: true)) return;
        var archive = Native.WithArchiveExtension(source, ".obrenix");
        var opt = await BuildOptionsAsync(archive);
        if (!AskReplace(archive, ref opt)) return;

        SetBusy(true);
        Append($"Converting {source} to {archive} (level {opt.Level})...");
        _progressLabel = "Converting " + Path.GetFileName(source) + ": ";
        ProgressText.Text = _progressLabel + "starting...";
        var cb = MakeProgress();
        var (rc, stats, error) = await Task.Run(() =>
        {
            int r = Native.mc_convert_to_obrenix(source, archive, ref opt, cb, IntPtr.Zero, out var s);
            Native.Skipped = r == 0 && s.SkippedFiles > 0 ? Native.LastSkipped() : "";
            return (r, s, r != 0 ? Native.LastError() : "");
        });
        GC.KeepAlive(cb);
        SetBusy(false);

        if (rc != 0) { Fail("Conversion", error); return; }
        double pct = stats.BytesIn == 0 ? 0 : 100.0 * stats.BytesOut / stats.BytesIn;
        Finish($"Converted to {archive} in {FormatDuration(stats.Seconds)}: {stats.Files:N0} files, " +
               $"{FormatBytes(stats.BytesIn)} -> {FormatBytes(stats.BytesOut)} ({pct:0.0}% of the original size).");
        AppendSkipped(stats);
        ShowInBrowser(archive);
    }

    /// <summary>An .obrenix to a zip (2), 7z (3), tar.gz (5) or tar.xz (6) beside it.</summary>
    private async Task ConvertFromObrenixAsync(string archive, int format)
    {
        if (_busy || !LicenseAllows(needsPro: true)) return;
        var output = Native.WithArchiveExtension(archive, Native.FormatExtension(format));
        var kind = Native.FormatName(format);
        Native.mc_default_options(out var opt);
        if (!AskReplace(output, ref opt)) return;

        SetBusy(true);
        Append($"Converting {archive} to {output} ({kind})...");
        _progressLabel = "Converting " + Path.GetFileName(archive) + ": ";
        ProgressText.Text = _progressLabel + "starting...";
        var cb = MakeProgress();
        var (rc, stats, error, signed) = await Task.Run(() =>
        {
            int r = Native.mc_convert_from_obrenix(archive, output, format, ref opt, cb, IntPtr.Zero, out var s, out int wasSigned);
            return (r, s, r != 0 ? Native.LastError() : "", wasSigned != 0);
        });
        GC.KeepAlive(cb);
        SetBusy(false);

        if (rc != 0) { Fail("Conversion", error); return; }
        Finish($"Converted to {output} in {FormatDuration(stats.Seconds)}: {stats.Files:N0} files, " +
               $"{FormatBytes(stats.BytesOut)}.");
        if (signed)
            Append($"  {Path.GetFileName(archive)} is signed; a {kind} file cannot carry the signature, so {Path.GetFileName(output)} is not signed.");
    }

    /// <summary>The question CompressAsync asks before an existing file is replaced.</summary>
    private bool AskReplace(string path, ref Native.Options opt)
    {
        if (!File.Exists(path)) return true;
        if (MessageBox.Show(this,
                $"{path} already exists.\n\nReplace it? The old file is only removed once the new archive is complete.",
                "OBRENIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            Append("Cancelled: the archive was not replaced.");
            return false;
        }
        opt.Overwrite = 1;
        return true;
    }
}
