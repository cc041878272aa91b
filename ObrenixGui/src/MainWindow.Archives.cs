using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obrenix.Gui;

/// <summary>The archive browser of the Extract tab and the archive lists of the Extract and Backup tabs.</summary>
public partial class MainWindow
{
    /// <summary>Every entry of an archive, read through the core. The handle is always closed.</summary>
    private static bool ReadArchive(string archive, out List<ArchiveRow> rows, out string backend, out string error)
    {
        // Every out value is set first, so each early return leaves them defined.
        rows = [];
        backend = "";
        error = "";
        nint h = Native.mc_open(archive);
        // A zero handle means the open failed, and the core's error is read at once.
        if (h == 0) { error = Native.LastError(); return false; }
        try
        {
            int count = Native.mc_file_count(h);
            // One 32768-character buffer is reused for every entry and cleared before each call.
            var path = new StringBuilder(32768);
            for (int i = 0; i < count; i++)
            {
                // The first entry whose info cannot be read fails the whole read; the rows
                // gathered so far are returned with false.
                if (Native.mc_get_file_info(h, i, out Native.FileInfo info) != 0) { error = Native.LastError(); return false; }
                path.Clear();
                Native.mc_file_path(h, i, path, path.Capacity);
                rows.Add(new ArchiveRow
                {
                    Index = i, Path = path.ToString().Replace('\\', '/'),
                    Size = info.Size, Stored = info.StoredBytes, Chunks = info.ChunkCount,
                    // MTime is a FILETIME; 0 means the entry has no date.
                    Modified = info.MTime == 0 ? DateTime.MinValue : DateTime.FromFileTime((long)info.MTime),
                });
            }
            var text = new StringBuilder(256);
            Native.mc_archive_backend(h, text, text.Capacity);
            backend = text.ToString();
            return true;
        }
        finally { Native.mc_close(h); }
    }

