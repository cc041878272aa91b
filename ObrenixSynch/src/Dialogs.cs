using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Obrenix.Synch;

/// <summary>One file or folder of a Synch or restore plan: what would happen to it.</summary>
public sealed record PlanItem(string Rel, bool Dir, ulong Bytes, bool Newer, string Action);

/// <summary>
/// Plain WPF dialogs, built in code. They share the main window's font and centre over it.
/// </summary>
internal static class Dialogs
{
    internal static Window Frame(Window owner, string title, double width = 440) => new()
    {
        Title = title, Owner = owner, Width = width,
        SizeToContent = SizeToContent.Height,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        ResizeMode = ResizeMode.NoResize,
        FontFamily = owner.FontFamily, FontSize = owner.FontSize,
        ShowInTaskbar = false,
    };

    internal static StackPanel Buttons(Window dlg, string okText)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        var ok = new Button { Content = okText, IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) => dlg.DialogResult = true;
        row.Children.Add(ok);
        row.Children.Add(new Button { Content = "Cancel", MinWidth = 90, IsCancel = true });
        return row;
    }

    /// <summary>Returns the text, or null on Cancel.</summary>
    public static string? AskText(Window owner, string title, string prompt, string initial)
    {
        var dlg = Frame(owner, title);
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Text = prompt, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        });
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 2, 0, 0), MaxLength = 255 };
        panel.Children.Add(box);
        panel.Children.Add(Buttons(dlg, "OK"));
        dlg.Content = panel;
        dlg.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dlg.ShowDialog() == true ? box.Text : null;
    }
}

/// <summary>
/// The lists shown before a Synch deletes and before a restore: every item with a tick.
/// </summary>
internal static class ListDialog
{
    /// <summary>
    /// Before a Synch that deletes: each Target-only file and folder, ticked meaning deleted.
    /// Returns the paths the user unticked (kept), or null on Cancel.
    /// </summary>
    public static List<string>? AskDeletes(Window owner, List<PlanItem> deletes, ulong copy, ulong replace,
        ulong keptNewer, bool permanent)
    {
        string head = $"The Synch copies {copy:N0} files and replaces {replace:N0}"
            + (keptNewer > 0 ? $"; {keptNewer:N0} newer Target copies are kept." : ".")
            + $"\n\nThese {deletes.Count:N0} items are only in the Target. Ticked ones are deleted "
            + (permanent ? "for good (the Target is on a network drive)." : "to the Recycle Bin.");
        var ticks = Ask(owner, "Synch: delete from the Target", head, deletes,
            i => $"{i.Rel}    {(i.Dir ? "folder" : $"{i.Bytes:N0} bytes")}", "Synch");
        return ticks?.Where(t => t.IsChecked != true).Select(t => ((PlanItem)t.Tag).Rel).ToList();
    }

    /// <summary>
    /// Repair / restore and F6: each item to copy or replace, all ticked. Returns the ticked
    /// paths, or null on Cancel.
    /// </summary>
    public static List<string>? AskRestore(Window owner, List<PlanItem> items, bool permanent)
    {
        string head = $"{items.Count:N0} items are copied or replaced from the Source. "
            + (permanent ? "Replaced files are gone for good (the Target is on a network drive)."
                : "Replaced files go to the Recycle Bin.")
            + "\nItems marked NEWER have a newer copy in the Target that would be overwritten.";
        var ticks = Ask(owner, "Repair / restore", head, items,
            i => $"{i.Action}  {i.Rel}    {(i.Dir ? "folder" : $"{i.Bytes:N0} bytes")}{(i.Newer ? "    NEWER in the Target" : "")}", "Restore");
        return ticks?.Where(t => t.IsChecked == true).Select(t => ((PlanItem)t.Tag).Rel).ToList();
    }

    private static List<CheckBox>? Ask(Window owner, string title, string head, List<PlanItem> items,
        System.Func<PlanItem, string> text, string okText)
    {
        var dlg = Dialogs.Frame(owner, title, 640);
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = head, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var ticks = items.Select(i => new CheckBox { Content = text(i), Tag = i, IsChecked = true }).ToList();
        var list = new StackPanel();
        foreach (var t in ticks) list.Children.Add(t);
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(Dialogs.Buttons(dlg, okText));
        dlg.Content = panel;
        return dlg.ShowDialog() == true ? ticks : null;
    }
}
