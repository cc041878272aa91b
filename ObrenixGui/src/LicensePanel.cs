/*
 * Builds the Licence page, where a plan can be bought, an evaluation key requested or a pasted key
 * installed. The buyer's details are loaded from a JSON file when the page is built and saved
 * again once obrenix.software accepts an order. BuyAsync checks the form and sends the order
 * through QuickOrderClient. An instant key is installed at once; otherwise the card page opens in
 * the browser and the order status is polled every five seconds for up to fifteen minutes. The
 * _wait token source is shared by BuyAsync, the Stop button and UpdatePayButton, and every install
 * goes through the _install delegate followed by Refresh, which re-reads the licence state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Obrenix.Gui;

/// <summary>
/// The Licence page. Buy without leaving the app: the chosen plan and the buyer's
/// details go to obrenix.software, the card page opens in the browser, and the licence
/// key (or an evaluation key, which needs no payment) is installed as soon as it
/// is issued. Pasting a key still works for keys bought elsewhere.
/// </summary>
sealed partial class LicensePanel : UserControl
{
    /// <summary>
    /// Called afresh each time (Refresh, ChooseDefaultPlan, BuyAsync, InstallKey) rather than
    /// cached, so the page always shows the state after the latest install.
    /// </summary>
    readonly Func<State> _state;
    /// <summary>
    /// Every key, pasted or bought, is installed only through this delegate, and InstallKey always
    /// calls Refresh straight after it.
    /// </summary>
    readonly Func<string, string> _install; // null on success, otherwise the reason
    /// <summary>
    /// Receives one-line messages when an order is created and when a bought key is installed.
    /// </summary>
    readonly Action<string> _log;
    /// <summary>
    /// Path of a JSON file with organisation, name and email; read once in the constructor and
    /// rewritten after each accepted order.
    /// </summary>
    readonly string _buyerFile;

    readonly TextBlock _licenseLine, _premiumLine;
    readonly TextBox _machineBox;
    readonly RadioButton _annual, _perpetual, _premium, _evaluation;
    readonly TextBlock _annualPrice, _perpetualPrice, _premiumPrice, _evaluationNote;
    readonly TextBox _org, _name, _email;
    readonly ComboBox _currency;
    readonly CheckBox _terms;
    readonly Button _pay, _stop, _openOrder;
    readonly TextBlock _buyStatus;
    readonly TextBox _keyBox;
    readonly TextBlock _installStatus;

    /// <summary>
    /// While this is non-null the pay button stays disabled and Stop is shown; BuyAsync disposes it
    /// and sets it back to null in its finally block.
    /// </summary>
    CancellationTokenSource? _wait; // set while an order is waiting for its payment
    /// <summary>
    /// Holds a value only after it passed QuickOrderClient.Trusted; the open-order button checks it
    /// again before opening it.
    /// </summary>
    string? _orderUrl;
    /// <summary>
    /// When true, changing the currency reloads the prices through LoadPricesAsync.
    /// </summary>
    bool _pricesLoaded;

    /// <summary>
    /// The controls are created first, then the delegates stored, the layout assembled and the
    /// events wired; LoadBuyer, Refresh and ChooseDefaultPlan run last because they need all of
    /// these in place.
    /// </summary>
    public LicensePanel(Func<State> state, Func<string, string> install, Action<string> log, string buyerFile)
    {
        _licenseLine = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        _premiumLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        _machineBox = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"),
                                    MinWidth = 200, VerticalContentAlignment = VerticalAlignment.Center };

        // The shared group name makes the four plans mutually exclusive; Plan turns whichever one
        // is checked into the plan string sent to the server.
        _annual = new RadioButton { GroupName = "plan" };
        _perpetual = new RadioButton { GroupName = "plan" };
        _premium = new RadioButton { GroupName = "plan" };
        _evaluation = new RadioButton { GroupName = "plan" };
        // The price and note lines are built collapsed by Hint.
        _annualPrice = Hint();
        _perpetualPrice = Hint();
        _premiumPrice = Hint();
        _evaluationNote = Hint();

        _org = new TextBox(); _name = new TextBox(); _email = new TextBox();
        _currency = new ComboBox { MinWidth = 100 };
        _terms = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        _pay = new Button { MinWidth = 170, Padding = new Thickness(10, 4, 10, 4) };
        _stop = new Button { Content = "Stop waiting", MinWidth = 110, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        _openOrder = new Button { Content = "Open the order page", Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        _buyStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        _keyBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 64,
                                FontFamily = new FontFamily("Consolas") };
        _installStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        _state = state;
        _install = install;
        _log = log;
        _buyerFile = buyerFile;

        var stack = new StackPanel { Margin = new Thickness(10), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(_licenseLine);
        stack.Children.Add(_premiumLine);

        var midRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var copyMid = new Button { Content = "Copy", MinWidth = 70, Margin = new Thickness(8, 0, 0, 0) };
        // Clipboard.SetText can throw when another process holds the clipboard, and a failed copy
        // is simply ignored.
        copyMid.Click += (_, _) => { try { Clipboard.SetText(_machineBox.Text); } catch { } };
        // DockPanel fills the remaining space with its last child, so the copy button is docked
        // right and _machineBox is added last so that it stretches.
        DockPanel.SetDock(copyMid, Dock.Right);
        midRow.Children.Add(new TextBlock { Text = "Machine ID:", FontWeight = FontWeights.SemiBold,
                                            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        midRow.Children.Add(copyMid);
        midRow.Children.Add(_machineBox);
        stack.Children.Add(midRow);

        stack.Children.Add(Heading("Buy a licence for this PC"));
        stack.Children.Add(Option(_annual, "Commercial, annual", "For organisations. Renews each year; cancel any time.", _annualPrice));
        stack.Children.Add(Option(_perpetual, "Commercial, perpetual", "For organisations. Pay once, no expiry.", _perpetualPrice));
        stack.Children.Add(Option(_premium, "Premium only", "For home use: OBRENIX Copy, the job queue and the MCP server after the free trial. Pay once.", _premiumPrice));
        stack.Children.Add(Option(_evaluation, "Free 30-day evaluation", "For organisations trying OBRENIX. No card needed; one per PC.", _evaluationNote));

        var orderHint = new TextBlock { Margin = new Thickness(24, 0, 0, 10) };
        orderHint.Inlines.Add(new Run("More than one PC? "));
        orderHint.Inlines.Add(SiteLink("Order for many PCs online", "/Buy"));
        orderHint.Inlines.Add(new Run(" · "));
        var pricesLink = new Hyperlink(new Run("Show prices"));
        // Prices are only fetched when this link is clicked; after that, changes of currency
        // refresh them.
        pricesLink.Click += async (_, _) => await LoadPricesAsync();
        orderHint.Inlines.Add(pricesLink);
        stack.Children.Add(orderHint);

        var details = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(details, 0, "Organisation:", _org, "Shown in the licence key. For a premium key you can leave it empty.");
        AddRow(details, 1, "Your name:", _name, null);
        AddRow(details, 2, "E-mail:", _email, "For the key and the receipt.");
        AddRow(details, 3, "Currency:", _currency, null);
        stack.Children.Add(details);
        // Tag holds the lowercase code that Currency sends to the server; Content is shown to the
        // user only.
        _currency.Items.Add(new ComboBoxItem { Content = "£ GBP", Tag = "gbp" });
        _currency.Items.Add(new ComboBoxItem { Content = "$ USD", Tag = "usd" });
        // US and Canada on USD, everyone else starts on GBP (changeable).
        _currency.SelectedIndex = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName is "US" or "CA" ? 1 : 0;

        var terms = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 8) };
        terms.Children.Add(_terms);
        var termsText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        termsText.Inlines.Add(new Run("I accept the "));
        termsText.Inlines.Add(SiteLink("licence terms", "/Terms"));
        termsText.Inlines.Add(new Run(" (on behalf of my organisation for a commercial licence)."));
        terms.Children.Add(termsText);
        stack.Children.Add(terms);

        var payRow = new StackPanel { Orientation = Orientation.Horizontal };
        payRow.Children.Add(_pay);
        payRow.Children.Add(_stop);
        payRow.Children.Add(_openOrder);
        stack.Children.Add(payRow);
        stack.Children.Add(_buyStatus);
        stack.Children.Add(Theme.Fg(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            Text = "Paying opens Stripe's secure card page in your browser (cards, Apple Pay and Google Pay). "
                 + "Keep this tab open: the key is installed here as soon as the payment completes, and it is also e-mailed to you.",
        }, "TextFillColorSecondaryBrush"));

        stack.Children.Add(Heading("Install a key"));
        stack.Children.Add(Theme.Fg(new TextBlock { Text = "Paste a commercial, evaluation or premium key (OBRENIX1-...):",
                                                    Margin = new Thickness(0, 0, 0, 2) }, "TextFillColorSecondaryBrush"));
        stack.Children.Add(_keyBox);
        var installRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var installButton = new Button { Content = "Install key", MinWidth = 110 };
        // The text is trimmed first, so a box holding only spaces or line breaks gets the "Paste a
        // key first." message.
        installButton.Click += (_, _) => InstallKey(_keyBox.Text.Trim(), _installStatus);
        installRow.Children.Add(installButton);
        stack.Children.Add(installRow);
        stack.Children.Add(_installStatus);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };

        // Checking a plan updates the pay button's label and enabled state.
        foreach (var rb in new[] { _annual, _perpetual, _premium, _evaluation })
            rb.Checked += (_, _) => UpdatePayButton();
        _pay.Click += async (_, _) => await BuyAsync();
        // Currency changes trigger a reload only if the prices have already been shown.
        _currency.SelectionChanged += async (_, _) => { if (_pricesLoaded) await LoadPricesAsync(); };
        // Cancelling makes the pending delay or status request throw OperationCanceledException,
        // which BuyAsync reports as "Stopped waiting".
        _stop.Click += (_, _) => _wait?.Cancel();
        // The link is checked again with QuickOrderClient.Trusted before it is handed to the
        // shell.
        _openOrder.Click += (_, _) => { if (QuickOrderClient.Trusted(_orderUrl, false)) Open(_orderUrl!); };

        // Switching back onto this page re-reads the licence state, and a
        // copied key found on open is offered for installation.
        IsVisibleChanged += (_, _) => { if (IsVisible) { Refresh(); PickUpClipboardKey(); } };

        // Refresh must fill the machine ID before ChooseDefaultPlan checks a radio button, because
        // the Checked event calls UpdatePayButton and it needs a machine ID to enable the button.
        LoadBuyer();
        Refresh();
        ChooseDefaultPlan();
    }

    // ---- small builders ------------------------------------------------------

    static TextBlock Hint() => Theme.Fg(new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed }, "TextFillColorSecondaryBrush");

    static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) };

    /// <summary>
    /// Returns the radio button itself, with title, description and price stacked as its content,
    /// so clicking any of that text selects the plan.
    /// </summary>
    static FrameworkElement Option(RadioButton rb, string title, string description, TextBlock price)
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        body.Children.Add(Theme.Fg<TextBlock>(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap },
                                              "TextFillColorSecondaryBrush"));
        body.Children.Add(price);
        rb.Content = body;
        rb.Margin = new Thickness(0, 0, 0, 6);
        return rb;
    }

    /// <summary>
    /// Adds one row definition per call, so callers pass rows 0, 1, 2 and so on in order; a
    /// ComboBox is left-aligned so it does not stretch across the star column.
    /// </summary>
    static void AddRow(Grid g, int row, string label, Control box, string? hint)
    {
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 10, 3) };
        Grid.SetRow(l, row);
        g.Children.Add(l);
        var cell = new StackPanel { Margin = new Thickness(0, 3, 0, 3) };
        cell.Children.Add(box);
        if (hint is not null)
            cell.Children.Add(Theme.Fg<TextBlock>(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, FontSize = 12 },
                                                  "TextFillColorSecondaryBrush"));
        if (box is ComboBox) cell.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, 1);
        g.Children.Add(cell);
    }

    static Hyperlink SiteLink(string text, string path)
    {
        var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri("https://obrenix.software" + path) };
        link.RequestNavigate += (_, e) => { Open(e.Uri.AbsoluteUri); e.Handled = true; };
        return link;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell's default handler; any failure to start it is
    /// ignored.
    /// </summary>
    static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // ---- state ---------------------------------------------------------------

    public sealed record State(int License, string LicenseText, string MachineId, int Premium, string PremiumText);

    /// <summary>
    /// Evaluation is tested first, then premium, perpetual and annual; with nothing checked the
    /// result is empty, which disables the pay button.
    /// </summary>
    string Plan => _evaluation.IsChecked == true ? "evaluation"
                 : _premium.IsChecked == true ? "premium"
                 : _perpetual.IsChecked == true ? "perpetual"
                 : _annual.IsChecked == true ? "annual" : "";

    /// <summary>
    /// Falls back to "gbp" when no item with a string Tag is selected.
    /// </summary>
    string Currency => (_currency.SelectedItem as ComboBoxItem)?.Tag as string ?? "gbp";

    /// <summary>
    /// A License of 2 or more is shown in the critical colour, and so is a Premium of exactly 2;
    /// UpdatePayButton runs last because a new machine ID can change whether paying is allowed.
    /// </summary>
    public void Refresh()
    {
        var s = _state();
        _licenseLine.Text = s.LicenseText;
        Theme.Fg<TextBlock>(_licenseLine, s.License >= 2 ? "SystemFillColorCriticalBrush" : "TextFillColorPrimaryBrush");
        _premiumLine.Text = s.PremiumText;
        Theme.Fg<TextBlock>(_premiumLine, s.Premium == 2 ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        _machineBox.Text = s.MachineId;
        UpdatePayButton();
    }

    /// <summary>
    /// With License 0 the premium plan is preselected, otherwise annual; setting IsChecked raises
    /// Checked, which updates the pay button.
    /// </summary>
    void ChooseDefaultPlan()
    {
        var s = _state();
        if (s.License == 0) _premium.IsChecked = true;
        else _annual.IsChecked = true;
    }

    /// <summary>
    /// Paying needs three things: no order waiting, a plan chosen and a non-empty machine ID;
    /// during a wait the button is off and Stop is visible.
    /// </summary>
    void UpdatePayButton()
    {
        bool waiting = _wait is not null;
        _pay.Content = Plan == "evaluation" ? "Get evaluation key" : "Pay by card...";
        _pay.IsEnabled = !waiting && Plan.Length > 0 && _machineBox.Text.Length > 0;
        _stop.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- buying --------------------------------------------------------------

    async Task BuyAsync()
    {
        // The plan is read once, so the checks, messages and order all use the same plan even if
        // the radio selection changes during the request.
        string plan = Plan;
        var problems = new List<string>();
        if (_name.Text.Trim().Length == 0) problems.Add("Please enter your name.");
        // Only the premium plan may be bought without an organisation.
        if (_org.Text.Trim().Length == 0 && plan != "premium") problems.Add("Please enter your organisation.");
        // The e-mail check only looks for an '@'; the server is left to reject anything else.
        if (!_email.Text.Contains('@')) problems.Add("Please enter your e-mail address.");
        if (_terms.IsChecked != true) problems.Add("Please accept the licence terms.");
        // All the problems found are shown together, one per line, and nothing is sent.
        if (problems.Count > 0) { ShowErrors(problems); return; }

        var s = _state();
        // The token source is created before the first await, so the pay button is already
        // disabled and a second click cannot start a second order.
        _wait = new CancellationTokenSource();
        UpdatePayButton();
        _openOrder.Visibility = Visibility.Collapsed;
        Theme.Fg<TextBlock>(_buyStatus, "TextFillColorSecondaryBrush");
        _buyStatus.Text = plan == "evaluation" ? "Asking obrenix.software for an evaluation key..."
                                               : "Creating your order on obrenix.software...";

        try
        {
            // The order carries the plan, machine ID, Windows machine name, trimmed buyer details
            // and currency code, and can be cancelled with the Stop button.
            var order = await QuickOrderClient.OrderAsync(
                plan, s.MachineId, Environment.MachineName, _org.Text.Trim(), _name.Text.Trim(), _email.Text.Trim(),
                Currency, _wait.Token);

            if (!order.Ok)
            {
                ShowErrors(order.Errors);
                return;
            }
            // The details are saved only once the server has accepted them, so rejected input is
            // not remembered.
            SaveBuyer();

            // A key in the reply means no payment is needed, so no browser is opened.
            if (order.Key is not null)
            {
                // Instant key (evaluation).
                Finish(order.Key, order.Expires);
                return;
            }
            // Both the checkout and status links must pass before anything is opened; the order
            // page link below is optional and merely hidden when it fails.
            if (!QuickOrderClient.Trusted(order.CheckoutUrl, true) || !QuickOrderClient.Trusted(order.StatusUrl, false))
            {
                ShowErrors(new[] { "obrenix.software sent an unexpected link, so nothing was opened. Please try again or buy on obrenix.software." });
                return;
            }
            _orderUrl = QuickOrderClient.Trusted(order.OrderUrl, false) ? order.OrderUrl : null;
            _openOrder.Visibility = _orderUrl is null ? Visibility.Collapsed : Visibility.Visible;
            Open(order.CheckoutUrl);
            _log("Licence: order created (" + (order.AmountText ?? "") + "); waiting for the payment in the browser.");

            _buyStatus.Text = "Complete the payment of " + order.AmountText + " in your browser. Waiting for it...";
            // Poll until the key is issued, the order is cancelled, or the user stops.
            DateTime until = DateTime.UtcNow.AddMinutes(15);
            // At five seconds per round, fifteen minutes allows at most about 180 status checks.
            while (DateTime.UtcNow < until)
            {
                // The delay comes first, so the first check is five seconds after the browser
                // opens; Stop during the delay throws and ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(5), _wait.Token);
                QuickOrderClient.Result st;
                // Only network failures are retried here. Any other exception leaves the loop and
                // is reported by the general catch as "Could not reach obrenix.software".
                try { st = await QuickOrderClient.StatusAsync(order.StatusUrl!, _wait.Token); }
                catch (HttpRequestException) { continue; }
                if (!st.Ok)
                    continue;                               // a hiccup; keep polling
                // A "fulfilled" status without a key does not finish; polling continues.
                if (st.Status == "fulfilled" && st.Key is not null)
                {
                    Finish(st.Key, st.Expires);
                    return;
                }
                if (st.Status == "cancelled")
                {
                    ShowErrors(new[] { "The order was cancelled." });
                    return;
                }
                // Any status other than fulfilled or cancelled only refreshes the message, with a
                // distinct text for "paid".
                _buyStatus.Text = st.Status == "paid"
                    ? "Payment received; issuing your key..."
                    : "Complete the payment of " + order.AmountText + " in your browser. Waiting for it...";
            }
            // Running out of time is not treated as an error: the message turns to the caution
            // colour and the token is cleaned up in finally.
            _buyStatus.Text = "Still waiting for the payment. If you paid, the key is in your e-mail and on the order page; paste it below.";
            Theme.Fg<TextBlock>(_buyStatus, "SystemFillColorCautionBrush");
        }
        catch (OperationCanceledException) when (_wait?.IsCancellationRequested == true)
        {
            // The filter catches only cancellations of our own token, so other cancellations reach
            // the general catch below and are shown as errors.
            _buyStatus.Text = "Stopped waiting. If you pay later, the key arrives by e-mail and on the order page; paste it below.";
        }
        catch (Exception ex)
        {
            // Any other failure, including one from the order request itself, shows the exception
            // message in the critical colour.
            ShowErrors(new[] { "Could not reach obrenix.software: " + ex.Message });
        }
        finally
        {
            // Finally runs on every exit, including the early returns inside try, so the pay
            // button is always re-enabled afterwards.
            _wait?.Dispose();
            _wait = null;
            UpdatePayButton();
        }
    }

    /// <summary>A key arrived (bought or evaluation): install it and say so.</summary>
    void Finish(string key, string? expires)
    {
        // The key is put in the paste box as well, so it can be copied or installed again if this
        // install fails.
        _keyBox.Text = key;
        // InstallKey writes its result into the buy status line; on failure its "Not installed"
        // reason stays and a note about the e-mail is appended.
        if (InstallKey(key, _buyStatus))
        {
            _buyStatus.Text = "Thank you. Your key is installed" + (expires is null ? "." : " and valid until " + expires + ".")
                            + " A copy has been e-mailed to you.";
            _log("Licence: key bought and installed.");
        }
        else
            _buyStatus.Text += " The key is also in your e-mail.";
    }

    /// <summary>
    /// Returns true only when the delegate reports success; the status text and colour go to
    /// whichever TextBlock the caller passes.
    /// </summary>
    bool InstallKey(string key, TextBlock status)
    {
        if (key.Length == 0)
        {
            status.Text = "Paste a key first.";
            Theme.Fg<TextBlock>(status, "SystemFillColorCriticalBrush");
            return false;
        }
        // Refresh runs whether or not the install succeeded, so the page shows the current state
        // either way.
        string? error = _install(key);
        Refresh();
        if (error is null)
        {
            var s = _state();
            // When Premium is 1 and License is not 1, the premium text is shown, otherwise the
            // licence text.
            status.Text = "Key installed. " + (s.Premium == 1 && s.License != 1 ? s.PremiumText : s.LicenseText);
            Theme.Fg<TextBlock>(status, "SystemFillColorSuccessBrush");
            return true;
        }
        status.Text = "Not installed: " + error;
        Theme.Fg<TextBlock>(status, "SystemFillColorCriticalBrush");
        return false;
    }

    void ShowErrors(IEnumerable<string> errors)
    {
        // The errors replace any previous status text, one per line.
        _buyStatus.Text = string.Join("\n", errors);
        Theme.Fg<TextBlock>(_buyStatus, "SystemFillColorCriticalBrush");
    }

    /// <summary>A key copied on the obrenix.software page is waiting on the clipboard.</summary>
    void PickUpClipboardKey()
    {
        try
        {
            if (!Clipboard.ContainsText()) return;
            string text = Clipboard.GetText().Trim();
            // A key is accepted only if it starts with "OBRENIX1-" in any case, is under 400
            // characters, has no line break and differs from the box's current text, so the same
            // key is not offered twice.
            if (text.StartsWith("OBRENIX1-", StringComparison.OrdinalIgnoreCase) && text.Length < 400 && !text.Contains('\n')
                && text != _keyBox.Text.Trim())
            {
                // The key is only placed in the box; nothing is installed until the button is
                // pressed.
                _keyBox.Text = text;
                _installStatus.Text = "Key found on the clipboard. Press Install key.";
                Theme.Fg<TextBlock>(_installStatus, "TextFillColorSecondaryBrush");
            }
        }
        catch { }
    }

    void LoadBuyer()
    {
        try
        {
            // A missing file leaves the fields empty; bad JSON or a non-string value throws and is
            // ignored, keeping any fields already filled.
            if (!File.Exists(_buyerFile)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(_buyerFile));
            var el = doc.RootElement;
            if (el.TryGetProperty("organisation", out var o)) _org.Text = o.GetString() ?? "";
            if (el.TryGetProperty("name", out var n)) _name.Text = n.GetString() ?? "";
            if (el.TryGetProperty("email", out var e)) _email.Text = e.GetString() ?? "";
        }
        catch { }
    }

    void SaveBuyer()
    {
        try
        {
            // Creates the folder first so the write works on the first order; any failure to save
            // is ignored and does not affect the order.
            Directory.CreateDirectory(Path.GetDirectoryName(_buyerFile)!);
            File.WriteAllText(_buyerFile, JsonSerializer.Serialize(
                new { organisation = _org.Text.Trim(), name = _name.Text.Trim(), email = _email.Text.Trim() }));
        }
        catch { }
    }
}
