using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls;

namespace Obrenix.Gui;

sealed partial class LicensePanel
{
    /// <summary>The prices in the chosen currency under their plans, and the evaluation note.</summary>
    async Task LoadPricesAsync()
    {
        _buyStatus.Text = "Asking obrenix.example for the prices...";
        Theme.Fg<TextBlock>(_buyStatus, "TextFillColorSecondaryBrush");
        try
        {
            var prices = await QuickOrderClient.GetPricesAsync(CancellationToken.None);
            var price = prices.Currencies.FirstOrDefault(p => p.Currency.Equals(Currency, StringComparison.OrdinalIgnoreCase));
            if (price is null) { ShowErrors([$"No prices in {Currency.ToUpperInvariant()} from obrenix.example."]); return; }
            static string Shown(string? text, long? amount, string label) => text ?? (amount is { } a ? $"{label} {a}" : "");
            _annualPrice.Text = Shown(price.AnnualText, price.Annual, price.Label);
            _perpetualPrice.Text = Shown(price.PerpetualText, price.Perpetual, price.Label);
            _premiumPrice.Text = Shown(price.PremiumText, price.Premium, price.Label);
            _evaluationNote.Text = prices.EvaluationOffered
                ? $"Free for {prices.EvaluationDays} days; no card needed."
                : "No evaluation is offered at the moment.";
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
