/*
 * Drives a two-panel folder comparison window. It collects the Source, Target and filter choices,
 * has the Native layer compare them, and shows one folder of the result at a time as rows shared
 * by two list views. Every action first recompares. Copy, restore and synch then ask Native for a
 * plan as JSON, confirm it with the user and run it on a worker thread, while a progress callback
 * posts updates back to the UI thread. The handle _h, the _busy and _jobRunning flags and
 * _comparedKey are shared by all steps, and a close requested while work holds the handle is
 * deferred until that work returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shell;
using Obrenix.Synch;

namespace Obrenix.Synch;

/// <summary>
/// The main window of OBRENIX Synch.
///
/// The top panel shows one folder of the Source and the same folder of the Target
/// side by side: every row is a file or folder with its size and date for both sides.
/// F5 copies the selection from the Source into the Target; Synch makes the Target
/// identical to the Source; F6 restores the selection from the Source, also over
/// newer Target copies.
///
/// This file is rendering, selection of folders and the confirmations.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry pairs the label shown in FilterBox with the preset name handed to Native.Preset.
    /// The order is the FilterBox item order, so SelectedIndex indexes straight into this array.
    /// Settings store the preset name, not the index, and an empty preset name adds no patterns.
    /// </summary>
    private static readonly (string label, string presets)[] Filters =
    [
        ("No filter", ""),
        ("Visual Studio / C++", "vs"),
        ("Unreal Engine", "unreal"),
        ("Git", "git"),
        ("Web (node)", "web")];

    /// <summary>
    /// Order matters: Shows switches on ViewBox.SelectedIndex, so index 1 is differences, 2 is
    /// Source-only and 3 is Target-only. A saved View outside 0 to 3 is clamped when loading.
    /// </summary>
    private static readonly string[] Views =
        ["All files", "Differences only", "Only in the Source", "Only in the Target"];

    /// <summary>
    /// Parallel file counts offered in WorkersBox. The 0 entry is shown as Automatic and is
    /// resolved by Workers into a native suggestion, so it never reaches a job as 0.
    /// </summary>
    private static readonly int[] WorkerChoices = [0, 1, 2, 4, 8, 16, 32];

    /// <summary>
    /// Loaded once when the window is built; SaveSettings writes it back after each successful
    /// compare and on close.
    /// </summary>
    private readonly SynchSettings _settings = SynchSettings.Load();
    /// <summary>
    /// Native session handle used by every compare, list, plan, apply, mkdir and delete call. It is
    /// opened here and closed only in Window_Closing, once no compare, delete or job is running.
    /// </summary>
    private readonly nint _h = Native.mc_synch_open();
    /// <summary>
    /// One collection feeds both list views, so a row is the same object on both sides; selection
    /// mirroring relies on that to add the same item to the other list.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = [];
    /// <summary>
    /// The default view of _rows, which both list views use, so its Filter hides rows on both
    /// panels at once.
    /// </summary>
    private readonly ICollectionView _view;

    private string _folder = "";              // path relative to both roots; "" is the root
    /// <summary>
    /// Empty until a compare succeeds and emptied again when one fails. Several handlers refuse to
    /// act while it is empty, and Exclude_LostFocus recompares only when OptionsKey differs from
    /// it.
    /// </summary>
    private string _comparedKey = "";         // the settings the current comparison was made with
    /// <summary>
    /// Roots as reported by the compare summary, used for the titles, for opening files and in the
    /// job view; they can differ from the typed text.
    /// </summary>
    private string _sourceRoot = "", _targetRoot = "";
    /// <summary>
    /// Taken from the summary's network flag; it switches confirmations to wording that says
    /// replaced or deleted Target files are gone for good.
    /// </summary>
    private bool _targetOnNetwork;
    private string _sortKey = "name";
    private bool _sortDesc;
    /// <summary>
    /// _busy covers a running compare or delete, and _jobRunning a running apply job.
    /// _closeAfterJob defers a close until either returns. The two _syncing flags keep the
    /// selection and scroll handlers from echoing each other's changes.
    /// </summary>
    private bool _busy, _jobRunning, _closeAfterJob, _syncingSelection, _syncingScroll;
    private int _focusSide;                   // 0 = Source panel, 1 = Target panel
    /// <summary>
    /// True while the constructor fills the controls, so Options_Changed ignores the change events
    /// that this filling raises.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Kept in a field so the callback delegate handed to native code stays referenced while the
    /// call runs; each compare or job replaces it.
    /// </summary>
    private Native.SynchProgress? _progress;

    public MainWindow()
    {
        InitializeComponent();
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = o => o is Row r && Shows(r);
        SourceList.ItemsSource = _rows;
        TargetList.ItemsSource = _rows;

        _loading = true;
        foreach (var (label, _) in Filters)
            FilterBox.Items.Add(label);
        // A saved preset that matches no entry gives -1 from FindIndex, which Math.Max turns into
        // No filter.
        FilterBox.SelectedIndex = Math.Max(0,
            Array.FindIndex(Filters, f => f.presets == _settings.Filter));
        foreach (var v in Views)
            ViewBox.Items.Add(v);
        ViewBox.SelectedIndex = Math.Clamp(_settings.View, 0, Views.Length - 1);
        foreach (var w in WorkerChoices)
            WorkersBox.Items.Add(w == 0 ? "Automatic" : w.ToString());
        // IndexOf gives -1 for a saved worker count not offered in WorkerChoices, which falls back
        // to Automatic.
        WorkersBox.SelectedIndex = Math.Max(0, Array.IndexOf(WorkerChoices, _settings.Workers));
        ExcludeBox.Text = _settings.Exclude;
        ContentBox.IsChecked = _settings.Content;
        DeleteAllBox.IsChecked = _settings.DeleteWithoutList;
        foreach (var s in _settings.RecentSources)
            SourceBox.Items.Add(s);
        foreach (var t in _settings.RecentTargets)
            TargetBox.Items.Add(t);
        SourceBox.Text = _settings.Source;
        TargetBox.Text = _settings.Target;
        // Saved sizes below the window's minimums are ignored, and the size from the XAML stands.
        if (_settings.Width >= MinWidth && _settings.Height >= MinHeight)
        {
            Width = _settings.Width;
            Height = _settings.Height;
        }
        if (_settings.Maximized)
            WindowState = WindowState.Maximized;
        _loading = false;

        StatusText.Text = "Choose a Source folder and a Target folder, then Compare. "
            + "Blue: only on that side. Red: on both sides but different.";

        // Compares automatically at start only when both remembered folders still exist, so a
        // missing folder leaves the window idle with the hint text instead of showing an error.
        Loaded += async (_, _) =>
        {
            if (_settings.Source.Length > 0 && _settings.Target.Length > 0
                && Directory.Exists(_settings.Source) && Directory.Exists(_settings.Target))
                await CompareAsync();
        };
    }

    /// <summary>
    /// Shows text in the status line in the theme's critical colour; Status does the same with a
    /// chosen tone.
    /// </summary>
    public void ReportError(string text)
    {
        StatusText.Text = text;
        Theme.Fg(StatusText, "SystemFillColorCriticalBrush");
    }

    private void Status(string text, string tone = "TextFillColorSecondaryBrush")
    {
        StatusText.Text = text;
        Theme.Fg(StatusText, tone);
    }

    /// <summary>
    /// Opens the link's address with the shell. A failure to start it is swallowed, and the event
    /// is marked handled either way, so the window itself never navigates.
    /// </summary>
    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
        e.Handled = true;
    }

    /// <summary>
    /// Builds the newline-separated exclude list for the compare: first the preset's patterns from
    /// Native.Preset, then each ';'-separated pattern typed by the user, trimmed, with empty
    /// entries dropped. For example, Git plus ' bin ; obj;;' gives the Git preset text followed by
    /// bin and obj, each ending in a newline. A SelectedIndex of -1 is read as No filter.
    /// </summary>
    private string ExcludePatterns()
    {
        var sb = new System.Text.StringBuilder();
        string preset = Filters[Math.Max(0, FilterBox.SelectedIndex)].presets;
        if (preset.Length > 0)
            sb.Append(Native.Preset(preset));
        foreach (var p in ExcludeBox.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            sb.Append(p).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Fingerprint of the inputs a compare depends on. The worker count and the view are left out;
    /// in this window they are only used when running a job and when filtering rows.
    /// </summary>
    private string OptionsKey() =>
        SourceBox.Text.Trim() + "|" + TargetBox.Text.Trim() + "|" + ExcludePatterns() + "|" + (ContentBox.IsChecked == true);

    /// <summary>
    /// Resolves the worker count for a job. A fixed choice is used as is; Automatic asks the native
    /// side for a suggestion for the compared roots and raises any answer below 1 to 1.
    /// </summary>
    private int Workers()
    {
        int w = WorkerChoices[Math.Max(0, WorkersBox.SelectedIndex)];
        return w == 0 ? Math.Max(1, Native.mc_synch_suggested_workers(_sourceRoot, _targetRoot)) : w;
    }

    /// <summary>
    /// Copies every control's state into the settings and writes them. Width and height are taken
    /// only in the normal window state, so closing while maximized or minimized keeps the last
    /// normal size.
    /// </summary>
    private void SaveSettings()
    {
        _settings.Source = SourceBox.Text.Trim();
        _settings.Target = TargetBox.Text.Trim();
        _settings.Filter = Filters[Math.Max(0, FilterBox.SelectedIndex)].presets;
        _settings.Exclude = ExcludeBox.Text;
        _settings.Content = ContentBox.IsChecked == true;
        _settings.View = Math.Max(0, ViewBox.SelectedIndex);
        _settings.Workers = WorkerChoices[Math.Max(0, WorkersBox.SelectedIndex)];
        _settings.DeleteWithoutList = DeleteAllBox.IsChecked == true;
        _settings.Maximized = WindowState == WindowState.Maximized;
        if (WindowState == WindowState.Normal)
        {
            _settings.Width = Width;
            _settings.Height = Height;
        }
        _settings.Save();
    }

    /// <summary>
    /// Moves path to the front of the recent list, dropping any earlier entry that differs only in
    /// case, and keeps at most 12 entries. With 12 entries and a new path, the new one goes first
    /// and the oldest is cut. The text shown in the box is saved before the items are rebuilt and
    /// put back afterwards.
    /// </summary>
    private static void Remember(ComboBox box, List<string> recent, string path)
    {
        recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, path);
        if (recent.Count > 12) recent.RemoveRange(12, recent.Count - 12);
        string current = box.Text;
        box.Items.Clear();
        foreach (var r in recent) box.Items.Add(r);
        box.Text = current;
    }

    // ------------------------------------------------------------ window state

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // While a compare, delete or job holds the handle, the close is always cancelled. After a
        // Yes, the work is told to stop, and _closeAfterJob makes CompareAsync, Delete_Click or
        // RunJob call Close again when the work returns. At that point this method finds nothing
        // running, saves the settings and releases the handle.
        if (_jobRunning || _busy)
        {
            if (MessageBox.Show(this,
                    "OBRENIX Synch is still working. Stop it and close?\n\nWhat is done stays done; the files being copied are removed.",
                    "OBRENIX Synch", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _closeAfterJob = true;
            Native.mc_synch_cancel(_h);
            e.Cancel = true;
            return;
        }
        // Settings are saved before the handle is closed; this is the only place _h is closed.
        SaveSettings();
        Native.mc_synch_close(_h);
    }

    // ------------------------------------------------------------- comparison

    private void PickSource_Click(object sender, RoutedEventArgs e) =>
        Pick(SourceBox, "Choose the Source folder (copied from, never changed)");

    private void PickTarget_Click(object sender, RoutedEventArgs e) =>
        Pick(TargetBox, "Choose the Target folder (brought in step with the Source)");

    /// <summary>
    /// Starts the dialog in the folder already typed, when that folder exists. After a folder is
    /// picked, it compares right away if the other box is filled too.
    /// </summary>
    private async void Pick(ComboBox box, string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (Directory.Exists(box.Text.Trim())) dialog.InitialDirectory = box.Text.Trim();
        if (dialog.ShowDialog(this) != true) return;
        box.Text = dialog.FolderName;
        if (SourceBox.Text.Trim().Length > 0 && TargetBox.Text.Trim().Length > 0)
            await CompareAsync();
    }

    /// <summary>
    /// Ignored while a compare, delete or job runs, so the boxes never change under running work.
    /// </summary>
    private async void Swap_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _jobRunning) return;
        (SourceBox.Text, TargetBox.Text) = (TargetBox.Text, SourceBox.Text);
        await CompareAsync();
    }

    private async void Options_Changed(object sender, RoutedEventArgs e)
    {
        // Option changes recompare only after a first successful compare (a non-empty
        // _comparedKey), and never during construction or while work runs. Before that, a changed
        // option simply waits for the next Compare.
        if (_loading || _busy || _jobRunning || _comparedKey.Length == 0) return;
        await CompareAsync();                     // recompares with the new settings
    }

    /// <summary>
    /// The exclude text is checked when focus leaves the box, not on each keystroke. Only text that
    /// changes OptionsKey triggers a recompare; adding a trailing ';' gives the same patterns and
    /// does nothing.
    /// </summary>
    private void Exclude_LostFocus(object sender, RoutedEventArgs e)
    {
        if (OptionsKey() != _comparedKey) Options_Changed(sender, e);
    }

    private void View_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_view is null) return;                // fires while the window is being built
        // Refreshing re-runs Shows over the shared view; no recompare is needed, because views
        // only filter rows already loaded.
        _view.Refresh();
    }

    /// <summary>
    /// Decides which rows the view filter keeps. The Up row stays in every filtered view. Views 2
    /// and 3 also keep folders present on that side whose Missing count is above zero.
    /// </summary>
    private bool Shows(Row r) => ViewBox.SelectedIndex switch
    {
        1 => r.IsDifference,
        2 => r.IsUp || r.State == Row.SourceOnly || (r.IsDir && r.Missing > 0 && r.InSource),
        3 => r.IsUp || r.State == Row.TargetOnly || (r.IsDir && r.Missing > 0 && r.InTarget),
        _ => true,
    };

    /// <summary>
    /// The Compare button doubles as Stop: a click during a compare asks the native side to cancel.
    /// A compare that ends with code 1 is reported as stopped.
    /// </summary>
    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        if (_jobRunning) return;
        if (_busy) { Native.mc_synch_cancel(_h); return; }
        await CompareAsync();
    }

    /// <summary>
    /// Besides setting the flag, it switches the Compare caption to Stop and disables Repair, Synch
    /// and Swap while busy. Clearing busy also clears the progress text.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        CompareButton.Content = busy ? "Stop" : "Compare";
        RepairButton.IsEnabled = SynchButton.IsEnabled = SwapButton.IsEnabled = !busy;
        if (!busy) BusyText.Text = "";
    }

    /// <summary>
    /// Runs a full compare on a worker thread. On success it records the options key, remembers
    /// both paths, saves settings, writes the summary line and reloads the current folder. It
    /// returns false when it refused to start, was stopped, failed, or could not read the summary;
    /// every action awaits it through EnsureCompared and stops on false.
    /// </summary>
    private async Task<bool> CompareAsync()
    {
        if (_busy || _jobRunning) return false;
        // Quotes around a pasted path are stripped, and the cleaned text is written back to the
        // boxes before comparing.
        string src = SourceBox.Text.Trim().Trim('"');
        string tgt = TargetBox.Text.Trim().Trim('"');
        if (src.Length == 0 || tgt.Length == 0)
        {
            ReportError("Choose a Source folder and a Target folder first.");
            return false;
        }
        SourceBox.Text = src;
        TargetBox.Text = tgt;

        string exclude = ExcludePatterns();
        int content = ContentBox.IsChecked == true ? 1 : 0;
        // The key is taken before the compare starts, so it matches the options this compare
        // really used even if a control changes while it runs.
        string key = OptionsKey();
        SetBusy(true);
        Status("Comparing...");
        DateTime t0 = DateTime.UtcNow;
        // The callback runs on the native call's thread, so it only builds the text there and
        // posts the update to the dispatcher. The posted update is dropped if the compare has
        // already finished.
        _progress = (phase, done, total, bytesDone, bytesTotal, current, user) =>
        {
            string text = phase == "scanning"
                ? $"Reading the folders: {done:N0} found"
                : total > 0
                    ? $"Comparing content: {done:N0} of {total:N0} files"
                    : "Comparing...";
            Dispatcher.InvokeAsync(() => { if (_busy) BusyText.Text = text; });
            return 1;
        };

        var cb = _progress;
        // The blocking native compare runs on the thread pool so the window stays responsive.
        // IntPtr.Zero is the user value the callback receives back.
        int rc = await Task.Run(() => Native.mc_synch_compare(_h, src, tgt, content,
            exclude, cb, IntPtr.Zero));
        // The error text is read right after the call, before SetBusy and any other native call.
        string err = rc != 0 ? Native.LastError() : "";
        SetBusy(false);
        // A close requested during the compare is carried out here, and the result is discarded.
        if (_closeAfterJob) { Close(); return false; }
        if (rc != 0)
        {
            // A failed or stopped compare forgets the key and empties the panels, and
            // Options_Changed stops recomparing until a compare succeeds.
            _comparedKey = "";
            _rows.Clear();
            if (rc == 1)
                Status("Compare stopped.");
            else
                ReportError(err);
            return false;
        }
        _comparedKey = key;
        Remember(SourceBox, _settings.RecentSources, src);
        Remember(TargetBox, _settings.RecentTargets, tgt);
        SaveSettings();

        // The summary is a JSON document owned by this using block; when it is null, summaryError
        // holds the message.
        using (var summary = Native.Summary(_h, out string? summaryError))
        {
            if (summary is null)
            {
                ReportError(summaryError);
                return false;
            }
            var s = summary.RootElement;
            // The roots come from the summary and fall back to the typed paths when the summary
            // holds null strings.
            _sourceRoot = s.GetProperty("source").GetString() ?? src;
            _targetRoot = s.GetProperty("target").GetString() ?? tgt;
            _targetOnNetwork = s.GetProperty("network").GetBoolean();
            ulong onlyThere = s.GetProperty("sourceOnly").GetUInt64();
            ulong onlyHere = s.GetProperty("targetOnly").GetUInt64();
            ulong differ = s.GetProperty("different").GetUInt64();
            ulong same = s.GetProperty("same").GetUInt64();
            ulong unreadable = s.GetProperty("unreadable").GetUInt64();

            var line = new System.Text.StringBuilder();
            // When nothing is one-sided, different or unreadable, the line only reports the
            // matching count. Otherwise it lists each count, with byte sizes for Source-only and
            // different entries. For example, 3 Source-only, 0 Target-only and 1 different give
            // the detailed line.
            if (onlyThere + onlyHere + differ + unreadable == 0)
                line.Append($"The folders are the same ({same:N0} files and folders). ");
            else
            {
                line.Append($"Only in the Source: {onlyThere:N0} ({Bytes(s.GetProperty("sourceOnlyBytes").GetUInt64())})   ");
                line.Append($"Only in the Target: {onlyHere:N0}   ");
                line.Append($"Different: {differ:N0} ({Bytes(s.GetProperty("differentBytes").GetUInt64())})   Same: {same:N0}");
                if (unreadable > 0) line.Append($"   Could not be read: {unreadable:N0}");
                line.Append(". ");
            }
            line.Append($"Compared in {(DateTime.UtcNow - t0).TotalSeconds:0.0} s");
            line.Append(content != 0 ? " (content too)." : " (size and time stamp).");
            if (_targetOnNetwork)
                line.Append(" The Target is on a network drive: what a Synch deletes or replaces there is gone for good.");
            if (s.GetProperty("sourceEmpty").GetBoolean())
                line.Append(" The Source is empty.");
            // Any unreadable entry switches the summary line to the caution colour.
            Status(line.ToString(), unreadable > 0 ? "SystemFillColorCautionBrush" : "TextFillColorSecondaryBrush");
        }

        // Reloads the folder shown before and keeps its selection; LoadFolder walks up if that
        // folder vanished from both sides.
        LoadFolder(_folder, keepSelection: true);
        return true;
    }

    /// <summary>
    /// Every action calls this, and it always runs a fresh compare, so plans come from a compare
    /// made just before the action, not from the rows on screen.
    /// </summary>
    private Task<bool> EnsureCompared() => CompareAsync();

    /// <summary>Human readable file size.</summary>
    public static string Bytes(ulong b)
    {
        // Values under 1024 are printed as bytes. Larger ones are divided by 1024 until they fall
        // below 1024 or reach TB. For example, 1536 gives 1.5 KB, 5368709120 gives 5 GB, and
        // anything past 1024 TB still prints in TB.
        if (b < 1024) return $"{b} B";
        double v = b;
        string[] units = ["KB", "MB", "GB", "TB"];
        int u = -1;
        do { v /= 1024; u++; } while (v >= 1024 && u < units.Length - 1);
        return $"{v:0.#} {units[u]}";
    }

    /// <summary>
    /// Fills both panels with one folder of the last compare. It asks the native side for the
    /// folder's rows as JSON, sorts them, puts the Up row first below the root, updates the titles
    /// and restores the selection. keepSelection carries selected rows over by relative path, and
    /// select marks one more row, which GoUp uses to highlight the folder it came from.
    /// </summary>
    private void LoadFolder(string folder, bool keepSelection = false, string? select = null)
    {
        // Remember what is selected before the lists change.
        var keep = keepSelection
            ? SelectedRows().Select(r => r.Rel).ToHashSet()
            : new HashSet<string>();

        var rows = new List<Row>();
        while (true)
        {
            rows.Clear();
            using var doc = Native.List(_h, folder, out string err);
            if (doc is null) { ReportError(err); return; }
            foreach (var e in doc.RootElement.EnumerateArray())
                rows.Add(Row.From(e));
            // An empty listing of a subfolder means it is gone from both sides, so the loop climbs
            // one level at a time. A vanished a/b/c tries a/b, then a, then the root, whose
            // listing ends the loop even when empty.
            if (rows.Count > 0 || folder.Length == 0) break;
            folder = ParentRel(folder);          // the folder is gone from both sides
        }
        _folder = folder;
        rows = Sorted(rows);
        // The Up row is inserted after sorting, so it always stays first.
        if (folder.Length > 0) rows.Insert(0, Row.Up());

        _rows.Clear();
        foreach (var r in rows) _rows.Add(r);

        // Relative paths use '/'; the titles show them with backslashes after the root, so a/b is
        // shown as \a\b.
        string rel = folder.Length == 0 ? "" : "\\" + folder.Replace('/', '\\');
        SourceTitle.Text = "SOURCE   " + _sourceRoot + rel;
        TargetTitle.Text = "TARGET   " + _targetRoot + rel;
        SourceTitle.ToolTip = SourceTitle.Text;
        TargetTitle.ToolTip = TargetTitle.Text;

        // Both lists are selected under the guard; otherwise List_SelectionChanged would mirror
        // each addition back.
        _syncingSelection = true;
        SourceList.SelectedItems.Clear();
        TargetList.SelectedItems.Clear();
        foreach (var r in _rows)
            if (keep.Contains(r.Rel) || (select is not null && r.Rel == select))
            {
                SourceList.SelectedItems.Add(r);
                TargetList.SelectedItems.Add(r);
            }
        _syncingSelection = false;

        // If nothing was kept, the first row the view filter shows is selected on the focused
        // panel. The selection is then scrolled into view.
        var side = _focusSide == 0 ? SourceList : TargetList;
        if (side.SelectedItems.Count == 0 && _view.Cast<object>().FirstOrDefault() is Row first)
            side.SelectedItem = first;
        if (side.SelectedItem is not null)
            side.ScrollIntoView(side.SelectedItem);
    }

    /// <summary>
    /// Folders always come before files. Within each group, rows sort by the chosen key, with size
    /// and time taken as the larger of the two sides, and the name ascending breaks ties. Sorting
    /// by size ascending, a file whose larger side is 4 KB comes before one whose larger side is 10
    /// KB.
    /// </summary>
    private List<Row> Sorted(List<Row> rows)
    {
        var comparer = StringComparer.CurrentCultureIgnoreCase;
        var ordered = rows.OrderBy(r => r.IsDir ? 0 : 1);
        ordered = _sortKey switch
        {
            "size" => (_sortDesc ? ordered.ThenByDescending(r => Math.Max(r.SrcSize, r.TgtSize)) : ordered.ThenBy(r => Math.Max(r.SrcSize, r.TgtSize))),
            "time" => (_sortDesc ? ordered.ThenByDescending(r => Math.Max(r.SrcTime, r.TgtTime)) : ordered.ThenBy(r => Math.Max(r.SrcTime, r.TgtTime))),
            _ => (_sortDesc ? ordered.ThenByDescending(r => r.Name, comparer) : ordered.ThenBy(r => r.Name, comparer)),
        };
        return ordered.ThenBy(r => r.Name, comparer).ToList();
    }

    private void Header_Click(object sender, RoutedEventArgs e)
    {
        // Only clicks on a column header reach the sort. Clicking the current column flips the
        // direction, a different column starts ascending, and a header other than Name, Size or
        // Modified is ignored.
        if (e.OriginalSource is not GridViewColumnHeader { Column: { } col }) return;
        string key = (col.Header as string) switch
        {
            "Size" => "size",
            "Modified" => "time",
            "Name" => "name",
            _ => "",
        };
        if (key.Length == 0) return;
        _sortDesc = key == _sortKey ? !_sortDesc : false;
        _sortKey = key;
        // Rows are re-sorted now only when a compare result exists; otherwise the new order
        // applies at the next load.
        if (_comparedKey.Length > 0) LoadFolder(_folder, keepSelection: true);
    }

    /// <summary>
    /// Drops the last '/' segment: a/b/c gives a/b, and a single name gives the root.
    /// </summary>
    private static string ParentRel(string rel)
    {
        int i = rel.LastIndexOf('/');
        return i < 0 ? "" : rel[..i];
    }

    /// <summary>
    /// The Up row goes to the parent and a folder row opens that folder; a file row does nothing
    /// here, since F3 opens files.
    /// </summary>
    private void Open(Row r)
    {
        if (r.IsUp) { GoUp(); return; }
        if (r.IsDir) LoadFolder(r.Rel);
    }

    /// <summary>
    /// Returns to the parent and selects the folder just left; at the root it does nothing.
    /// </summary>
    private void GoUp()
    {
        if (_folder.Length == 0) return;
        string before = _folder;
        LoadFolder(ParentRel(_folder), select: before);
    }

    private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem { DataContext: Row r }) Open(r);
    }

    /// <summary>The selection on the focused panel; both panels select together.</summary>
    private IEnumerable<Row> SelectedRows()
    {
        // Both lists hold the same selection, so reading the focused one is enough. The Up row is
        // never returned, so no action can target it.
        var list = _focusSide == 0 ? SourceList : TargetList;
        foreach (var o in list.SelectedItems)
            if (o is Row r && !r.IsUp) yield return r;
    }

    /// <summary>
    /// Remembers the last focused panel, which decides the side for deleting, new folders, opening
    /// files and reading the selection.
    /// </summary>
    private void List_GotFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        _focusSide = sender == TargetList ? 1 : 0;

    /// <summary>The two panels show the same folder: selecting a row selects its twin too.</summary>
    private void List_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The guard stops the change made to the other list from raising this handler again in a
        // loop.
        if (_syncingSelection) return;
        _syncingSelection = true;
        var other = sender == SourceList ? TargetList : SourceList;
        // Removed items are removed and added items added on the other side, so both lists keep
        // identical selections without resetting the whole selection.
        foreach (var o in e.RemovedItems) other.SelectedItems.Remove(o);
        foreach (var o in e.AddedItems)
            if (!other.SelectedItems.Contains(o)) other.SelectedItems.Add(o);
        _syncingSelection = false;
    }

    private void List_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // Any scroll change triggers this, but only the vertical position is mirrored; the guard
        // keeps the mirrored scroll from echoing back.
        if (_syncingScroll || (e.VerticalChange == 0 && e.HorizontalChange == 0)) return;
        var other = sender == SourceList ? TargetList : SourceList;
        var sv = FindScroller(other);
        if (sv is null) return;
        _syncingScroll = true;
        sv.ScrollToVerticalOffset(e.VerticalOffset);
        _syncingScroll = false;
    }

    /// <summary>
    /// Depth-first search of the visual tree for the first ScrollViewer inside the list; it returns
    /// null when no such child has been built yet.
    /// </summary>
    private static ScrollViewer? FindScroller(DependencyObject d)
    {
        if (d is ScrollViewer sv) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            if (FindScroller(VisualTreeHelper.GetChild(d, i)) is { } found) return found;
        return null;
    }

    // -------------------------------------------------------------- keyboard

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Alt+F4 is reported as SystemKey, not Key; it must close the window, not a folder.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Delete, Enter, Backspace and Tab only act on the panels. Everywhere else
        // they are left to whatever has focus.
        bool commander = Keyboard.FocusedElement is DependencyObject m
            && (IsWithin(m, SourceList) || IsWithin(m, TargetList));
        if (SynchView.Visibility == Visibility.Visible)
            return;              // F5, F6 and the rest only mean something on the comparison
        // Keys not listed fall to default, which returns without setting Handled, so typing in the
        // boxes and system keys such as Alt+F4 keep working.
        switch (key)
        {
            case Key.F3:
                View_Click(this, e);
                break;
            case Key.F5:
                Copy_Click(this, e);
                break;
            case Key.F6:
                RestoreSelected_Click(this, e);
                break;
            case Key.F7:
                Mkdir_Click(this, e);
                break;
            case Key.F8:
                Delete_Click(this, e);
                break;
            case Key.F9:
                // Shift+F9 runs Repair, and plain F9 runs a Synch.
                if (shift) Repair_Click(this, e); else Synch_Click(this, e);
                break;
            case Key.U when ctrl:
                Swap_Click(this, e);
                break;
            case Key.R when ctrl:
                Compare_Click(this, e);
                break;
            case Key.Delete when commander:
                Delete_Click(this, e);
                break;
            case Key.Enter when commander:
                // Enter opens the focused panel's current row, the same as a double click.
                if ((_focusSide == 0 ? SourceList : TargetList).SelectedItem is Row row) Open(row);
                break;
            case Key.Back when commander:
                GoUp();
                break;
            // Tab jumps to the twin panel and focuses the container of its selected row, so arrow
            // keys continue from the selection. When that container is not generated, only the
            // list gets focus. Ctrl+Tab is left to its usual behaviour.
            case Key.Tab when commander && !ctrl:
                var other = _focusSide == 0 ? TargetList : SourceList;
                other.Focus();
                if (other.SelectedItem is Object o
                    && other.ItemContainerGenerator.ContainerFromItem(o) is ListViewItem item)
                    item.Focus();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Walks up from d towards the panel, taking the visual parent for visual elements and the
    /// logical parent for others, such as text content elements, so focus inside those is still
    /// traced to the list.
    /// </summary>
    private static bool IsWithin(DependencyObject d, DependencyObject parent)
    {
        for (var cur = d; cur is not null; cur = cur is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
            if (cur == parent) return true;
        return false;
    }

    /// <summary>
    /// F3 opens the first selected row with the shell. The root comes from the focused side when
    /// the row exists there, otherwise from the other side; in the Target panel, a Source-only row
    /// opens the Source copy.
    /// </summary>
    private async void View_Click(object sender, RoutedEventArgs e)
    {
        await Task.Yield();
        var r = SelectedRows().FirstOrDefault();
        if (r is null || _comparedKey.Length == 0) return;
        string path = Path.Combine((_focusSide == 1 ? r.InTarget : !r.InSource) ? _targetRoot : _sourceRoot,
            r.Rel.Replace('/', '\\'));
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { ReportError($"Cannot open {path}: {ex.Message}"); }
    }

    // ---------------------------------------------------------------- actions

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _jobRunning || !await EnsureCompared()) return;
        var rels = SelectedRows().Select(r => r.Rel).ToList();
        if (rels.Count == 0) { ReportError("Select the files or folders to copy first."); return; }

        // The plan is built from the selected relative paths joined by newlines. Its JSON gives
        // counts of new and replaced files, the bytes of both, and the Target copies kept because
        // they are newer.
        using var plan = Native.Plan(_h, Native.ModeCopySelected, string.Join("\n", rels), out string perr);
        if (plan is null) { ReportError(perr); return; }
        var p = plan.RootElement;
        ulong copy = p.GetProperty("copyFiles").GetUInt64();
        ulong repl = p.GetProperty("replaceFiles").GetUInt64();
        ulong keptNewer = p.GetProperty("keptNewer").GetUInt64();
        ulong bytes = p.GetProperty("copyBytes").GetUInt64() + p.GetProperty("replaceBytes").GetUInt64();
        // Folder items with action 0, which Restore labels copy, can come with zero file counts.
        // Checking for them keeps a folder-only copy from being reported as nothing to do.
        bool makesEmptyDir = p.GetProperty("items").EnumerateArray()
            .Any(i => i.GetProperty("a").GetInt32() == 0 && i.GetProperty("dir").GetBoolean());

        if (copy + repl == 0 && !makesEmptyDir)
        {
            Status(keptNewer > 0
                ? $"Nothing to copy: the Target copy is newer ({keptNewer:N0}), so it is kept. Use F6 Restore selected to overwrite it."
                : "Nothing to copy: the selection is the same in the Target.");
            return;
        }

        // Example: 3 new and 2 replaced files of 1572864 bytes together ask to copy 3 new file(s)
        // and replace 2 older file(s), 1.5 MB.
        string prompt = $"Copy to the Target: {copy:N0} new file(s), replace {repl:N0} older file(s), {Bytes(bytes)}?";
        if (keptNewer > 0)
            prompt += $"\n\n{keptNewer:N0} newer Target cop{(keptNewer == 1 ? "y is" : "ies are")} kept.";
        if (repl > 0)
            prompt += _targetOnNetwork
                ? "\n\nThe Target is on a network drive: replaced files are gone for good."
                : "\n\nReplaced files go to the Recycle Bin.";
        if (MessageBox.Show(this, prompt, "F5 Copy", MessageBoxButton.OKCancel,
                MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // F5 copies exactly what is selected; it never deletes, whatever is checked.
        await RunJob("Copy", keep: "", noDelete: true);
    }

    /// <summary>
    /// F6 builds a restore plan from the selected paths, and Restore then lets the user choose
    /// items and runs the job.
    /// </summary>
    private async void RestoreSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _jobRunning || !await EnsureCompared()) return;
        var rels = SelectedRows().Select(r => r.Rel).ToList();
        if (rels.Count == 0) { ReportError("Select the files or folders to restore first."); return; }
        await Restore(rels);
    }

    /// <summary>
    /// F7 creates a folder inside the folder shown, on the side of the last focused panel, then
    /// recompares to show it.
    /// </summary>
    private async void Mkdir_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _jobRunning || !await EnsureCompared()) return;
        int side = _focusSide;
        string? name = Dialogs.AskText(this, "New folder", $"New folder in the {(side == 0 ? "Source" : "Target")} here:", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        // Names with characters invalid in file names, such as '/', '\' or ':', and the dot names
        // are refused, so the new path adds exactly one level below the current folder.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
        {
            ReportError($"Not a folder name: {name}");
            return;
        }
        // Relative paths are joined with '/', the separator every Rel in this window uses.
        string rel = _folder.Length == 0 ? name : _folder + "/" + name;
        if (Native.mc_synch_mkdir(_h, side, rel) != 0)
        {
            ReportError(Native.LastError());
            return;
        }
        await CompareAsync();
    }

    /// <summary>
    /// F8 deletes the selection from the focused side only.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _jobRunning || !await EnsureCompared()) return;
        int side = _focusSide;
        // Only files and folders that side has; the other side keeps its copies.
        var items = SelectedRows()
            .Where(i => side == 0 ? i.InSource : i.InTarget)
            .ToList();
        if (items.Count == 0)
        {
            ReportError($"Select something in the {(side == 0 ? "Source" : "Target")} panel to delete first.");
            return;
        }
        // Only the Target's network flag is known from the summary, so the Source prompt states
        // the network case as a condition.
        bool permanent = side == 1 && _targetOnNetwork;
        string what = items.Count == 1 ? items[0].Name : $"{items.Count:N0} items";
        string prompt = $"Delete {what} from the {(side == 0 ? "Source" : "Target")}?\n\n"
            + (permanent ? "This folder is on a network drive: it is deleted for good."
                : side == 1 ? "It goes to the Recycle Bin."
                : "It goes to the Recycle Bin (deleted for good if the Source is on a network drive).");
        if (side == 0)
            prompt += "\n\nThis changes the Source, which a Synch never does.";
        if (MessageBox.Show(this, prompt, "F8 Delete", MessageBoxButton.OKCancel,
                side == 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.OK) return;

        string paths = string.Join("\n", items.Select(n => n.Rel));
        // Busy while the delete runs, so no compare or close uses the handle meanwhile.
        SetBusy(true);
        int rc = await Task.Run(() => Native.mc_synch_delete(_h, side, paths));
        string err = rc != 0 ? Native.LastError() : "";
        SetBusy(false);
        if (_closeAfterJob) { Close(); return; }
        // The recompare sets its own status line, so the delete error is reported after it to stay
        // visible.
        await CompareAsync();
        if (rc != 0) ReportError("Not everything was deleted:\n" + err);
    }

    /// <summary>
    /// Synch asks for a full plan. When the plan comes back null, the refusal text goes both to the
    /// status line and to a message box.
    /// </summary>
    private async void Synch_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _jobRunning || !await EnsureCompared()) return;
        using var plan = Native.Plan(_h, Native.ModeSynch, "", out string perr);
        if (plan is null)
        {
            ReportError(perr);
            MessageBox.Show(this, perr, "Synch refused", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var p = plan.RootElement;
        ulong copy = p.GetProperty("copyFiles").GetUInt64();
        ulong repl = p.GetProperty("replaceFiles").GetUInt64();
        ulong delF = p.GetProperty("deleteFiles").GetUInt64();
        ulong delD = p.GetProperty("deleteDirs").GetUInt64();
        ulong keptNewer = p.GetProperty("keptNewer").GetUInt64();
        var items = p.GetProperty("items").EnumerateArray().ToList();
        // As in Copy_Click, folder items with action 0 count as work even when all file counts are
        // zero.
        bool hasDirCopy = items.Any(i => i.GetProperty("a").GetInt32() == 0
                                        && i.GetProperty("dir").GetBoolean());

        if (copy + repl + delF + delD == 0 && !hasDirCopy)
        {
            Status(keptNewer <= 0
                ? "The Target is already in step with the Source."
                : $"The Target is already in step; {keptNewer:N0} newer Target cop{(keptNewer == 1 ? "y is" : "ies are")} kept (Repair / restore would overwrite them).",
                "SystemFillColorSuccessBrush");
            return;
        }

        string keep = "";
        // When deletes are planned and the delete-without-list box is unchecked, the items with
        // action 3 are shown to the user. Cancelling aborts the Synch; otherwise the returned
        // paths are joined with newlines and passed on as keep. With the box checked, keep stays
        // empty.
        if (delF + delD > 0 && DeleteAllBox.IsChecked != true)
        {
            var deletes = items.Where(i => i.GetProperty("a").GetInt32() == 3)
                .Select(i => new PlanItem(i.GetProperty("rel").GetString() ?? "",
                    i.GetProperty("dir").GetBoolean(), i.GetProperty("bytes").GetUInt64(), false, ""))
                .ToList();
            var wanted = ListDialog.AskDeletes(this, deletes, copy, repl, keptNewer,
                !p.GetProperty("trash").GetBoolean());
            if (wanted is null)
            {
                Status("Synch cancelled: nothing was changed.");
                return;
            }
            keep = string.Join("\n", wanted);
        }
        // Only this call passes noDelete as false; Copy and Restore always pass true.
        await RunJob("Synch", keep, noDelete: false);
    }

    /// <summary>
    /// Shift+F9 restores with an empty selection, unlike F6, which passes the selected paths.
    /// </summary>
    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _jobRunning || !await EnsureCompared()) return;
        await Restore(new List<string>());
    }

    /// <summary>
    /// Shared by F6 and Repair. It builds a restore plan, keeps only the action 0 and 1 items,
    /// labelled copy and replace, and lets the user pick from them. It then builds a second plan
    /// from the chosen paths and starts the job only after that second Plan call returns a
    /// document.
    /// </summary>
    private async Task Restore(List<string> selection)
    {
        using var plan = Native.Plan(_h, Native.ModeRestore, string.Join("\n", selection), out string perr);
        if (plan is null) { ReportError(perr); return; }
        var items = plan.RootElement.GetProperty("items").EnumerateArray()
            .Where(i => i.GetProperty("a").GetInt32() is 0 or 1)
            .Select(i => new PlanItem(i.GetProperty("rel").GetString() ?? "", i.GetProperty("dir").GetBoolean(),
                i.GetProperty("bytes").GetUInt64(), i.GetProperty("newer").GetBoolean(),
                i.GetProperty("a").GetInt32() == 0 ? "copy" : "replace"))
            .ToList();
        if (items.Count == 0)
        {
            Status("Nothing to restore: the Source and the Target already match there.", "SystemFillColorSuccessBrush");
            return;
        }

        var chosen = ListDialog.AskRestore(this, items, !plan.RootElement.GetProperty("trash").GetBoolean());
        // A null answer and an empty choice both cancel without changes.
        if (chosen is null || chosen.Count == 0)
        {
            Status("Repair / restore cancelled: nothing was changed.");
            return;
        }
        // The dialog's plan replaces the previous one.
        using (var final = Native.Plan(_h, Native.ModeRestore, string.Join("\n", chosen), out perr))
        {
            if (final is null) { ReportError(perr); return; }
            await RunJob("Repair / restore", keep: "", noDelete: true);
        }
    }

    /// <summary>
    /// Switches the window to the job view, applies the plan on a worker thread with live progress,
    /// and then reports the result JSON. keep and noDelete go to the native apply call unchanged,
    /// and a close requested during the job happens at the end.
    /// </summary>
    private async Task RunJob(string title, string keep, bool noDelete)
    {
        _jobRunning = true;
        PanelsView.Visibility = Visibility.Collapsed;
        SynchView.Visibility = Visibility.Visible;
        JobTitle.Text = title;
        JobPaths.Text = $"From the Source {_sourceRoot}\nto the Target {_targetRoot}";
        JobProgress.Value = 0;
        JobProgressText.Text = "Starting...";
        JobStats.Text = "";
        JobCurrent.Text = "";
        JobOutcome.Text = "";
        JobLog.Clear();
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        BackButton.Visibility = Visibility.Collapsed;

        // The worker count is resolved before the job starts, so Automatic asks for the native
        // suggestion once per job.
        int workers = Workers();
        Log($"{DateTime.Now:HH:mm:ss}  {title} started, {workers} file(s) at once");

        DateTime started = DateTime.UtcNow;
        string lastCurrent = "";
        // The progress callback posts every update to the UI thread; updates that arrive after
        // _jobRunning is cleared are dropped.
        _progress = (phase, done, total, bytesDone, bytesTotal, current, user) =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Elapsed time is at least 0.1 s, so the rate divisions never divide by zero.
                double elapsed = Math.Max(0.1, (DateTime.UtcNow - started).TotalSeconds);
                if (!_jobRunning) return;
                if (phase == "deleting")
                {
                    JobProgressText.Text = "Deleting what is only in the Target...";
                    JobProgress.IsIndeterminate = true;
                    return;
                }
                JobProgress.IsIndeterminate = false;
                // Progress uses a 0 to 1000 scale, measured by bytes when a byte total is known
                // and by file count otherwise. For example, 250 MB of 1000 MB gives 0.25, shown as
                // 250.
                double fraction = bytesTotal > 0 ? (double)bytesDone / bytesTotal
                    : total > 0 ? (double)done / total : 0;
                JobProgress.Value = Math.Clamp(fraction, 0, 1) * 1000;
                JobProgressText.Text = $"{done:N0} of {total:N0} files   "
                    + $"{Bytes(bytesDone)} of {Bytes(bytesTotal)}";
                double speed = bytesDone / elapsed;
                // The time left is estimated only after more than 2% progress and with a positive
                // speed; for example, 100 MB left at 10 MB per second shows 00:00:10.
                string eta = fraction > 0.02 && speed > 0
                    ? $", about {TimeSpan.FromSeconds((bytesTotal - bytesDone) / speed):hh\\:mm\\:ss} left" : "";
                JobStats.Text = $"{speed / 1048576:0.0} MB/s, {done / elapsed:0.0} files/s{eta}";
                if (current.Length > 0) JobCurrent.Text = current;
                // Each new current path is logged once, not on every callback for the same file.
                if (current.Length > 0 && current != lastCurrent)
                {
                    lastCurrent = current;
                    Log("  working on " + current);
                }
            });
            return 1;
        };

        var cb = _progress;
        int rc = await Task.Run(() => Native.mc_synch_apply(_h, keep, noDelete ? 1 : 0,
            workers, cb, IntPtr.Zero));
        // A negative code means the job could not start; zero and positive codes go on to read the
        // result document.
        string err = rc < 0 ? Native.LastError() : "";
        // Clearing _jobRunning here also makes any progress updates still queued on the dispatcher
        // return without effect.
        _jobRunning = false;
        JobProgress.IsIndeterminate = false;
        CancelButton.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Visible;
        JobProgressText.Text = "";
        JobCurrent.Text = "";
        JobStats.Text = "";

        if (rc < 0)
        {
            JobOutcome.Text = "Could not start: " + err;
            Theme.Fg(JobOutcome, "SystemFillColorCriticalBrush");
        }
        else
        {
            using var res = Native.Result(_h, out string? resultError);
            if (res is null)
            {
                JobOutcome.Text = resultError!;
                Theme.Fg(JobOutcome, "SystemFillColorCriticalBrush");
            }
            else
            {
                var r = res.RootElement;
                ulong copied = r.GetProperty("copied").GetUInt64();
                ulong replaced = r.GetProperty("replaced").GetUInt64();
                ulong deleted = r.GetProperty("deleted").GetUInt64();
                ulong deletedDirs = r.GetProperty("deletedDirs").GetUInt64();
                ulong failed = r.GetProperty("failed").GetUInt64();
                ulong kept = r.GetProperty("kept").GetUInt64();
                ulong keptNewer = r.GetProperty("keptNewer").GetUInt64();
                ulong overwritten = r.GetProperty("overwritten").GetUInt64();
                bool cancelled = r.GetProperty("cancelled").GetBoolean();
                bool skipped = r.GetProperty("deletesSkipped").GetBoolean();

                var sb = new System.Text.StringBuilder();
                // The outcome starts with Cancelled, else with problems, else Done. Deletes appear
                // in the line only when the job was allowed to delete.
                sb.Append(cancelled ? "Cancelled. " : failed > 0 ? "Finished with problems. " : "Done. ");
                sb.Append($"Copied {copied:N0}, replaced {replaced:N0}");
                if (!noDelete) sb.Append($", deleted {deleted:N0} file(s) and {deletedDirs:N0} folder(s)");
                sb.Append($", {Bytes(r.GetProperty("bytes").GetUInt64())} in {r.GetProperty("seconds").GetDouble():0.0} s.");
                if (keptNewer > 0)
                    sb.Append($" Kept {keptNewer:N0} newer Target cop{(keptNewer == 1 ? "y" : "ies")}.");
                if (kept > 0) sb.Append($" Left {kept:N0} Target-only item(s) in place.");
                if (overwritten > 0)
                    sb.Append($" {overwritten:N0} replaced file(s) could not go to the Recycle Bin and were overwritten.");
                if (failed > 0) sb.Append($" {failed:N0} failed (listed below).");
                if (skipped) sb.Append(" Nothing was deleted, because not every copy succeeded.");
                if (cancelled) sb.Append(" What was done stays done; the files being copied were removed.");
                JobOutcome.Text = sb.ToString();
                Theme.Fg(JobOutcome, cancelled || failed > 0 ? "SystemFillColorCautionBrush" : "SystemFillColorSuccessBrush");
                // A cancelled or partly failed job leaves the bar where it stopped; a clean one
                // fills it.
                JobProgress.Value = cancelled || failed > 0 ? JobProgress.Value : 1000;
                Log($"{DateTime.Now:HH:mm:ss}  {sb}");
                foreach (var f in r.GetProperty("failures").EnumerateArray())
                    Log("  FAILED  " + f.GetString());
            }
        }
        // If a close was requested during the job, the window closes now; _jobRunning is already
        // false, so Window_Closing lets it through.
        if (_closeAfterJob) Close();
    }

    /// <summary>
    /// Appends a line to the job log. Once it passes 5000 lines, the first half of the text,
    /// counted in characters, is dropped before appending.
    /// </summary>
    private void Log(string line)
    {
        if (JobLog.LineCount > 5000)
            JobLog.Text = JobLog.Text[(JobLog.Text.Length / 2)..];   // keep the tail
        JobLog.AppendText(line + Environment.NewLine);
        JobLog.ScrollToEnd();
    }

    /// <summary>
    /// The button is disabled after the first click. The job ends when the native apply call
    /// returns, and RunJob then shows the outcome.
    /// </summary>
    private void CancelJob_Click(object sender, RoutedEventArgs e)
    {
        Native.mc_synch_cancel(_h);
        CancelButton.IsEnabled = false;
        JobProgressText.Text = "Cancelling: finishing the files being copied and removing their temporary files...";
    }

    /// <summary>
    /// Leaves the job view and recompares, which also refreshes both panels with the new state of
    /// the two folders.
    /// </summary>
    private async void Back_Click(object sender, RoutedEventArgs e)
    {
        SynchView.Visibility = Visibility.Collapsed;
        PanelsView.Visibility = Visibility.Visible;
        await CompareAsync();                     // show what is left to bring in step
    }
}
