/*
 * Builds the app's modal WPF dialogs in code rather than XAML. Each public Ask method gets a
 * window from Frame, fills a StackPanel, and appends the button row from Buttons, whose OK handler
 * sets DialogResult to true. It then blocks on ShowDialog and reads the controls once the window
 * has closed. Theme supplies the resource keys for text colours and the Fg helper that attaches
 * them. The overwrite and sync dialogs turn a Native.CopyPlan's counts and a newline-separated,
 * tag-prefixed name list into summary text, and they return Native confirm constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Obrenix.Copy;

/// <summary>
/// Holds resource key names, not colours; the brushes are looked up from the application's
/// resources when an element uses them.
/// </summary>
internal static class Theme
{
    public const string Primary = "TextFillColorPrimaryBrush";
    public const string Normal = "TextFillColorSecondaryBrush";
    public const string Faint = "TextFillColorSecondaryBrush";
    public const string Good = "SystemFillColorSuccessBrush";
    public const string Warn = "SystemFillColorCautionBrush";
    public const string Bad = "SystemFillColorCriticalBrush";

    /// <summary>
    /// SetResourceReference makes a dynamic reference, so the colour follows theme changes.
    /// Returning the element lets the call chain after an object initialiser. A later call replaces
    /// the earlier key, which is how Validate switches the verdict between colours.
    /// </summary>
    public static T Fg<T>(this T element, string key) where T : FrameworkElement
    {
        element.SetResourceReference(TextElement.ForegroundProperty, key);
        return element;
    }
}

/// <summary>
/// Plain WPF dialogs. They share the main window's font family and size so
/// they match the tiles, and they centre over whatever window owns them.
/// </summary>
internal static class PinDialog
{
    /// <summary>
    /// The owner must not be null, because its font family and size are read. SizeToContent.Height
    /// lets the height follow the panel while the width stays at 440, unless the caller changes it
    /// afterwards as AskOverwrite and AskSync do.
    /// </summary>
    private static Window Frame(Window owner, string title)
    {
        return new Window
        {
            Title = title, Owner = owner, Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            FontFamily = owner.FontFamily, FontSize = owner.FontSize,
            ShowInTaskbar = false,
        };
    }

    /// <summary>
    /// Changes the caller's OK button in place. IsDefault makes Enter click it, and IsCancel on
    /// Cancel makes Cancel or Escape close the dialog with a result that is not true, with no
    /// handler needed.
    /// </summary>
    private static StackPanel Buttons(Window dlg, Button ok)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        ok.IsDefault = true;
        ok.MinWidth = 90;
        ok.Margin = new Thickness(0, 0, 8, 0);
        // Setting DialogResult on a window shown with ShowDialog also closes it, so ShowDialog
        // returns true.
        ok.Click += (_, _) => dlg.DialogResult = true;
        var cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true, Margin = new Thickness(0) };
        row.Children.Add(ok);
        row.Children.Add(cancel);
        return row;
    }

    /// <summary>Ask for a display name and for the PIN to guard it with. The
    /// confirm button is enabled only when a name is given and the PIN passes
    /// the native PIN check, so the user learns that up front rather than
    /// after the picker.</summary>
    public static bool AskNewPin(Window owner, out string label, out string pin)
    {
        var dlg = Frame(owner, "New PIN");
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Text = "Display name (shown on this PC and to whoever connects):",
            FontWeight = FontWeights.SemiBold,
        });
        var name = new TextBox { Margin = new Thickness(0, 2, 0, 10), MaxLength = 64 };
        panel.Children.Add(name);
        panel.Children.Add(new TextBlock
        {
            Text = "PIN (make one up; give it to your colleague):",
            FontWeight = FontWeights.SemiBold,
        });
        var pinBox = new TextBox
        {
            Margin = new Thickness(0, 2, 0, 4), MaxLength = 40,
            FontFamily = new FontFamily("Consolas"), FontSize = 15,
        };
        panel.Children.Add(pinBox);
        // Live verdict from the native PIN check, so a refused PIN says why
        // before the picker opens instead of after it.
        var verdict = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "At least 8 letters and digits. Easy guesses " +
                   "(12345678, QWERTYUI, dates, words, this PC's name) are refused.",
        }.Fg(Theme.Faint);
        panel.Children.Add(verdict);
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Text = "Next you choose the folders the PIN shares. The PIN works " +
                   "until you remove it; it is never shown again here.",
        }.Fg(Theme.Faint));
        // Starts disabled because Validate runs only on TextChanged, and both boxes start empty.
        var ok = new Button { Content = "Next...", IsEnabled = false };
        // Runs on every keystroke in either box and recomputes both checks from scratch, so the
        // order of edits never matters. The parameters go unused, which lets one function serve
        // both handlers.
        void Validate(object? _, TextChangedEventArgs? __)
        {
            bool hasName = name.Text.Trim().Length > 0;
            // The && short-circuits, so an empty box never reaches the native check. A return of 0
            // counts as accepted.
            bool goodPin = pinBox.Text.Length > 0 && Native.mc_copy_pin_check(pinBox.Text) == 0;
            if (pinBox.Text.Length == 0)
            {
                verdict.Text = "At least 8 letters and digits. Easy guesses " +
                               "(12345678, QWERTYUI, dates, words, this PC's name) are refused.";
                verdict.Fg(Theme.Faint);
            }
            else if (goodPin)
            {
                verdict.Text = "This PIN is fine.";
                verdict.Fg(Theme.Good);
            }
            else
            {
                // Read right after the failing check in the line above, so the message gives the
                // reason for that refusal.
                verdict.Text = Native.LastError();
                verdict.Fg(Theme.Bad);
            }
            ok.IsEnabled = hasName && goodPin;
        }
        // Both boxes feed the same handler, since the button state depends on both.
        name.TextChanged += Validate;
        pinBox.TextChanged += Validate;
        panel.Children.Add(Buttons(dlg, ok));
        dlg.Content = panel;
        // Focus is set on Loaded because the controls cannot take focus before the window is
        // shown.
        dlg.Loaded += (_, _) => name.Focus();
        bool accepted = dlg.ShowDialog() == true;
        // The outputs are set even when the dialog was cancelled, so callers must check the return
        // value. The name is trimmed, but the PIN is not, so spaces stay part of it.
        label = name.Text.Trim();
        pin = pinBox.Text;
        return accepted;
    }

    /// <summary>
    /// Asks for the PIN of a named machine in a masked PasswordBox. Remember defaults to ticked. It
    /// returns false on cancel, and also when Connect is pressed with an empty password; in that
    /// case the dialog still closes.
    /// </summary>
    public static bool AskPin(Window owner, string machine, out string pin, out bool remember)
    {
        var dlg = Frame(owner, "Connect to " + machine);
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Text = "PIN for " + machine + ":", FontWeight = FontWeights.SemiBold,
        });
        var box = new PasswordBox { Margin = new Thickness(0, 2, 0, 8), FontSize = 15 };
        panel.Children.Add(box);
        var rememberBox = new CheckBox { Content = "Remember this PIN for " + machine, IsChecked = true };
        panel.Children.Add(rememberBox);
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            Text = "The PIN is never sent over the network. A remembered PIN is " +
                   "kept encrypted for your Windows account only.",
        }.Fg(Theme.Faint));
        panel.Children.Add(Buttons(dlg, new Button { Content = "Connect" }));
        dlg.Content = panel;
        dlg.Loaded += (_, _) => box.Focus();
        bool accepted = dlg.ShowDialog() == true && box.Password.Length > 0;
        pin = box.Password;
        remember = rememberBox.IsChecked == true;
        return accepted;
    }

    /// <summary>
    /// Returns null on cancel. Otherwise it returns the text as typed, untrimmed and possibly
    /// empty.
    /// </summary>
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
        panel.Children.Add(Buttons(dlg, new Button { Content = "OK" }));
        dlg.Content = panel;
        // Selecting all means the first keystroke replaces the initial text.
        dlg.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dlg.ShowDialog() == true ? box.Text : null;
    }

    /// Say what would happen to existing files before writing them. The folder
    /// is named in the text, so when there are two destination folders the
    /// user is never unsure which one the numbers are about. Returns:
    ///   0 = cancel, 1 = skip existing, 2 = overwrite everything
    /// Three exits, not two, because overwrite-everything is the dangerous one
    /// during recovery: a damaged file there has the same size and date as a
    /// good one, and only content comparison tells them apart.
    public static int AskOverwrite(Window owner, Native.CopyPlan plan, string names, string where)
    {
        // Plural suffix: S(1) gives "", while S(0) and S(3) give "s".
        string S(ulong n) => n == 1 ? "" : "s";
        var dlg = Frame(owner, "Files already exist");
        dlg.Width = 520;
        var panel = new StackPanel { Margin = new Thickness(14) };
        // Counts destination files that already exist; Add is left out because those files are
        // new. Example: Replace 2, Same 1, Newer 0 gives "3 files already exist in …".
        ulong existing = plan.Replace + plan.Same + plan.Newer;
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
            Text = $"{existing} file{S(existing)} already exist{(existing == 1 ? "s" : "")} in {where}:",
        });
        var lines = new List<string>();
        if (plan.Replace > 0) lines.Add($"{plan.Replace} older file{S(plan.Replace)} will be overwritten");
        if (plan.Same > 0) lines.Add($"{plan.Same} identical file{S(plan.Same)} will be skipped");
        if (plan.Newer > 0) lines.Add($"{plan.Newer} file{S(plan.Newer)} newer there will be kept");
        if (plan.Add > 0) lines.Add($"{plan.Add} new file{S(plan.Add)} will be copied");
        panel.Children.Add(new TextBlock
        {
            Text = string.Join("\n", lines.Select(l => "  • " + l)),
            Margin = new Thickness(0, 6, 0, 0),
        });
        // Lines tagged "R\t" or "N\t" get a readable label in place of the two-character tag, so
        // "R\tdocs/a.txt" becomes "overwritten: docs/a.txt". Untagged lines are shown unchanged,
        // and empty lines are dropped.
        var shown = names.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.StartsWith("R\t", StringComparison.Ordinal) ? "overwritten: " + l[2..]
                       : l.StartsWith("N\t", StringComparison.Ordinal) ? "newer there: " + l[2..] : l)
            .ToArray();
        // The box is added only when there is at least one name. MaxHeight with scroll bars keeps
        // a long list from stretching the dialog.
        if (shown.Length > 0)
        {
            panel.Children.Add(new TextBox
            {
                Text = string.Join("\n", shown), IsReadOnly = true,
                Margin = new Thickness(0, 8, 0, 0), MaxHeight = 140,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            }.Fg(Theme.Faint));
        }
        var overwrite = new CheckBox
        {
            Content = "Overwrite all existing files (newer and identical ones too)",
            Margin = new Thickness(0, 10, 0, 0),
        };
        panel.Children.Add(overwrite);
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 2, 0, 0),
            Text = "For when a file there is damaged: a damaged file usually " +
                   "keeps its size and date.",
        }.Fg(Theme.Faint));
        var ok = new Button { Content = "Continue" };
        panel.Children.Add(Buttons(dlg, ok));
        dlg.Content = panel;
        // Cancel, Escape and the title-bar close all make ShowDialog return something other than
        // true.
        if (dlg.ShowDialog() != true) return Native.ConfirmCancel;
        // Unticked, the plan is followed as summarised above; ticked, every existing file is
        // replaced.
        return overwrite.IsChecked == true ? Native.ConfirmOverwrite : Native.ConfirmContinue;
    }

    /// Sync with backup. Folders only mirror each other when the user asks, so
    /// this names what would be deleted before doing it. Bits: 1 = copy,
    /// 2 = overwrite everything, 4 = delete what the source lacks.
    public static int AskSync(Window owner, Native.CopyPlan plan, string names, string where)
    {
        string S(ulong n) => n == 1 ? "" : "s";
        var dlg = Frame(owner, "Sync " + where);
        dlg.Width = 600;
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
            Text = "Sync into " + where + ":",
        });
        var lines = new List<string>();
        if (plan.Add > 0) lines.Add($"{plan.Add} new file{S(plan.Add)} will be copied");
        if (plan.Replace > 0) lines.Add($"{plan.Replace} older file{S(plan.Replace)} will be overwritten");
        if (plan.Same > 0) lines.Add($"{plan.Same} identical file{S(plan.Same)} will be skipped");
        if (plan.Newer > 0) lines.Add($"{plan.Newer} file{S(plan.Newer)} newer there will be kept");
        // Keeps the bullet list from being empty when every count is zero.
        if (lines.Count == 0) lines.Add("nothing to copy");
        panel.Children.Add(new TextBlock
        {
            Text = string.Join("\n", lines.Select(l => "  • " + l)),
            Margin = new Thickness(0, 6, 0, 0),
        });
        var overwrite = new CheckBox
        {
            Content = "Overwrite all existing files (newer and identical ones too)",
            Margin = new Thickness(0, 8, 0, 0),
            IsEnabled = plan.Replace + plan.Same + plan.Newer > 0,
        };
        panel.Children.Add(overwrite);

        // Everything in the destination that the source lacks, counting files and folders
        // together.
        ulong stale = plan.Remove + plan.RemoveDirs;
        // Created even when there is nothing to delete so that the return expression can read it.
        // In that case it is never added to the panel and stays unticked.
        var del = new CheckBox { Margin = new Thickness(0, 12, 0, 0), IsEnabled = stale > 0 };
        if (stale == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Nothing to delete: the destination has nothing the source does not.",
                Margin = new Thickness(0, 12, 0, 0),
            });
        }
        else
        {
            // Flags a likely wrong selection. With TargetFiles 300 and Remove 160, 320 > 300, so
            // it is big. With Remove 1200 of 100000, the first test alone makes it big.
            bool big = plan.Remove > 1000 || plan.Remove * 2 > plan.TargetFiles;
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 0),
                Text = $"{plan.Remove} file{S(plan.Remove)} ({FormatBytes(plan.RemoveBytes)}) " +
                       $"and {plan.RemoveDirs} folder{S(plan.RemoveDirs)} there are not in the source" +
                       (plan.Trash != 0 ? " and would go to the Recycle Bin:" : " and would be deleted permanently on that PC:"),
            }.Fg(big ? Theme.Bad : Theme.Primary));
            if (big)
            {
                panel.Children.Add(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                    Text = $"Warning: that is {plan.Remove} of the {plan.TargetFiles} files there. " +
                           "Check that the right folders are selected.",
                }.Fg(Theme.Bad));
            }
            // Only "D\t" lines are listed, with the tag stripped.
            var victims = names.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.StartsWith("D\t", StringComparison.Ordinal))
                .Select(l => l[2..]).ToList();
            // The fixed height makes a long list scroll inside the box instead of growing the
            // window.
            panel.Children.Add(new ListBox
            {
                ItemsSource = victims, Height = 180, Margin = new Thickness(0, 6, 0, 0),
            }.Fg(Theme.Faint));
            // One count covers files and folders, so "Delete these 1 file and folder" is the
            // singular case.
            del.Content = $"Delete these {stale} file{(stale == 1 ? "" : "s")} " +
                          $"and folder{(stale == 1 ? "" : "s")} once every file is copied";
            panel.Children.Add(del);
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 2, 0, 0),
                Text = "Not ticked: the sync only copies. Nothing is deleted if the " +
                       "copy fails or is cancelled.",
            }.Fg(Theme.Faint));
        }
        var ok = new Button { Content = "Continue" };
        // The button text follows the tick, so the user can see that deletion will happen.
        del.Checked += (_, _) => ok.Content = "Copy and delete";
        del.Unchecked += (_, _) => ok.Content = "Continue";
        panel.Children.Add(Buttons(dlg, ok));
        dlg.Content = panel;
        if (dlg.ShowDialog() != true) return Native.ConfirmCancel;
        // Combines the two choices with bitwise OR: overwrite or continue, plus the delete flag
        // only when the delete box is ticked.
        return (overwrite.IsChecked == true ? Native.ConfirmOverwrite : Native.ConfirmContinue) | (del.IsChecked == true ? Native.ConfirmDelete : 0);
    }

    /// <summary>
    /// Thresholds are binary multiples, with 1 &lt;&lt; 30 as an int widened to ulong. Examples:
    /// 500 gives "500 B", 2048 gives "2 KB", and 3000000 gives 2.861…, shown as "2.9 MB".
    /// </summary>
    static string FormatBytes(ulong n) =>
        n >= 1 << 30 ? $"{n / 1073741824.0:0.00} GB" :
        n >= 1 << 20 ? $"{n / 1048576.0:0.0} MB" :
        n >= 1 << 10 ? $"{n / 1024.0:0} KB" : $"{n} B";
}
