using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Obrenix.Gui;

sealed partial class LicensePanel
{
    /// <summary>The prices in the chosen currency under their plans, and the evaluation note.</summary>
    async Task LoadPricesAsync()
    {
        _buyStatus.Text = "Asking obrenix.software for the prices...";
        Theme.Fg<TextBlock>(_buyStatus, "TextFillColorSecondaryBrush");
        try
        {
            var prices = await QuickOrderClient.GetPricesAsync(CancellationToken.None);
            // Currency codes compare case-insensitively and the first match wins.
            var price = prices.Currencies.FirstOrDefault(p => p.Currency.Equals(Currency, StringComparison.OrdinalIgnoreCase));
            if (price is null) { ShowErrors([$"No prices in {Currency.ToUpperInvariant()} from obrenix.software."]); return; }
            // The server's own text wins; else the label and amount, so label "EUR" with 49 gives
            // "EUR 49"; with neither, the empty text hides the line.
            static string Shown(string? text, long? amount, string label) => text ?? (amount is { } a ? $"{label} {a}" : "");
            _annualPrice.Text = Shown(price.AnnualText, price.Annual, price.Label);
            _perpetualPrice.Text = Shown(price.PerpetualText, price.Perpetual, price.Label);
            _premiumPrice.Text = Shown(price.PremiumText, price.Premium, price.Label);
            _evaluationNote.Text = prices.EvaluationOffered
                ? $"Free for {prices.EvaluationDays} days; no card needed."
                : "No evaluation is offered at the moment.";
            // The evaluation note always has text, so only the price lines can be collapsed.
            foreach (var line in new[] { _annualPrice, _perpetualPrice, _premiumPrice, _evaluationNote })
                line.Visibility = line.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Set only when every step has succeeded; any caught failure leaves it unchanged.
            _pricesLoaded = true;
            _buyStatus.Text = "";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                      or KeyNotFoundException or InvalidOperationException)
        {
            ShowErrors(["The prices could not be read: " + e.Message]);
        }
    }
}