    /// <summary>Opens an archive in the browser: its folders as a tree, the root selected.</summary>
    private void ShowInBrowser(string path, bool show = true)
    {
        if (!ReadArchive(path, out var rows, out var backend, out var error))
        {
            // On failure all browser state is cleared so no earlier archive stays half shown.
            _browserArchive = "";
            _browserRoot = _browserNode = null;
            BrowserTree.Items.Clear();
            BrowserGrid.ItemsSource = null;
            BrowserSignature.Visibility = Visibility.Collapsed;
            UpdateBrowserButtons();
            Fail("Opening " + Path.GetFileName(path), error);
            return;
        }
        _browserArchive = path;
        var root = new ArchiveNode { Name = Path.GetFileName(path) };
        foreach (var row in rows)
        {
            var node = root;
            node.Size += row.Size;
            node.Count++;
            // Empty parts are dropped, so "docs//a/b.txt" gives docs, a and b.txt; the file is
            // counted in root, docs and a, and sits in a.
            var parts = row.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Every folder on the way down counts the file; the file sits in the last one.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!node.Children.TryGetValue(parts[i], out var child))
                    node.Children[parts[i]] = child = new ArchiveNode { Name = parts[i], Prefix = node.Prefix + parts[i] + "/", Parent = node };
                node = child;
                node.Size += row.Size;
                node.Count++;
            }
            node.Files.Add(row);
        }
        _browserRoot = root;
        BrowserTree.Items.Clear();
        BrowserTree.Items.Add(TreeItem(root));
        SelectNode(root);
        ShowSignature(path);
        // The output folder is filled in only when empty, so a folder the user typed is kept
        // across archives.
        if (BrowserOutDir.Text.Trim().Length == 0)
            BrowserOutDir.Text = Path.Combine(Path.GetDirectoryName(path) ?? "", Native.ArchiveStem(path));
        Append($"Opened {path}: {rows.Count:N0} files, {FormatBytes(root.Size)}; {backend}");
        UpdateBrowserButtons();
        if (show) SelectTab("Extract");
    }

    private static TreeViewItem TreeItem(ArchiveNode node)
    {
        // Only the root is expanded and shows no count; every folder shows how many files lie
        // under it.
        var item = new TreeViewItem { Header = node.Parent is null ? node.Name : $"{node.Name} ({node.Count:N0})", Tag = node, IsExpanded = node.Parent is null };
        foreach (var child in node.Children.Values) item.Items.Add(TreeItem(child));
        return item;
    }

    /// <summary>Shows a folder of the open archive: its subfolders, then its files.</summary>
    private void SelectNode(ArchiveNode node)
    {
        _browserNode = node;
        // Folders come before files; a file shows only the part of its path after the last '/'.
        BrowserGrid.ItemsSource = node.Children.Values
            .Select(c => new ExplorerRow { Name = c.Name, IsFolder = true, Node = c })
            .Concat(node.Files.Select(f => new ExplorerRow { Name = f.Path[(f.Path.LastIndexOf('/') + 1)..], IsFolder = false, File = f }))
            .ToList();
        if (FindItem(BrowserTree.Items, node) is { } item)
        {
            item.IsSelected = true;
            item.BringIntoView();
        }
        UpdateBrowserButtons();
    }

    /// <summary>The tree item of a node; the folders above it are expanded on the way.</summary>
    private static TreeViewItem? FindItem(ItemCollection items, ArchiveNode node)
    {
        foreach (TreeViewItem item in items)
        {
            if (item.Tag == node) return item;
            if (FindItem(item.Items, node) is { } found) { item.IsExpanded = true; return found; }
        }
        return null;
    }

    private void BrowserTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // SelectNode selects the tree item itself, which raises this event again; the node check
        // stops it recursing.
        if (BrowserTree.SelectedItem is TreeViewItem { Tag: ArchiveNode node } && node != _browserNode) SelectNode(node);
    }

    private void BrowserGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (BrowserGrid.SelectedItem is ExplorerRow { IsFolder: true } row) SelectNode(row.Node);
    }

    private void BrowserGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateBrowserButtons();

    /// <summary>The .obrenix files of a folder, newest first.</summary>
    private static List<ArchiveFileRow> ArchiveFiles(string folder)
    {
        try
        {
            // An empty or missing folder, or one that cannot be listed, gives an empty list rather
            // than an error.
            if (folder.Length == 0 || !Directory.Exists(folder)) return [];
            return new DirectoryInfo(folder).EnumerateFiles("*.obrenix")
                .Select(f => new ArchiveFileRow { Name = f.Name, Path = f.FullName, Size = (ulong)f.Length, Modified = f.LastWriteTime })
                .OrderByDescending(r => r.Modified).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private void RefreshBrowserFolder() => BrowserArchives.ItemsSource = ArchiveFiles(BrowserFolder.Text.Trim());

    private void RefreshBackupExisting() => BackupExisting.ItemsSource = ArchiveFiles(BackupTarget.Text.Trim());

    private void BrowserArchives_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting the archive that is already open does not read it again.
        if (BrowserArchives.SelectedItem is ArchiveFileRow row && row.Path != _browserArchive) ShowInBrowser(row.Path);
    }

    private void BackupTarget_TextChanged(object sender, TextChangedEventArgs e) => RefreshBackupExisting();

    /// <summary>Extract, add and verify need an open archive and no running job; extracting files also a file row.</summary>
    private void UpdateBrowserButtons()
    {
        // An empty _browserArchive means no archive is open.
        bool open = !_busy && _browserArchive.Length > 0;
        BrowserExtractFolderButton.IsEnabled = BrowserAddFilesButton.IsEnabled = BrowserAddFolderButton.IsEnabled
            = BrowserVerifyButton.IsEnabled = open;
        BrowserExtractFileButton.IsEnabled = open && BrowserGrid.SelectedItems.OfType<ExplorerRow>().Any(r => !r.IsFolder);
    }

    /// <summary>After a job that left files out: how many, and the first 20 of them.</summary>
    private void AppendSkipped(Native.Stats stats)
    {
        if (stats.SkippedFiles <= 0) return;
        // The "more" count comes from the listed lines, which can differ from SkippedFiles; a
        // trailing '\r' is trimmed from each line.
        var lines = Native.Skipped.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Append($"  {stats.SkippedFiles:N0} file(s) could not be read and were left out:");
        foreach (var line in lines.Take(20)) Append("    " + line.TrimEnd('\r'));
        if (lines.Length > 20) Append($"    ... and {lines.Length - 20} more");
    }
}
