/*
 * Main window of a WPF file-copy tool that pairs a local folder pane with a remote session pane
 * and drives a native engine (Native) plus a local network service addressed with JSON commands.
 * Startup reads the licence, fills the local pane, polls the service every 3 s for status, PINs
 * and the no-PIN folder, and polls an open session every 5 s for changed share settings. Get and
 * Send run the engine on a worker task and route its progress, queue-place and confirmation
 * callbacks back to the UI thread. `_busy` and `_session` gate every action: async work captures
 * the session handle and drops its result when the handle has changed meanwhile. An expired
 * premium state blocks the copy and sharing actions until a key is installed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Obrenix.Copy;

/// <summary>
/// OBRENIX Copy: move and share files and folders between machines on the network. One machine
/// shares folders behind PINs through the OBRENIX Network Service; the other machine finds it,
/// types a PIN and gets a session in which it can list, get, send, make folders, and sync.
/// </summary>
public partial class MainWindow : Window
{
    // Where a premium key for this machine is bought; the key is pasted back here.
    const string PremiumBuyUrl = "https://shop.example/premium";

    /// <summary>
    /// Set by RefreshService from whether the status command got a parseable reply; it decides
    /// whether the service button starts or stops the service and whether a new PIN may be made.
    /// </summary>
    bool _serviceRunning;

    // Premium state: 1 unlocked, 2 expired (till a key is installed).
    int _premiumState;
    /// <summary>
    /// Text from the engine's premium status, shown in the premium line and the licence dialog and
    /// logged when a premium action is refused.
    /// </summary>
    string _premiumText = "";
    /// <summary>
    /// Filled by RefreshLicense from a 64-character buffer; shown read-only in the licence dialog
    /// and passed, escaped, in the buy link.
    /// </summary>
    string _machineId = "";

    // Whether the remote machine's service will do a sync transfer.
    bool _remoteCanSync;

    const int CopyPort = 0;
    /// <summary>
    /// Loaded once at construction; Connect writes PINs and addresses into it, LoadLocal writes the
    /// folder, and it is saved on connect changes and on close.
    /// </summary>
    readonly CopySettings _settings = CopySettings.Load();   // remembered PINs, addresses and the local folder
    readonly DispatcherTimer _serviceTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    // The local pane and the remote session.
    string _localDir = "";
    /// <summary>
    /// IntPtr.Zero means not connected; every remote action checks this first and every async
    /// remote call compares its captured copy against it before using a reply.
    /// </summary>
    nint _session = IntPtr.Zero;
    string _sessionMachine = "";
    /// <summary>
    /// Segments are joined with "/", for example "Docs/sub"; the first segment is always the name
    /// of one shared root.
    /// </summary>
    string _remotePath = ""; // inside the machine's shared area, "" = the shared list
    /// <summary>
    /// Refreshed from the welcome reply and from every root listing; RemoteWritable and SendTarget
    /// look up the first path segment here, case-insensitively.
    /// </summary>
    readonly Dictionary<string, bool> _remoteItems = new(StringComparer.OrdinalIgnoreCase); // name -> read-write, from the latest list
    /// <summary>
    /// Set while CheckRemoteAccess awaits its listing, so a timer tick that fires during a slow
    /// reply does not start a second check.
    /// </summary>
    bool _accessChecking;
    /// <summary>
    /// Ticks drive CheckRemoteAccess; the check returns at once when there is no session or a copy
    /// is running, so the timer can run all the time.
    /// </summary>
    readonly DispatcherTimer _accessTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    volatile bool _busy;            // a find or a copy runs: do not start another one
    volatile bool _cancel;          // set to cancel the running copy
    Native.CopyProgress? _progressCallback; // must stay rooted while the copy runs
    Native.CopyConfirm? _confirmCallback;   // must stay rooted too
    readonly Native.QueueCallback _queueCallback; // engine queue: one OBRENIX at a time
    /// <summary>
    /// Start of the measured transfer; reset by OnQueueWait when a queued job gets its turn, so the
    /// MB/s figure leaves out the time spent waiting.
    /// </summary>
    DateTime _transferStart;
    /// <summary>
    /// Written from the engine's thread in OnProgress; starting at MinValue lets the first callback
    /// through the 100 ms throttle.
    /// </summary>
    DateTime _lastProgress = DateTime.MinValue;
    bool _suppressDropEvents;       // true while loading the checkboxes
    bool _queueLogged;              // the current queue wait is already in the Log

    public MainWindow()
    {
        InitializeComponent();
        // The delegate is stored in a readonly field before it is handed to native code, so the
        // registration keeps pointing at a live delegate for the window's lifetime.
        _queueCallback = OnQueueWait;
        Native.mc_set_queue_callback(_queueCallback, IntPtr.Zero);
        Loaded += (_, _) => Startup();
    }

    void Startup()
    {
        // Order matters: the licence is read before Find_Click runs, because Find returns silently
        // when the premium state is expired, and the drive list is loaded before LoadLocal so it
        // can select the drive of the start folder.
        Append("OBRENIX Copy on " + Native.MachineName());
        RefreshLicense();
        LoadDrives();
        // The remembered folder is used only when it still exists and is on a local drive;
        // otherwise the user profile folder is opened.
        string startDir = Directory.Exists(_settings.LocalFolder) && IsLocalDrive(_settings.LocalFolder)
            ? _settings.LocalFolder : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        LoadLocal(startDir);
        RefreshService();
        RefreshPins();
        _serviceTimer.Tick += (_, _) => RefreshService();
        _serviceTimer.Start();
        _accessTimer.Tick += async (_, _) => await CheckRemoteAccess();
        _accessTimer.Start();
        // Runs a first Find automatically; MachineBox is still empty, so Find selects the first
        // machine it lists.
        Find_Click(this, new RoutedEventArgs());
    }

    /// <summary>Formats a byte count: 53 B, 2 KB, 12.3 MB, 1.50 GB.</summary>
    public static string FormatBytes(ulong n)
    {
        // Thresholds are checked from the largest down, so 1,610,612,736 bytes gives "1.50 GB",
        // 12,897,484 gives "12.3 MB", and 1,536 gives "2 KB" because the KB case rounds to whole
        // numbers.
        if (n >= 1024UL * 1024 * 1024) return $"{n / 1024.0 / 1024 / 1024:0.00} GB";
        if (n >= 1024UL * 1024) return $"{n / 1024.0 / 1024:0.0} MB";
        if (n >= 1024UL) return $"{n / 1024.0:0} KB";
        return $"{n} B";
    }

    /// <summary>Adds a time-stamped line to the log panel.</summary>
    public void Append(string line)
    {
        // Each line gets a local 24-hour time stamp; the box is scrolled so the newest line stays
        // visible.
        Log.AppendText($"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}");
        Log.ScrollToEnd();
    }

    /// <summary>An error the user must see: in the log panel and in the engine's error log.</summary>
    public void ReportError(string line)
    {
        Append(line);
        // A failure to write the engine's error log is ignored, so reporting an error never throws
        // out of the caller.
        try { Native.mc_log_error("obrenix-copy", line); }
        catch { }
    }

    void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link through the shell; any failure is ignored and the event is still marked
        // handled.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
        e.Handled = true;
    }

    static string Json(JsonObject o) => o.ToJsonString(JsonOut);
    /// <summary>
    /// Relaxed escaping leaves non-ASCII characters such as accented folder names unescaped in the
    /// JSON sent to the service.
    /// </summary>
    static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Sends a JSON request to the OBRENIX Network Service. A null return (and a logged
    /// error) covers both "the service is not reachable" and "the service refused".</summary>
    JsonNode? Service(JsonObject request, string what)
    {
        // A null reply means the call itself failed; the out error text is included in the
        // message.
        string? reply = Native.Service(Json(request), out string? error);
        if (reply == null)
        {
            ReportError($"{what}: the OBRENIX Network Service is not running ({error})");
            return null;
        }
        JsonNode? node;
        try { node = JsonNode.Parse(reply); }
        catch { ReportError($"{what}: unexpected reply from the service"); return null; }
        // Only an explicit "ok": false counts as a refusal; a reply without an "ok" field, or with
        // a non-boolean one, is returned to the caller as success.
        if (node?["ok"] is JsonValue v && v.TryGetValue<bool>(out bool ok) && !ok)
        {
            // The service's "error" text is shown when present, otherwise the word "refused".
            ReportError($"{what}: {node["error"]?.GetValue<string>() ?? "refused"}");
            return null;
        }
        return node;
    }

    void SetBusy(bool busy)
    {
        // The flag is set before the controls change so UpdateButtons below already sees the new
        // state; Cancel is the only control enabled while busy.
        _busy = busy;
        CancelButton.IsEnabled = busy;
        foreach (Control c in new Control[] { NewPinButton, DropChooseButton, DropClearButton, DropExtractBox,
                                              ConnectButton, FindButton, RefreshButton, ConnectionsBox })
            c.IsEnabled = !busy;
        UpdateButtons();
    }

    void UpdateButtons()
    {
        // State 2 is the expired state; state 1 and any other value allow the premium actions.
        bool premiumOk = _premiumState != 2;         // expired blocks the premium actions until a key is installed
        bool connected = _session != IntPtr.Zero;
        bool writable = connected && RemoteWritable();
        // Get needs a selection in the remote list; Send additionally needs a writable destination
        // from SendTarget, so both can be disabled while connected.
        GetButton.IsEnabled = !_busy && premiumOk && connected && RemoteList.SelectedItems.Count > 0;
        SendButton.IsEnabled = !_busy && premiumOk && connected && SendTarget() != null && LocalList.SelectedItems.Count > 0;
        NewFolderButton.IsEnabled = !_busy && premiumOk && writable;
        RemoteUpButton.IsEnabled = !_busy && connected && _remotePath.Length > 0;
        ConnectButton.Content = connected ? "Disconnect" : "Connect...";
        PinView? pin = PinList.SelectedItem as PinView;
        RenamePinButton.IsEnabled = RemovePinButton.IsEnabled = !_busy && pin != null;
        AddFolderButton.IsEnabled = AddFilesButton.IsEnabled = !_busy && premiumOk && pin != null;
        ItemView? item = ItemList.SelectedItem as ItemView;
        RemoveItemButton.IsEnabled = !_busy && item != null;
        // Access applies only to folders, and the button text shows the action the next click
        // takes: a read-write folder offers "Make read-only".
        AccessButton.IsEnabled = !_busy && premiumOk && item is { Dir: true };
        AccessButton.Content = item is { Write: true } ? "Make read-only" : "Make read-write";
        // a new PIN is a premium action, like adding items to a PIN
        NewPinButton.IsEnabled = !_busy && premiumOk;
        SyncBox.IsEnabled = !_busy && premiumOk && connected && _remoteCanSync;
        // A remote that cannot sync has its box cleared as well as disabled, so a ticked box from
        // an earlier session never turns a transfer into a sync.
        if (connected && !_remoteCanSync) SyncBox.IsChecked = false;
        SyncBox.ToolTip = connected && !_remoteCanSync
            ? _sessionMachine + " runs an older OBRENIX, which cannot sync: update OBRENIX there"
            : "Get and Send make the destination match: after copying, delete what the copied folders there have and the source does not (you see the list and confirm first)";
    }

    // ---------------------------------------------------------------- license
    // OBRENIX Copy is a premium feature: free for 30 days, then a premium key for the machine is needed.
    void RefreshLicense()
    {
        // The machine ID buffer holds 64 characters and the info buffer 1024; the info text is not
        // used here, and the premium text comes from RefreshPremium instead.
        var id = new StringBuilder(64);
        var info = new StringBuilder(1024);
        Native.mc_license_status(id, id.Capacity, info, info.Capacity);
        _machineId = id.ToString();
        RefreshPremium();
    }

    void RefreshPremium()
    {
        var sb = new StringBuilder(1024);
        // The return value is the premium state; the out value is discarded.
        _premiumState = Native.mc_premium_status(sb, sb.Capacity, out _);
        _premiumText = sb.ToString();
        bool expired = _premiumState == 2;
        // Any state other than 1, including expired, shows the engine's own text after the fixed
        // sentence; only the expired state turns it red and bold.
        PremiumText.Text = _premiumState == 1
            ? "OBRENIX Copy is a premium feature: unlocked on this PC."
            : "OBRENIX Copy is a premium feature. " + _premiumText;
        Theme.Fg(PremiumText, expired ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        PremiumText.FontWeight = expired ? FontWeights.SemiBold : FontWeights.Normal;
        LicenseButton.FontWeight = expired ? FontWeights.Bold : FontWeights.Normal;
        UpdateButtons();
    }

    /// <summary>Gate for premium actions: re-checks (the 30-day trial expires and per-machine
    /// keys can be installed at any time) and on false shows the licence dialog.</summary>
    bool PremiumAllows()
    {
        // Re-reads the premium state on every gated action rather than trusting the cached value.
        RefreshPremium();
        if (_premiumState != 2) return true;
        Append(_premiumText);
        // Opens the licence dialog modally; a key installed there is picked up by the
        // RefreshPremium at the dialog's end, so the re-check below can turn a refusal into a yes.
        License_Click(this, new RoutedEventArgs());
        return _premiumState != 2;
    }

    // The licence area: this machine's ID and a key box; validates the key right away.
    void License_Click(object sender, RoutedEventArgs e)
    {
        Window dlg = new()
        {
            Title = "OBRENIX Copy licence",
            Owner = this,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            FontFamily = FontFamily,
            FontSize = FontSize,
        };
        var panel = new StackPanel { Margin = new Thickness(14) };
        // Refreshed before the status text is built, so the dialog shows the current state rather
        // than the cached one.
        RefreshPremium();
        var status = new TextBlock { Text = _premiumText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        if (_premiumState == 2) Theme.Fg(status, "SystemFillColorCriticalBrush");
        panel.Children.Add(new TextBlock { Text = "OBRENIX Copy needs the OBRENIX premium features: free for 30 days, then a premium key (or a commercial licence).", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(status);
        panel.Children.Add(new TextBlock { Text = "Machine ID (needed to buy a key):", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBox { Text = _machineId, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 2, 0, 10) });
        panel.Children.Add(new TextBlock { Text = "Licence key:", FontWeight = FontWeights.SemiBold });
        var keyBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 2, 0, 10) };
        panel.Children.Add(keyBox);
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(result);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The buy button is hidden when premium is already unlocked on this PC.
        var buy = new Button { Content = "Buy premium key...", MinWidth = 130, Margin = new Thickness(0, 0, 8, 0), Visibility = _premiumState == 1 ? Visibility.Collapsed : Visibility.Visible };
        buy.Click += (_, _) =>
        {
            // The machine ID is escaped into the query string so the key bought matches this
            // machine; a failure to open the browser is ignored.
            try { Process.Start(new ProcessStartInfo(PremiumBuyUrl + "?machine=" + Uri.EscapeDataString(_machineId)) { UseShellExecute = true }); }
            catch { }
        };
        var install = new Button { Content = "Install key", MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
        var close = new Button { Content = "Close", MinWidth = 80, Margin = new Thickness(0), IsCancel = true };
        install.Click += (_, _) =>
        {
            // The pasted key is trimmed before install; a return of 0 means success, anything else
            // shows the engine's last error in red and leaves the dialog open.
            int rc = Native.mc_license_install(keyBox.Text.Trim());
            if (rc == 0)
            {
                // RefreshLicense also calls RefreshPremium, so _premiumText already holds the new
                // state for the texts below.
                RefreshLicense();
                result.Text = "Key installed. " + _premiumText;
                status.Text = _premiumText;
                Theme.Fg(status, "SystemFillColorSuccessBrush");
                Append("Licence key installed. " + _premiumText);
                return;
            }
            result.Text = Native.LastError();
            Theme.Fg(result, "SystemFillColorCriticalBrush");
        };
        close.Click += (_, _) => dlg.Close();
        buttons.Children.Add(buy);
        buttons.Children.Add(install);
        buttons.Children.Add(close);
        panel.Children.Add(buttons);
        dlg.Content = panel;
        dlg.ShowDialog();
        // Re-reads the state after the dialog closes, so the main window's buttons follow whatever
        // was installed.
        RefreshPremium();
    }

    // ---------------------------------------------------------------- service column
    void RefreshService()
    {
        // Uses Native.Service directly instead of Service() because this runs every 3 s: a stopped
        // service must show in the status line, not add an error to the log each tick.
        string? reply = Native.Service("{\"cmd\":\"status\"}", out _);
        JsonNode? node = null;
        try { if (reply != null) node = JsonNode.Parse(reply); }
        catch { }
        // Any parseable reply counts as running; a reply that is not JSON is treated like no
        // reply.
        _serviceRunning = node != null;
        if (node == null)
        {
            ServiceText.Text = "OBRENIX Network Service: not running. Nothing on this PC is shared until it runs.";
            Theme.Fg(ServiceText, "SystemFillColorCriticalBrush");
            ServiceButton.Content = "Start service";
            ServiceButton.Visibility = Visibility.Visible;
            return;
        }
        // Missing counts read as 0; a count of 1 gives the singular word, so "1 PIN, 0
        // connections".
        int pins = node["copy_pins"]?.GetValue<int>() ?? 0;
        int sessions = node["copy_sessions"]?.GetValue<int>() ?? 0;
        int transfers = node["copy_transfers"]?.GetValue<int>() ?? 0;
        string target = node["target"]?.GetValue<string>() ?? "";
        string current = node["current"]?.GetValue<string>() ?? "";
        ServiceText.Text = $"OBRENIX Network Service {node["version"]?.GetValue<string>()} is running: {pins} PIN{(pins == 1 ? "" : "s")}, {sessions} connection{(sessions == 1 ? "" : "s")}"
            + (transfers > 0 ? $", {transfers} transfer{(transfers == 1 ? "" : "s")} in progress" : "")
            + (current.Length > 0 ? ", receiving " + current : "");
        Theme.Fg(ServiceText, "TextFillColorSecondaryBrush");
        ServiceButton.Content = "Stop service";
        ServiceButton.Visibility = Visibility.Visible;
        // Suppression is on while the checkbox is set from the service, so DropExtract_Changed
        // does not send the same value back as a new setting.
        _suppressDropEvents = true;
        DropFolderText.Text = target.Length > 0 ? target : "(none: nothing arrives here without a PIN)";
        DropExtractBox.IsChecked = node["extract"]?.GetValue<bool>() ?? false;
        _suppressDropEvents = false;
        // Clear is offered only when a no-PIN folder is set and no copy runs.
        DropClearButton.IsEnabled = !_busy && target.Length > 0;
    }

    // Starting or stopping the service is the machine owner's decision: confirm a stop, then elevate
    // just this one command (UAC prompt); declining the prompt is not an error.
    void ServiceButton_Click(object sender, RoutedEventArgs e)
    {
        // The verb is chosen from the last status poll, which can be up to 3 s old.
        string verb = _serviceRunning ? "stop" : "start";
        // Only a stop is confirmed, because it cuts other PCs off; a start runs without a
        // question.
        if (_serviceRunning && MessageBox.Show(this,
                "Stop the OBRENIX Network Service? Other PCs can no longer connect to this one until it is started again.",
                "OBRENIX Copy", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        try
        {
            // The "runas" verb asks for elevation just for this sc.exe run; the window is hidden.
            Process? p = Process.Start(new ProcessStartInfo("sc.exe", $"{verb} ObrenixNetworkService")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            // Waits at most 15 s for sc.exe to finish.
            p?.WaitForExit(15000);
            // Exit codes 0, 1056 and 1062 are all treated as success; 1060 gets the message to
            // install the service, and any other code is reported with its number.
            if (p != null && p.ExitCode != 0 && p.ExitCode != 1056 && p.ExitCode != 1062)
                ReportError(p.ExitCode == 1060
                    ? "The OBRENIX Network Service is not installed: run the OBRENIX installer with the OBRENIX Copy component."
                    : $"Could not {verb} the OBRENIX Network Service (sc.exe exit {p.ExitCode}).");
            else
                Append($"OBRENIX Network Service: {verb} requested.");
        }
        catch (Win32Exception) { Append("Not " + (verb == "start" ? "started" : "stopped") + ": the administrator prompt was declined."); }
        // The refresh is queued at Background priority so it runs after this click handler returns
        // and the UI has updated.
        Dispatcher.BeginInvoke(new Action(() => { RefreshService(); RefreshPins(); }), DispatcherPriority.Background);
    }

    // ---------------------------------------------------------------- PINs and shared items
    // The PIN list and, for the selected PIN, its items. Rebuilds the boxes; keeps the selection.
    void RefreshPins()
    {
        // Called without Service() so a stopped service just leaves the lists empty instead of
        // logging an error.
        string? reply = Native.Service("{\"cmd\":\"copy_pins\"}", out _);
        // The selected PIN's ID is saved before the lists are cleared, so the same PIN can be
        // reselected after the rebuild.
        string? selected = (PinList.SelectedItem as PinView)?.Id;
        PinList.Items.Clear();
        ItemList.Items.Clear();
        if (reply == null) { UpdateButtons(); return; }
        try
        {
            var items = JsonNode.Parse(reply)?["pins"]?.AsArray() ?? new JsonArray();
            foreach (JsonNode? pin in items)
            {
                if (pin == null) continue;
                // A PIN's label and ID default to "" when missing; for items, a missing "dir"
                // defaults to folder and a missing "write" to read-only.
                var view = new PinView { Id = pin["id"]?.GetValue<string>() ?? "", Label = pin["label"]?.GetValue<string>() ?? "" };
                foreach (JsonNode? it in pin["items"]?.AsArray() ?? new JsonArray())
                {
                    if (it == null) continue;
                    view.Items.Add(new ItemView { Name = it["name"]?.GetValue<string>() ?? "",
                                                  Path = it["path"]?.GetValue<string>() ?? "",
                                                  Dir = it["dir"]?.GetValue<bool>() ?? true,
                                                  Write = it["write"]?.GetValue<bool>() ?? false });
                }
                PinList.Items.Add(view);
                // Reselecting the saved PIN fires PinList_SelectionChanged, which fills the item
                // list from the new PinView.
                if (view.Id == selected) PinList.SelectedItem = view;
            }
        }
        catch { ReportError("PINs: unexpected reply from the service"); }
        // When the saved PIN is gone, or nothing was selected, the first PIN is selected so its
        // items are shown.
        if (PinList.SelectedItem == null && PinList.Items.Count > 0) PinList.SelectedIndex = 0;
        UpdateButtons();
    }

    void PinList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ItemList.Items.Clear();
        // The item list shows the selected PinView's own Items, so it only changes after
        // RefreshPins builds new views.
        if (PinList.SelectedItem is PinView pin)
        {
            foreach (ItemView it in pin.Items) ItemList.Items.Add(it);
            ItemsGroup.Header = $"Shared with the PIN '{pin.Label}'";
        }
        else ItemsGroup.Header = "Shared with this PIN";
        UpdateButtons();
    }

    void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    static JsonArray ItemsJson(IEnumerable<ItemView> items)
    {
        var arr = new JsonArray();
        foreach (ItemView it in items)
            arr.Add(new JsonObject { ["path"] = it.Path, ["write"] = it.Write });
        return arr;
    }

    /// <summary>Pick folders (or files) to share. Empty if the dialog is cancelled.</summary>
    List<ItemView> PickItems(bool folders)
    {
        var paths = new List<string>();
        if (folders)
        {
            var dlg = new OpenFolderDialog { Title = "Choose folders to share", Multiselect = true };
            if (dlg.ShowDialog(this) == true) paths.AddRange(dlg.FolderNames);
        }
        else
        {
            // DereferenceLinks is off, so choosing a shortcut shares the shortcut file itself, not
            // its target.
            var dlg = new OpenFileDialog { Title = "Choose files to share", Multiselect = true, DereferenceLinks = false };
            if (dlg.ShowDialog(this) == true) paths.AddRange(dlg.FileNames);
        }
        var result = new List<ItemView>();
        foreach (string p in paths)
        {
            // Each chosen path is checked by the engine; a refused path is logged and skipped
            // while the others are still returned.
            if (Native.mc_copy_share_allowed(p, out int isDir) != 0)
            {
                ReportError("Not shared: " + Native.LastError());
                continue;
            }
            // New items start read-only; write access is granted later with the Access button, and
            // only for folders.
            result.Add(new ItemView { Path = p, Dir = isDir != 0, Write = false });
        }
        return result;
    }

    void NewPin_Click(object sender, RoutedEventArgs e)
    {
        if (!PremiumAllows()) return;
        // The PINs live in the service, so a new PIN is refused while the last status poll found
        // it not running.
        if (!_serviceRunning) { ReportError("Start the OBRENIX Network Service first: it keeps the PINs."); return; }
        if (!PinDialog.AskNewPin(this, out string label, out string pin)) return;
        Append("Choose the folders this PIN shares (files can be added afterwards).");
        List<ItemView> items = PickItems(folders: true);
        // Cancelling the folder dialog, or having every folder refused, ends here without a PIN.
        if (items.Count == 0) { Append("No PIN made: a PIN needs at least one folder or file."); return; }
        if (Service(new JsonObject { ["cmd"] = "copy_pin_add", ["label"] = label, ["pin"] = pin,
                                     ["items"] = ItemsJson(items) }, "New PIN") == null) return;
        Append($"PIN '{label}' made. Give the PIN to your colleague; it is not shown again.");
        RefreshPins();
        // The loop does not stop at the first match, so with duplicate labels the last PIN of that
        // label ends up selected.
        foreach (PinView p in PinList.Items) if (p.Label == label) PinList.SelectedItem = p; // select the new PIN
    }

    void RenamePin_Click(object sender, RoutedEventArgs e)
    {
        if (PinList.SelectedItem is not PinView pin) return;
        string? name = PinDialog.AskText(this, "Rename PIN", "New display name:", pin.Label);
        // Cancel, a blank name or an unchanged name sends nothing; the name is trimmed before it
        // is sent.
        if (string.IsNullOrWhiteSpace(name) || name == pin.Label) return;
        if (Service(new JsonObject { ["cmd"] = "copy_pin_rename", ["id"] = pin.Id, ["label"] = name.Trim() }, "Rename") != null)
            RefreshPins();
    }

    void RemovePin_Click(object sender, RoutedEventArgs e)
    {
        if (PinList.SelectedItem is not PinView pin) return;
        if (MessageBox.Show(this, $"Remove the PIN '{pin.Label}'? Anyone connected with it is disconnected at once.",
                "OBRENIX Copy", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        JsonNode? r = Service(new JsonObject { ["cmd"] = "copy_pin_remove", ["id"] = pin.Id }, "Remove PIN");
        if (r == null) return;
        // The service reports how many connections it closed; 0 or missing leaves that part out of
        // the log line.
        int closed = r["closed"]?.GetValue<int>() ?? 0;
        Append($"PIN '{pin.Label}' removed{(closed > 0 ? $"; {closed} connection{(closed == 1 ? "" : "s")} closed" : "")}.");
        RefreshPins();
    }

    void SetItems(PinView pin, List<ItemView> items, string what)
    {
        // This check means the last item of a PIN cannot be removed: removing the PIN is the way
        // to share nothing.
        if (items.Count == 0) { ReportError("A PIN needs at least one folder or file; remove the PIN instead."); return; }
        // The complete item list is sent each time, and the lists are rebuilt from the service
        // only on success, so a refusal leaves the shown items as they were.
        if (Service(new JsonObject { ["cmd"] = "copy_pin_items", ["id"] = pin.Id, ["items"] = ItemsJson(items) }, what) != null)
            RefreshPins();
    }

    void AddFolder_Click(object sender, RoutedEventArgs e) => AddItems(folders: true);
    void AddFiles_Click(object sender, RoutedEventArgs e) => AddItems(folders: false);

    void AddItems(bool folders)
    {
        if (PinList.SelectedItem is not PinView pin || !PremiumAllows()) return;
        List<ItemView> picked = PickItems(folders);
        if (picked.Count == 0) return;
        // Starts from the PIN's current items so their write flags are kept.
        var all = pin.Items.ToList();
        foreach (ItemView it in picked)
            if (!all.Any(x => string.Equals(x.Path, it.Path, StringComparison.OrdinalIgnoreCase))) all.Add(it);
        SetItems(pin, all, "Add");
    }

    void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (PinList.SelectedItem is not PinView pin || ItemList.SelectedItem is not ItemView item) return;
        // Removes by reference, so only the selected ItemView is dropped even if two items had the
        // same path.
        SetItems(pin, pin.Items.Where(i => i != item).ToList(), "Remove");
    }

    void Access_Click(object sender, RoutedEventArgs e)
    {
        if (PinList.SelectedItem is not PinView pin || ItemList.SelectedItem is not ItemView item || !item.Dir) return;
        // The toggle flips the selected folder's access.
        var all = pin.Items.Select(i => new ItemView { Name = i.Name, Path = i.Path, Dir = i.Dir,
            Write = i == item ? !i.Write : i.Write }).ToList();
        // item.Write here is still the old value, so a read-write folder is logged as "Make
        // read-only".
        SetItems(pin, all, item.Write ? "Make read-only" : "Make read-write");
    }

    // ---------------------------------------------------------------- drop folder
    void DropChoose_Click(object sender, RoutedEventArgs e)
    {
        if (!PremiumAllows()) return;
        var dlg = new OpenFolderDialog { Title = "Choose the folder that accepts files without a PIN" };
        if (dlg.ShowDialog(this) != true) return;
        // The service is told the new folder; the log line is written only on success.
        if (Service(new JsonObject { ["cmd"] = "set_target", ["path"] = dlg.FolderName }, "No-PIN folder") != null)
            Append($"Files sent without a PIN now arrive in {dlg.FolderName}.");
        // Refreshed whether or not the service accepted, so the shown folder is always the
        // service's own.
        RefreshService();
    }

    void DropClear_Click(object sender, RoutedEventArgs e)
    {
        // An empty path tells the service to clear the no-PIN folder.
        if (Service(new JsonObject { ["cmd"] = "set_target", ["path"] = "" }, "No-PIN folder") != null)
            Append("No-PIN folder removed: nothing arrives on this PC without a PIN.");
        RefreshService();
    }

    void DropExtract_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDropEvents) return;
        // The checkbox value is sent as is; RefreshService afterwards resets the box to what the
        // service actually holds if it refused.
        Service(new JsonObject { ["cmd"] = "set_extract", ["on"] = DropExtractBox.IsChecked ?? false }, "Unpack setting");
        RefreshService();
    }

    // ---------------------------------------------------------------- local pane
    // A path on a local drive: not a network drive and not a UNC path.
    static bool IsLocalDrive(string path)
    {
        // GetPathRoot of a UNC path is not a drive letter, so UNC paths are also rejected by the
        // "\\" test; any exception, for example from an empty or invalid path, counts as not
        // local.
        try { return new DriveInfo(Path.GetPathRoot(path)!).DriveType != DriveType.Network && !path.StartsWith(@"\\"); }
        catch { return false; }
    }

    void LoadDrives()
    {
        DriveBox.Items.Clear();
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            try
            {
                // IsReady is false for slots with no medium; the try around each drive keeps one
                // failing drive from stopping the rest of the list.
                if (d.DriveType == DriveType.Network || !d.IsReady) continue; // skip empty card slots and net drives
                DriveBox.Items.Add(d.Name);
            }
            catch { }
        }
    }

    void LoadLocal(string dir)
    {
        try
        {
            var entries = new List<LocalEntry>();
            var di = new DirectoryInfo(dir);
            foreach (DirectoryInfo sub in di.EnumerateDirectories())
            {
                // System entries and reparse points such as junctions and symbolic links are left
                // out of the listing, for both folders and files.
                if ((sub.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                entries.Add(new LocalEntry { Name = sub.Name, FullPath = sub.FullName, IsDir = true, Modified = sub.LastWriteTime });
            }
            foreach (FileInfo f in di.EnumerateFiles())
            {
                if ((f.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                entries.Add(new LocalEntry { Name = f.Name, FullPath = f.FullName, Size = f.Length, Modified = f.LastWriteTime });
            }
            // Folders first, then by name (case-insensitive).
            LocalList.ItemsSource = entries
                .OrderBy(x => !x.IsDir).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The pane's path and the remembered setting change only after the listing succeeded;
            // on an error the previous folder stays shown.
            _localDir = di.FullName;
            LocalPath.Text = _localDir;
            _settings.LocalFolder = _localDir;
            string root = Path.GetPathRoot(_localDir) ?? "";
            // Setting DriveBox.SelectedItem fires DriveBox_SelectionChanged, which sees the root
            // already matches _localDir and does not reload, so there is no loop.
            foreach (string d in DriveBox.Items)
                if (string.Equals(d, root, StringComparison.OrdinalIgnoreCase)) DriveBox.SelectedItem = d;
        }
        catch (Exception ex)
        {
            ReportError($"Cannot open {dir}: {ex.Message}");
        }
        UpdateButtons();
    }

    void DriveBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DriveBox.SelectedItem is not string root) return;
        // Reloads only when the chosen drive differs from the current folder's root, which is what
        // keeps the selection made by LoadLocal from reloading the pane.
        if (!string.Equals(Path.GetPathRoot(_localDir), root, StringComparison.OrdinalIgnoreCase))
            LoadLocal(root);
    }

    void LocalUp_Click(object sender, RoutedEventArgs e)
    {
        // GetParent returns null at a drive root such as "C:\", so Up does nothing there.
        DirectoryInfo? parent = Directory.GetParent(_localDir);
        if (parent != null) LoadLocal(parent.FullName);
    }

    void LocalList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LocalList.SelectedItem is LocalEntry it && it.IsDir) LoadLocal(it.FullPath);
    }

    void LocalList_KeyDown(object sender, KeyEventArgs e)
    {
        // The null event args are never read by LocalList_DoubleClick; Enter opens the selected
        // folder and Backspace goes up.
        if (e.Key == Key.Enter) { LocalList_DoubleClick(sender, null!); e.Handled = true; }
        else if (e.Key == Key.Back) { LocalUp_Click(sender, e); e.Handled = true; }
    }

    void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    // ---------------------------------------------------------------- find
    async void Find_Click(object sender, RoutedEventArgs e)
    {
        // With an expired premium state Find does nothing, not even a log line; this also covers
        // the automatic Find at startup.
        if (_premiumState == 2) return;
        FindButton.IsEnabled = false;                   // guards the async window
        string typed = MachineBox.Text;                 // what was in the box before (empty on the auto-find)
        (string? list, string info) = await Task.Run(() =>
        {
            var buf = new StringBuilder(65536);
            // The engine fills a 64 K character buffer with one machine per line; a nonzero return
            // gives a null list and the engine's error text.
            return Native.mc_copy_discover(1500, buf, buf.Capacity) != 0 ? (null, Native.LastError()) : (buf.ToString(), "");
        });
        // Re-enabled only when no copy started while the find was running.
        FindButton.IsEnabled = !_busy;
        if (list == null) { ReportError("Find: " + info); return; }
        MachineBox.Items.Clear();
        int older = 0;                                  // machines of ours old enough to lack OBRENIX Copy
        foreach (string line in list.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] part = line.Split('\t');           // name, address, copy port, ..., version
            if (part.Length < 5) continue;
            int port = int.TryParse(part[2], out int p) ? p : 0;
            // A machine that announces no copy port, or one that is not a number, runs a OBRENIX
            // without Copy; it is only counted for the message.
            if (port == 0) { older++; continue; }       // no machine-copy port announced: nothing to copy with
            MachineBox.Items.Add(new MachineView { Name = part[0], Address = part[1], CopyPort = port, Version = part[4] });
        }
        // Only machines with both a remembered PIN and a remembered address are added, and only
        // when discovery has not already listed that name; they get port 0.
        foreach (KeyValuePair<string, string> kv in _settings.Addresses)
            if (_settings.Pins.ContainsKey(kv.Key) &&       // remembered with a PIN: listed even when discovery misses it
                !MachineBox.Items.Cast<MachineView>().Any(x => string.Equals(x.Name, kv.Key, StringComparison.OrdinalIgnoreCase)))
                MachineBox.Items.Add(new MachineView { Name = kv.Key, Address = kv.Value, CopyPort = 0, Version = "remembered" });
        // The found count includes remembered machines added above, so it can be nonzero even when
        // discovery found none.
        Append(MachineBox.Items.Count == 0
            ? $"No OBRENIX Copy machines found on the network.{(older > 0 ? $" ({older} older OBRENIX machine{(older == 1 ? "" : "s")} without OBRENIX Copy.)" : "")}"
            : $"Found {MachineBox.Items.Count} OBRENIX Copy machine{(MachineBox.Items.Count == 1 ? "" : "s")} on the network.");
        // With a session open the box is left alone, so the connected machine's entry is not
        // replaced by the first one found.
        if (_session == IntPtr.Zero)
        {
            // Select the first machine unless a name was typed; keep what was typed.
            if (MachineBox.Items.Count > 0 && string.IsNullOrWhiteSpace(typed)) MachineBox.SelectedIndex = 0;
            else MachineBox.Text = typed;
        }
    }

    async Task<MachineView?> ChosenMachine()
    {
        // The selected item counts only when the box text still equals its display text; once the
        // user edits the text, the typed value is used instead.
        if (MachineBox.SelectedItem is MachineView v && MachineBox.Text == v.ToString()) return v;
        string typed = MachineBox.Text.Trim();
        if (typed.Length == 0) { ReportError("Choose a machine first (Find lists the ones on the network)."); return null; }
        // A typed value matches a listed machine by name, case-insensitively, or by exact address
        // text.
        foreach (MachineView m in MachineBox.Items)
            if (string.Equals(m.Name, typed, StringComparison.OrdinalIgnoreCase) || m.Address == typed) return m;
        // Not found: accept an IPv4 address or try to resolve the typed name,
        // assuming the standard machine-copy port.
        if (IPAddress.TryParse(typed, out IPAddress? literal) && literal.AddressFamily == AddressFamily.InterNetwork)
            return new MachineView { Name = typed, Address = typed, CopyPort = 0 };
        try
        {
            IPAddress[] all = await Dns.GetHostAddressesAsync(typed);
            // The first IPv4 address from DNS is used; a name that resolves only to IPv6, or a
            // failed lookup, ends in the error below.
            IPAddress? v4 = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (v4 != null) return new MachineView { Name = typed, Address = v4.ToString(), CopyPort = 0 };
        }
        catch { }
        ReportError($"Cannot find the machine '{typed}' on the network.");
        return null;
    }

    async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The same button disconnects when a session is open.
        if (_session != IntPtr.Zero) { Disconnect(); return; }
        if (!PremiumAllows()) return;                   // the server side checks too
        MachineView? m = await ChosenMachine();
        if (m == null) return;
        bool remembered = _settings.Pins.TryGetValue(m.Name, out string? stored);
        // A stored PIN that cannot be unprotected gives "", which the next line turns into a
        // prompt for the PIN.
        string pin = remembered ? Native.Unprotect(stored!) : ""; // "" when the stored secret does not open (other account or PC)
        if (pin.Length == 0) remembered = false;        // the cell is empty or unreadable: type the PIN again
        while (true)
        {
            // Stays true when a remembered PIN is used without asking, so a successful connect
            // saves the PIN and address again.
            bool remember = true;
            if (!remembered && !PinDialog.AskPin(this, m.Name, out pin, out remember)) return;
            ConnectButton.IsEnabled = false;
            Append($"Connecting to {m.Name}...");
            string address = m.Address;
            int port = m.CopyPort;
            // Address, port and PIN are copied into locals so the worker task does not read the
            // loop variables or the MachineView while they may change.
            string pinCopy = pin;
            (nint session, string info) = await Task.Run(() =>
            {
                nint s = Native.mc_copy_connect(address, port, pinCopy);
                return (s, s == IntPtr.Zero ? Native.LastError() : "");
            });
            ConnectButton.IsEnabled = true;
            if (session != IntPtr.Zero)
            {
                _session = session;
                _sessionMachine = m.Name;
                // Remembering stores the protected PIN and the address, which is what lets Find
                // list this machine later when discovery misses it.
                if (remember)
                {
                    _settings.Pins[m.Name] = Native.Protect(pin);
                    _settings.Addresses[m.Name] = m.Address;   // so Find lists it even when discovery misses it
                    _settings.Save();
                }
                else if (!remembered)                       // typed but unwilling: forget any old secret
                {
                    _settings.Pins.Remove(m.Name);
                    _settings.Save();
                }
                OnConnected();
                return;
            }
            ReportError($"Connect to {m.Name}: {info}");
            // A stored PIN refused as wrong is deleted with its address and the loop asks again; a
            // typed wrong PIN also loops back to the prompt; any other error ends the attempt.
            if (remembered && info.Contains("wrong PIN"))   // the stored secret no longer works: remove it, type the PIN again
            {
                _settings.Pins.Remove(m.Name);
                _settings.Addresses.Remove(m.Name);
                _settings.Save();
                remembered = false;
            }
            else if (info.Contains("wrong PIN")) remembered = false;
            else return;
        }
    }

    void OnConnected()
    {
        // The welcome reply is read into a 64 K character buffer; if the call or the JSON fails,
        // the session still opens with no PIN name, no items and sync off.
        var buf = new StringBuilder(65536);
        _remoteItems.Clear();
        string pinName = "";
        _remoteCanSync = false;
        if (Native.mc_copy_welcome(_session, buf, buf.Capacity) == 0)
        {
            try
            {
                JsonNode? node = JsonNode.Parse(buf.ToString());
                pinName = node?["pin"]?.GetValue<string>() ?? "";
                _remoteCanSync = node?["sync"]?.GetValue<bool>() ?? false;
                foreach (JsonNode? it in node?["items"]?.AsArray() ?? new JsonArray())
                    if (it != null) _remoteItems[it["name"]?.GetValue<string>() ?? ""] = it["write"]?.GetValue<bool>() ?? false;
            }
            catch { }
        }
        Append($"Connected to {_sessionMachine} with the PIN '{pinName}': {_remoteItems.Count} shared item{(_remoteItems.Count == 1 ? "" : "s")}.");
        // Each new session starts at the list of shared roots.
        _remotePath = "";
        LoadRemote();
    }

    void Disconnect()
    {
        if (_session == IntPtr.Zero) return;
        nint s = _session;
        // The field is cleared before the native close, so async listings still in flight see a
        // different session and drop their results.
        _session = IntPtr.Zero;
        Native.mc_copy_close(s);
        RemoteList.ItemsSource = null;
        RemotePath.Text = "Not connected";
        Append($"Disconnected from {_sessionMachine}.");
        UpdateButtons();
    }

    /// <summary>Whether the current folder is under a read-write shared root.</summary>
    bool RemoteWritable()
    {
        // At the root list nothing is writable; a new folder or a send there needs a shared folder
        // as its target.
        if (_remotePath.Length == 0) return false;
        // Example: for "Docs/sub" the root "Docs" is looked up, and the path is writable only if
        // that root is marked read-write.
        string root = _remotePath.Split('/')[0];
        return _remoteItems.TryGetValue(root, out bool write) && write;
    }

    /// <summary>Where a Send goes: the current folder when it is writable, otherwise the
    /// single selected writable folder shared at the PIN root.</summary>
    string? SendTarget()
    {
        // Inside a shared root the current folder is the only candidate: a read-only folder gives
        // no target even if a writable subfolder is selected.
        if (_remotePath.Length > 0) return RemoteWritable() ? _remotePath : null;
        // At the root exactly one selected folder is needed, and it must be marked read-write in
        // _remoteItems.
        if (RemoteList.SelectedItems.Count == 1 && RemoteList.SelectedItem is RemoteEntry { IsDir: true } e
            && _remoteItems.TryGetValue(e.Name, out bool w) && w)
            return e.Name;
        return null;
    }

    /// <summary>
    /// Example: "PC1:  /Docs/sub   (read-write)"; at the root no access note is added.
    /// </summary>
    string RemotePathText() => _sessionMachine + ":  /" + _remotePath
        + (RemoteWritable() ? "   (read-write)" : _remotePath.Length > 0 ? "   (read-only)" : "");

    // The shared items and whether each is a read-write folder, from a fresh PIN root listing.
    // Logs changes to the Log when announce is set. True when something changed.
    bool UpdateRemoteItems(List<RemoteEntry> top, bool announce)
    {
        // Only folders keep their read-write flag: a shared file is always stored as read-only.
        Dictionary<string, bool> now = top
            .ToDictionary(e => e.Name, e => e.IsDir && e.Write, StringComparer.OrdinalIgnoreCase);
        // A different count already counts as a change, even before any name is compared.
        bool changed = now.Count != _remoteItems.Count;
        foreach ((string name, bool write) in now)
        {
            // Unchanged entries are skipped; a new name or a flipped flag counts as a change and
            // is logged when announce is set.
            if (_remoteItems.TryGetValue(name, out bool was) && was == write) continue;
            changed = true;
            if (announce)
                Append(!_remoteItems.ContainsKey(name) ? $"{_sessionMachine}: '{name}' is now shared."
                       : $"{_sessionMachine}: '{name}' is now {(write ? "read-write" : "read-only")}.");
        }
        // Names that were known but are missing from the new listing count as removed.
        foreach (string name in _remoteItems.Keys)
            if (!now.ContainsKey(name))
            {
                changed = true;
                if (announce) Append($"{_sessionMachine}: '{name}' is no longer shared.");
            }
        // The dictionary is refilled rather than replaced, so it keeps its case-insensitive
        // comparer.
        _remoteItems.Clear();
        foreach ((string k, bool v) in now) _remoteItems[k] = v;
        return changed;
    }

    static List<RemoteEntry> ParseEntries(string json)
    {
        var result = new List<RemoteEntry>();
        var arr = JsonNode.Parse(json)?.AsArray() ?? new JsonArray();
        // Null array elements are skipped; missing fields default to "", false or 0.
        foreach (JsonNode? it in arr)
            if (it != null) result.Add(new RemoteEntry { Name = it["name"]?.GetValue<string>() ?? "",
                                                         IsDir = it["dir"]?.GetValue<bool>() ?? false,
                                                         Size = (ulong)(it["size"]?.GetValue<double>() ?? 0),
                                                         MTime = (ulong)(it["mtime"]?.GetValue<double>() ?? 0),
                                                         Write = it["write"]?.GetValue<bool>() ?? false });
        return result;
    }

    // Detects changed share settings (a read-write flag flipped by the host) and, when the
    // shared root the user is sitting in is gone, goes back to the PIN root.
    async Task CheckRemoteAccess()
    {
        // Skipped when there is no session, while a copy runs, or while the previous check is
        // still waiting for its reply.
        if (_session == IntPtr.Zero || _busy || _accessChecking) return;
        _accessChecking = true;
        try
        {
            nint s = _session;
            // Always lists the shared roots (""), whatever folder the user is in, because the
            // access flags belong to the roots.
            string? json = await Task.Run(() => Native.List(s, ""));
            // The reply is dropped if the session changed, a copy began, or the listing failed;
            // failures are not logged because this runs every 5 s.
            if (s != _session || _busy || json == null) return;
            List<RemoteEntry> top;
            try { top = ParseEntries(json); }
            catch { return; }
            // Nothing is reloaded when the roots and their flags are the same as before.
            if (!UpdateRemoteItems(top, announce: true)) return;
            // If the root the user is in is no longer shared, the view moves back to the list of
            // shared roots before reloading.
            if (_remotePath.Length > 0 && !_remoteItems.ContainsKey(_remotePath.Split('/')[0])) _remotePath = ""; // root left the list
            await LoadRemote();
        }
        finally { _accessChecking = false; }
    }

    async Task LoadRemote()
    {
        // Does nothing while a copy runs; Get and Send reload the remote pane themselves when they
        // finish.
        if (_session == IntPtr.Zero || _busy) return;
        nint s = _session;
        // The path is captured now, so a reply belongs to the folder that was asked for even if
        // the user navigated meanwhile.
        string path = _remotePath;
        (string? json, string info) = await Task.Run(() =>
        {
            string? j = Native.List(s, path);
            return (j, j == null ? Native.LastError() : "");
        });
        if (s != _session) return; // disconnected meanwhile
        if (json == null)
        {
            ReportError($"List {(path.Length == 0 ? _sessionMachine : path)}: {info}");
            // An error text containing "closed" is taken as a lost session and the window
            // disconnects.
            if (info.Contains("closed")) Disconnect();
            return;
        }
        var entries = new List<RemoteEntry>();
        // A reply that does not parse shows an empty list after the error.
        try { entries = ParseEntries(json); }
        catch { ReportError("List: unexpected reply"); }
        // Listings of the root also refresh the shared roots and their access flags.
        if (path.Length == 0) UpdateRemoteItems(entries, announce: true);
        RemoteList.ItemsSource = entries;
        RemotePath.Text = RemotePathText();
        Theme.Fg(RemotePath, "TextFillColorPrimaryBrush");
        UpdateButtons();
    }

    void RemoteList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_busy) return;
        if (RemoteList.SelectedItem is not RemoteEntry it || !it.IsDir) return;
        // Example: opening "sub" inside "Docs" gives "Docs/sub"; at the root the folder name alone
        // becomes the path.
        _remotePath = _remotePath.Length == 0 ? it.Name : _remotePath + "/" + it.Name;
        // The load is started without awaiting; the path is already set, so a failed listing
        // leaves _remotePath pointing at the new folder.
        LoadRemote();
    }

    void RemoteList_KeyDown(object sender, KeyEventArgs e)
    {
        // Backspace goes up only inside a shared root and only while no copy runs.
        if (e.Key == Key.Enter) { RemoteList_DoubleClick(sender, null!); e.Handled = true; }
        else if (e.Key == Key.Back && _remotePath.Length > 0 && !_busy) { RemoteUp_Click(sender, e); e.Handled = true; }
    }

    void RemoteUp_Click(object sender, RoutedEventArgs e)
    {
        int slash = _remotePath.LastIndexOf('/');
        // Example: "Docs/sub" becomes "Docs", and "Docs" becomes "", the list of shared roots.
        _remotePath = slash < 0 ? "" : _remotePath[..slash];
        LoadRemote();
    }

    async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Drives are re-read first so drives added or removed since start show up.
        LoadDrives();
        if (Directory.Exists(_localDir)) LoadLocal(_localDir);
        // The access check runs before the listing so a changed root is caught and the path reset
        // before the current folder is reloaded.
        await CheckRemoteAccess();
        await LoadRemote();
        RefreshService();
        RefreshPins();
    }

    /// <summary>Opens Windows Explorer in the single selected local folder, or else in the
    /// local pane's folder.</summary>
    void Explorer_Click(object sender, RoutedEventArgs e)
    {
        // A single selected folder wins; otherwise the folder shown in the pane is opened.
        string target = LocalList.SelectedItems.Count == 1 && LocalList.SelectedItem is LocalEntry { IsDir: true } f
            ? f.FullPath : _localDir;
        if (target.Length == 0 || !Directory.Exists(target))
        {
            ReportError("Explorer: no local folder is open");
            return;
        }
        // A trailing backslash would escape the closing quote of the argument.
        string path = target.EndsWith('\\') ? target + "." : target;
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true }); }
        catch (Exception ex) { ReportError("Explorer: " + ex.Message); }
    }

    async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        // Also requires a writable folder, so _remotePath is never empty here and the new path
        // never starts with "/".
        if (_session == IntPtr.Zero || !RemoteWritable()) return;
        string? name = PinDialog.AskText(this, "New folder", "Name of the new folder in /" + _remotePath + ":", "New folder");
        if (string.IsNullOrWhiteSpace(name)) return;
        nint s = _session;
        string path = _remotePath + "/" + name.Trim();
        // The mkdir runs on a worker task; 0 means success and anything else gives the engine's
        // last error.
        string error = await Task.Run(() => Native.mc_copy_mkdir(s, path) == 0 ? "" : Native.LastError());
        if (error.Length > 0) ReportError("New folder: " + error);
        // The folder is reloaded after either result.
        await LoadRemote();
    }

    // ---------------------------------------------------------------- copy
    int Connections() => ConnectionsBox.SelectedIndex + 1;

    int OnProgress(ulong done, ulong total, string file, nint user)
    {
        // Throttle UI updates: the callback runs off the UI thread.
        DateTime now = DateTime.UtcNow;
        // Updates within 100 ms of the last one are skipped unless this is the final callback
        // (done equals total); even a skipped update still returns the cancel state.
        if ((now - _lastProgress).TotalMilliseconds < 100 && done != total) return _cancel ? 0 : 1;
        _lastProgress = now;
        // The elapsed time is floored at 1 ms so the speed division never divides by zero.
        double secs = Math.Max(0.001, (now - _transferStart).TotalSeconds);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Progress.Value = total == 0 ? 0 : 1000.0 * done / total; // per mille for a smooth bar
            // Example: 50 MB done after 10 s shows "5 MB/s" next to the current file name.
            ProgressText.Text = $"{FormatBytes(done)} / {FormatBytes(total)}   {done / secs / 1024 / 1024:0} MB/s   {file}";
        }));
        // Returns 0 once a cancel is pending, otherwise 1.
        return _cancel ? 0 : 1;
    }

    /// <summary>Engine callback: place in the FIFO queue (place 0 = running) and the
    /// seconds spent waiting.</summary>
    void OnQueueWait(string verb, string target, int place, string waitingFor, double waitedSeconds, nint user)
    {
        // Called from the engine's thread, so all UI work is posted to the dispatcher.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (place > 0)
            {
                ProgressText.Text = $"OBRENIX is busy: {verb.ToLowerInvariant()} {target} is number {place} in the queue"
                    + (waitingFor.Length > 0 ? ", waiting for " + waitingFor : "");
                // Each queue wait is logged only once, however often the engine reports a new
                // place.
                if (!_queueLogged) { _queueLogged = true; Append($"Queued: {verb} {target} waits for its turn (OBRENIX FIFO Server)."); }
            }
            else
            {
                _queueLogged = false;
                // Waits under one second are not logged.
                if (waitedSeconds >= 1) Append($"  waited {waitedSeconds:0} s in the queue.");
                // The status text is changed only while it still shows the queue message, so
                // progress text already written is not overwritten.
                if (ProgressText.Text.StartsWith("OBRENIX is busy", StringComparison.Ordinal)) ProgressText.Text = _cancel ? "Cancelling..." : "Starting...";
                _transferStart = DateTime.UtcNow; // the speed counts transferring time, not queue time
            }
        }));
    }

    /// <summary>Asked before overwriting existing destination files (and, in sync mode, before
    /// deleting): counts and path lists, the user's choice on the UI thread.</summary>
    int ConfirmExisting(Native.CopyPlan plan, string names, string where)
    {
        int choice = 0;
        // Invoke blocks the engine's thread until the user has answered the dialog, so the
        // transfer waits for the choice.
        Dispatcher.Invoke(() =>
        {
            // A sync plan gets the sync dialog, which can also agree to deletions; other plans get
            // the overwrite dialog.
            choice = plan.Sync != 0
                ? PinDialog.AskSync(this, plan, names, where)
                : PinDialog.AskOverwrite(this, plan, names, where);
            if (choice != 0)
                Append((choice & 3) == 2
                    ? "Overwriting every existing file."
                    : "Updating: older files are overwritten, identical and newer ones left as they are.");
            // The delete flag is a separate bit; when it is clear but the plan lists files or
            // folders to remove, the log says nothing will be deleted.
            if ((choice & Native.ConfirmDelete) != 0)
                Append($"Sync: {plan.Remove + plan.RemoveDirs} file(s) and folder(s) the source does not have will be deleted once every file is copied.");
            else if (choice != 0 && plan.Remove + plan.RemoveDirs > 0)
                Append("Sync: nothing will be deleted (not ticked).");
        });
        return choice;
    }

    async Task RunTransfer(string verb, Func<nint, Native.CopyProgress, (int rc, Native.CopyStats stats, string info)> run)
    {
        // The premium gate runs again at transfer time, so a trial that expired after the buttons
        // were enabled still blocks the copy.
        if (!PremiumAllows()) return;
        if (_session == IntPtr.Zero) return;
        _cancel = false;
        SetBusy(true);
        _transferStart = DateTime.UtcNow;
        Progress.Value = 0;
        ProgressText.Text = verb + "...";
        // The callbacks are kept in fields for the whole native call so the delegates are still
        // alive whenever the engine calls back.
        _progressCallback = OnProgress;
        // The session handle is captured, so the worker uses the handle the transfer started with.
        nint s = _session;
        Native.CopyProgress cb = _progressCallback;
        (int rc, Native.CopyStats stats, string info) = await Task.Run(() => run(s, cb));
        _progressCallback = null; // done: the native side will not call back again
        _confirmCallback = null;
        SetBusy(false);
        // A negative result is a failure; it shows "Cancelled" when the user cancelled or the
        // engine's text starts with "cancelled", otherwise "Failed".
        if (rc < 0)
        {
            ProgressText.Text = _cancel || info.StartsWith("cancelled", StringComparison.Ordinal) ? "Cancelled" : "Failed";
            ReportError($"{verb}: {info}");
            return;
        }
        Progress.Value = Progress.Maximum;
        ProgressText.Text = "Done";
        // The wire figure is wire bytes as a share of file bytes; example: 200 MB sent as 50 MB on
        // the wire gives 25 %; with no bytes it shows 100 %.
        double saved = stats.Bytes == 0 ? 100 : 100.0 * stats.WireBytes / stats.Bytes;
        Append($"{verb}: {stats.Files} file{(stats.Files == 1 ? "" : "s")}, {FormatBytes(stats.Bytes)} in {stats.Seconds:0.0} s "
             + $"({saved:0} % on the wire{(stats.Skipped > 0 ? ", " + FormatBytes(stats.Skipped) + " already there" : "")}).");
        // Extra lines appear only when files were skipped as identical or kept as newer, and when
        // sync deleted or failed to delete something.
        if (stats.Unchanged > 0 || stats.KeptNewer > 0)
            Append($"  {stats.Unchanged} identical file{(stats.Unchanged == 1 ? "" : "s")} skipped, {stats.KeptNewer} newer file{(stats.KeptNewer == 1 ? "" : "s")} kept.");
        if (stats.Removed > 0 || stats.RemoveFailed > 0)
            Append($"  Sync: {stats.Removed} deleted{(stats.Trashed > 0 ? $" ({stats.Trashed} file{(stats.Trashed == 1 ? "" : "s")} to the Recycle Bin)" : "")}{(stats.RemoveFailed > 0 ? $", {stats.RemoveFailed} could not be deleted" : "")}.");
        // A result of 1 completes with stats and the summary above, but the engine's text is still
        // reported as an error.
        if (rc == 1) ReportError($"{verb}: {info}");
    }

    async void Get_Click(object sender, RoutedEventArgs e)
    {
        // Remote paths are built relative to the shared area; at the root the selected names alone
        // are used.
        string[] paths = RemoteList.SelectedItems.Cast<RemoteEntry>()
            .Select(x => _remotePath.Length == 0 ? x.Name : _remotePath + "/" + x.Name).ToArray();
        if (paths.Length == 0) return;
        // The destination is captured at click time, so navigating the local pane during the copy
        // does not change where files go.
        string dest = _localDir;
        int n = Connections();
        // Sync is used only when the box is ticked and the remote service can sync.
        bool sync = (SyncBox.IsChecked ?? false) && _remoteCanSync;
        // The confirm delegate shows the local destination folder in the dialog and is stored in a
        // field for the same reason as the progress callback.
        Native.CopyConfirm confirm = (ref Native.CopyPlan plan, string names, nint user) => ConfirmExisting(plan, names, dest);
        _confirmCallback = confirm;
        await RunTransfer($"{(sync ? "Sync" : "Get")} {(paths.Length == 1 ? paths[0] : paths.Length + " items")} from {_sessionMachine}",
            (s, cb) =>
        {
            // The sync mode is set on the session before every transfer, so a sync choice never
            // carries over into a plain Get.
            if (Native.mc_copy_set_sync(s, sync ? 1 : 0) != 0) return (-1, default, Native.LastError());
            int rc = Native.mc_copy_get(s, paths, paths.Length, dest, n, cb, confirm, IntPtr.Zero, out Native.CopyStats stats);
            return (rc, stats, rc != 0 ? Native.LastError() : "");
        });
        // The local pane is reloaded afterwards to show what arrived, whether or not the transfer
        // succeeded.
        if (Directory.Exists(_localDir)) LoadLocal(_localDir);
    }

    async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Local sources are full paths; the destination comes from SendTarget, and nothing is sent
        // without one.
        string[] paths = LocalList.SelectedItems.Cast<LocalEntry>().Select(x => x.FullPath).ToArray();
        string? dest = SendTarget();
        if (paths.Length == 0 || dest == null) return;
        int n = Connections();
        // Example: "PC1:/Docs/sub" is the destination shown in the confirmation dialog.
        string where = _sessionMachine + ":/" + dest;
        bool sync = (SyncBox.IsChecked ?? false) && _remoteCanSync;
        Native.CopyConfirm confirm = (ref Native.CopyPlan plan, string names, nint user) => ConfirmExisting(plan, names, where);
        _confirmCallback = confirm;
        await RunTransfer($"{(sync ? "Sync" : "Send")} {(paths.Length == 1 ? Path.GetFileName(paths[0]) : paths.Length + " items")} to {_sessionMachine}",
            (s, cb) =>
        {
            // Same sync setup as Get, set again before every send.
            if (Native.mc_copy_set_sync(s, sync ? 1 : 0) != 0) return (-1, default, Native.LastError());
            int rc = Native.mc_copy_send(s, paths, paths.Length, dest, n, cb, confirm, IntPtr.Zero, out Native.CopyStats stats);
            return (rc, stats, rc != 0 ? Native.LastError() : "");
        });
        // The remote pane is reloaded to show what was sent.
        await LoadRemote();
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set first so the next progress callback also returns 0, and the engine is
        // asked to cancel directly.
        _cancel = true;
        if (_session != IntPtr.Zero) Native.mc_copy_cancel(_session);
        ProgressText.Text = "Cancelling...";
    }

    void Window_Closing(object? sender, CancelEventArgs e)
    {
        // While a copy runs, closing needs confirmation; a refusal keeps the window open.
        if (_busy)
        {
            if (MessageBox.Show(this, "A transfer is running. Stop it and close OBRENIX Copy? It can be resumed later.",
                    "OBRENIX Copy", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                e.Cancel = true;
                return;
            }
            // The close is cancelled for now and a cancel is started.
            Cancel_Click(this, new RoutedEventArgs());
            e.Cancel = true;
            // Close once the transfer has wound down (the cancelled RunTransfer clears the flag).
            Task.Run(async () => { while (_busy) await Task.Delay(100); }).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(Close)));
            return;
        }
        _serviceTimer.Stop();
        // Settings are saved before the disconnect, so the last local folder and PIN changes are
        // kept.
        _settings.Save();
        Disconnect();
    }
}
