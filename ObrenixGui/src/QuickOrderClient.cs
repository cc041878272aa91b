/*
 * Talks to the ordering site's JSON API to fetch price lists, place a quick order and poll its
 * status. GetPricesAsync maps the price document into records. OrderAsync and StatusAsync both
 * pass their responses to ReadAsync, which returns a Result holding either error messages or the
 * order fields. Trusted lets callers check a URL before using it. All requests share one
 * HttpClient with a 20 second timeout, and network failures surface as exceptions, not Results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Obrenix.Gui;
sealed class QuickOrderClient
{
    public const string Site = "https://obrenix.example";
    public static bool Trusted(string url, bool allowStripe) { return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && (u.Host.Equals("obrenix.example", StringComparison.OrdinalIgnoreCase) || (allowStripe && u.Host.Equals("checkout.stripe.com", StringComparison.OrdinalIgnoreCase))); }
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public sealed record Price(string Currency, string Label, long? Perpetual, long? Annual, long? Premium, string? PerpetualText, string? AnnualText, string? PremiumText);
    public sealed record Prices(List<Price> Currencies, string MainCurrency, bool EvaluationOffered, int EvaluationDays);
    public static async Task<Prices> GetPricesAsync(CancellationToken ct)
    {
        // A price that is absent or not a JSON number becomes null, but a fractional number such
        // as 12.5 makes GetInt64 throw.
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(Site + "/api/prices", ct)); var root = doc.RootElement; long? NumberOrNull(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null; string? StringOrNull(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // ToList builds the records before the using disposes the document, after which its
        // elements can no longer be read; a missing currency or label becomes an empty string.
        var list = root.GetProperty("currencies").EnumerateArray().Select(c => new Price(StringOrNull(c, "currency") ?? "", StringOrNull(c, "label") ?? "", NumberOrNull(c, "perpetual"), NumberOrNull(c, "annual"), NumberOrNull(c, "premium"), StringOrNull(c, "perpetualText"), StringOrNull(c, "annualText"), StringOrNull(c, "premiumText"))).ToList();
        // A missing "currencies" or "evaluation" property, or a non-boolean "offered", throws
        // instead of defaulting; only mainCurrency has a fallback, "gbp".
        var ev = root.GetProperty("evaluation"); return new Prices(list, StringOrNull(root, "mainCurrency") ?? "gbp", ev.GetProperty("offered").GetBoolean(), ev.GetProperty("days").GetInt32());
    }
    public sealed record Result(bool Ok, List<string> Errors, string? Status = null, string? Key = null, string? Expires = null, string? CheckoutUrl = null, string? OrderUrl = null, string? StatusUrl = null, string? AmountText = null, string? Message = null);
    static string? StringOrNull(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    public static async Task<Result> OrderAsync(string plan, string machineId, string pcName, string organisation, string name, string email, string currency, CancellationToken ct)
    {
        // product and agree are set here, not by the caller, and agree is always sent as true.
        var resp = await Http.PostAsJsonAsync(Site + "/api/quick-order", new { product = "obrenix", plan, machineId, pcName, organisation, name, email, currency, agree = true }, ct);
        return await ReadAsync(resp, ct);
    }
    public static async Task<Result> StatusAsync(string statusUrl, CancellationToken ct) => await ReadAsync(await Http.GetAsync(statusUrl, ct), ct);
    static async Task<Result> ReadAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // A body that is not JSON gives a failed Result carrying the status code and reason, even
        // for a 2xx reply.
        var body = await resp.Content.ReadAsStringAsync(ct); JsonElement root; try { root = JsonDocument.Parse(body).RootElement; } catch (JsonException) { return new Result(false, new() { $"obrenix.example answered {(int)resp.StatusCode} {resp.ReasonPhrase}." }); }
        // Empty or null entries in "errors" are dropped, so a reply whose errors are all empty
        // gives a failure with an empty list.
        if (!resp.IsSuccessStatusCode) { var errs = root.TryGetProperty("errors", out var e) && e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : new List<string> { $"obrenix.example answered {(int)resp.StatusCode} {resp.ReasonPhrase}." }; return new Result(false, errs); }
        return new Result(true, new(), StringOrNull(root, "status"), StringOrNull(root, "key"), StringOrNull(root, "expires"), StringOrNull(root, "checkoutUrl"), StringOrNull(root, "orderUrl"), StringOrNull(root, "statusUrl"), StringOrNull(root, "amountText"), StringOrNull(root, "message"));
    }
}
