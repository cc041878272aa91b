using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Obrenix.Tray;

/// <summary>What the FIFO server runs and queues, shown once a second, with the overall progress
/// on the taskbar button.</summary>
public partial class MainWindow : Window
{
    private readonly FifoClient _fifo = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow()
    {
        InitializeComponent();
        PageLink.NavigateUri = new Uri(FifoClient.PageUrl);
        _timer.Tick += (_, _) => Show(_fifo.Snapshot());
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _fifo.Start();
        Show(_fifo.Snapshot());
        _timer.Start();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _timer.Stop();
        _fifo.Dispose();
    }

    private void Show(ActivitySnapshot snapshot)
    {
        Summary.Inlines.Clear();
        Summary.Inlines.Add(new Run($"{snapshot.ProcessCount} programs running, {snapshot.ActiveCount} jobs running, {snapshot.QueuedCount} queued"));
        if (snapshot.Problem != null)
        {
            var problem = new Run(". " + snapshot.Problem);
            problem.SetResourceReference(TextElement.ForegroundProperty, "SystemFillColorCriticalBrush");
            Summary.Inlines.Add(problem);
        }

        Rows.Children.Clear();
        foreach (var row in snapshot.Rows)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(new TextBlock { Text = $"{row.App} {row.Pid}" });
            if (row.Op is { } op)
            {
                var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
                detail.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
                if (op.Queued)
                    detail.Text = $"{op.Verb} {op.Target}: queued #{op.Place}, waiting for {op.WaitingFor}";
                else
                {
                    detail.Text = $"{op.Verb} {op.Target}{(op.Phase.Length > 0 ? " (" + op.Phase + ")" : "")}: " +
                        $"{op.BytesPerSecond / 1048576:0.0} MB/s, {op.Elapsed:hh\\:mm\\:ss}";
                    panel.Children.Add(new ProgressBar { Maximum = 1, Value = op.Fraction, Height = 6, Margin = new Thickness(0, 2, 0, 2) });
                }
                panel.Children.Insert(1, detail);
            }
            Rows.Children.Add(panel);
        }

        Taskbar.ProgressState = snapshot.ActiveCount > 0 ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.None;
        Taskbar.ProgressValue = snapshot.OverallFraction;
    }

    private void PageLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
