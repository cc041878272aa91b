using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Obrenix.Copy;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Bindings format with the current culture instead of WPF's default language.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
        // Last chance: never die silently (a log + a message instead).
        DispatcherUnhandledException += (_, args) =>
        {
            // The handler logs and shows the error; it writes nothing to the log when the logging
            // step itself fails.
            ReportCrash(args.Exception);
            // Marking it handled keeps the dispatcher running, so the window stays open after an
            // exception on the UI thread.
            args.Handled = true;
        };
        // Exceptions on other threads cannot be marked handled here; they are only reported, and
        // the process may still end.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => ReportCrash(args.ExceptionObject as Exception);
        base.OnStartup(e);
    }

    /// <summary>Trace a crash: file + native log + message in the window.</summary>
    private static void ReportCrash(Exception? ex)
    {
        // ex can be null when the unhandled object is not an Exception.
        var detail = ex?.ToString() ?? "unknown error";
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBRENIX");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "copy-crash.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {detail}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
        // Each trace target has its own try, so a failing file write still lets the event log and
        // the window report run.
        try { Native.mc_log_error("obrenix-copy", detail); } catch { }
        try
        {
            // Only the first line of the message goes to the window; the full text is in the log
            // file.
            var firstLine = (ex?.Message ?? "unknown error").Split('\n')[0].Trim();
            // The window is reached on its own thread, as the crash may come from another one.
            Current?.Dispatcher.Invoke(() => (Current.MainWindow as MainWindow)?.ReportError(
                "Unexpected error: " + firstLine + " (details in copy-crash.log and the Windows Application event log, source OBRENIX)"));
        }
        catch { }
    }
}
