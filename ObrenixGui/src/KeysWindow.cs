using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obrenix.Gui;

/// <summary>
/// The user's signing keys and the signers they trust, built in code. Every change goes through
/// the core; the lists are read again after it, and a failing call shows the core's error here.
/// </summary>
sealed class KeysWindow : Window
{
    /// <summary>
    /// The lists are filled only by Reload, always from the core, never edited in place.
    /// </summary>
    readonly ListBox _keys = new() { Height = 130 }, _signers = new() { Height = 110 };
    readonly TextBox _publicKey = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), Visibility = Visibility.Collapsed };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public KeysWindow()
    {
        Title = "Signing keys";
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        var stack = new StackPanel { Margin = new Thickness(14) };
        stack.Children.Add(new TextBlock { Text = "Your signing keys", FontWeight = FontWeights.SemiBold });
        stack.Children.Add(_keys);
        stack.Children.Add(Buttons(("New key...", NewKey), ("Delete", DeleteKey), ("Copy public key", CopyPublicKey)));
        stack.Children.Add(_publicKey);
        stack.Children.Add(new TextBlock { Text = "Signers you trust", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
        stack.Children.Add(_signers);
        stack.Children.Add(Buttons(("Trust a signer...", TrustSigner), ("Remove", RemoveSigner)));
        stack.Children.Add(_status);
        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(close);
        Content = stack;
        Reload();
    }

    static StackPanel Buttons(params (string Text, Action Click)[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var (text, click) in buttons)
        {
            var b = new Button { Content = text, MinWidth = 90, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => click();
            row.Children.Add(b);
        }
        return row;
    }

    void Reload()
    {
        _keys.ItemsSource = Native.Keys().Select(k => new ListBoxItem
            { Content = $"{k.Name}    {k.Fingerprint}{(k.Flag ? "    (asks for its passphrase)" : "")}", Tag = k }).ToList();
        _signers.ItemsSource = Native.TrustedSigners().Select(k => new ListBoxItem
            { Content = $"{k.Name}    {k.Fingerprint}", Tag = k }).ToList();
    }

    /// <summary>
    /// Null when nothing is selected or the selected item carries no KeyRow.
    /// </summary>
    static Native.KeyRow? Selected(ListBox list) => (list.SelectedItem as ListBoxItem)?.Tag as Native.KeyRow;

    void Say(string text, string key)
    {
        _status.Text = text;
        // The key names a theme brush, such as Theme.Good or Theme.Bad.
        Theme.Fg(_status, key);
    }

    /// <summary>After a core call: its error when it failed, otherwise the text; the lists are read again.</summary>
    void Done(int rc, string ok)
    {
        if (rc != 0) Say(Native.LastError(), Theme.Bad);
        else Say(ok, Theme.Good);
        Reload();
    }

    void NewKey()
    {
        // A cancelled prompt gives null and a blank name stays empty after Trim; both end here
        // without a core call.
        var name = Prompt.Text(this, "New key", "Name of the new signing key (whoever checks your archives sees it):")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // An empty passphrase is allowed; only a cancelled prompt (null) stops.
        var passphrase = Prompt.Passphrase(this, "New key", "Passphrase to lock the key with (leave it empty for none):");
        if (passphrase is null) return;
        // The core writes the public key into this 4096-character buffer and is told its capacity.
        var publicKey = new StringBuilder(4096);
        int rc = Native.mc_key_new(name, passphrase, publicKey, publicKey.Capacity);
        if (rc == 0)
        {
            // The public key box is only shown after a successful call; after a failure it keeps
            // its earlier text.
            _publicKey.Text = publicKey.ToString();
            _publicKey.Visibility = Visibility.Visible;
        }
        Done(rc, $"Key '{name}' made. Its public key is shown above: copy it and give it to whoever checks your archives.");
    }

    void DeleteKey()
    {
        if (Selected(_keys) is not { } key) { Say("Select a key first.", Theme.Warn); return; }
        if (MessageBox.Show(this, $"Delete the key '{key.Name}'? Archives signed with it keep their signature, but you cannot sign with it again.",
                "Signing keys", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The key is deleted by name, the only identity passed to the core here.
        Done(Native.mc_key_delete(key.Name), $"Key '{key.Name}' deleted.");
    }

    void CopyPublicKey()
    {
        if (Selected(_keys) is not { } key) { Say("Select a key first.", Theme.Warn); return; }
        try
        {
            // Setting the clipboard can throw when another program holds it; the message is shown
            // instead of closing the window.
            Clipboard.SetText(key.PublicKey);
            Say($"The public key of '{key.Name}' is on the clipboard.", Theme.Good);
        }
        catch (Exception e) { Say(e.Message, Theme.Bad); }
    }

    void TrustSigner()
    {
        var publicKey = Prompt.Text(this, "Trust a signer", "The signer's public key (MCZPK1-...), as they gave it to you:")?.Trim();
        if (string.IsNullOrEmpty(publicKey)) return;
        var name = Prompt.Text(this, "Trust a signer", "The name to trust them under:")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        Done(Native.mc_trust_signer(publicKey, name), $"'{name}' is now trusted.");
    }

    void RemoveSigner()
    {
        if (Selected(_signers) is not { } signer) { Say("Select a signer first.", Theme.Warn); return; }
        // A signer is removed by fingerprint, so two signers trusted under the same name stay
        // distinct.
        Done(Native.mc_untrust_signer(signer.Fingerprint), $"'{signer.Name}' is no longer trusted.");
    }
}
