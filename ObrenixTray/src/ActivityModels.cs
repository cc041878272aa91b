/*
 * Turns the FIFO Server's JSON status into snapshots the tray window can draw. Start launches a
 * background loop that fetches /api/status each second and stores the parsed object in a volatile
 * field, or null when a fetch or parse fails. Snapshot reads that field once and builds rows from
 * it: running jobs first, then queued jobs, then processes with no job. When no status is held, it
 * falls back to finding local processes by name, at most once every two seconds, and reports a
 * problem string instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Obrenix.Tray;

/// <summary>
/// What one job looks like in the window and the taskbar.
/// Every job gets its own row, even when two jobs look the same.
/// </summary>
internal sealed record OpView(
    string Verb, string Phase, string Target,
    ulong Done, ulong Total, double BytesPerSecond, TimeSpan Elapsed,
    int Place = 0, string WaitingFor = "")
{
    /// <summary>This job has not started yet, and Place is where it lines up
    /// behind the jobs ahead of it.</summary>
    public bool Queued => Place > 0;

    /// <summary>
    /// A Total of zero gives 0 rather than dividing by zero; the clamp caps overshoot, so Done 150
    /// of Total 100 reads as 1.
    /// </summary>
    public double Fraction => Total == 0
        ? 0
        : Math.Clamp(Done / (double)Total, 0, 1);
}

/// <param name="App">obrenix, obrenix-gui, obrenix-copy, obrenix-netsvc or obrenix-mcp.</param>
internal sealed record ActivityRow(string App, int Pid, OpView? Op);

/// <param name="Problem">
/// Null while the FIFO Server spoke. Otherwise it names the one thing keeping
/// the window from saying what it normally says.
/// </param>
internal sealed record ActivitySnapshot(
    int ProcessCount,
    int ActiveCount,
    int QueuedCount,
    double OverallFraction,
    IReadOnlyList<ActivityRow> Rows,
    string? Problem)
{
    public static readonly ActivitySnapshot Empty = new(0, 0, 0, 0, Array.Empty<ActivityRow>(), null);
}

/// <summary>
/// Polls the FIFO Server's <c>/api/status</c> once a second.
/// </summary>
internal sealed class FifoClient : IDisposable
{
    public const string PageUrl = "http://127.0.0.1:48631/";

    private static readonly string[] ProcessNames = ["obrenix", "obrenix-gui", "obrenix-copy", "obrenix-netsvc", "obrenix-mcp"];

    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop;
    /// <summary>
    /// Volatile so Snapshot, called from another thread, sees the latest object the poll loop
    /// wrote; null means no fetch has succeeded yet or the last one failed.
    /// </summary>
    private volatile JsonObject? _status;
    private List<(string App, int Pid)> _processes;
    /// <summary>
    /// Null until the first scan, so the first Snapshot without a status scans at once.
    /// </summary>
    private long? _lastProcessScan;

    public FifoClient()
    {
        // The proxy is off so the loopback request goes straight to the server; the two-second
        // timeout surfaces as TaskCanceledException, which Poll treats like any other failed
        // fetch.
        _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) };
        _stop = new CancellationTokenSource();
        _processes = [];
    }

    /// <summary>
    /// Poll returns at its first await, and the loop keeps running until Dispose cancels _stop.
    /// </summary>
    public void Start() => Poll(_stop.Token);

    public void Dispose()
    {
        // Cancelling first ends a pending request or delay, so the loop stops.
        _stop.Cancel();
        _http.Dispose();
    }

    private async Task Poll(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var body = await _http.GetStringAsync(PageUrl + "api/status", stop);
                // A body that parses to anything but a JSON object also leaves null, the same as a
                // failed fetch.
                _status = JsonNode.Parse(body) as JsonObject;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                _status = null;
            }
            // Cancellation during the delay ends the loop here; cancellation during the fetch is
            // caught above and the while check then exits.
            try { await Task.Delay(1000, stop); }
            catch (TaskCanceledException) { break; }
        }
    }

    public ActivitySnapshot Snapshot()
    {
        var root = _status;
        if (root is null)
        {
            // TickCount64 counts milliseconds, so calls less than 2000 ms after the last scan
            // reuse the cached list.
            if (_lastProcessScan is not long last || Environment.TickCount64 - last >= 2000)
            {
                _lastProcessScan = Environment.TickCount64;
                _processes = ScanProcesses();
            }
            var rows = _processes
                .OrderBy(p => p.App, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Pid)
                .Select(p => new ActivityRow(p.App, p.Pid, null)).ToList();
            return new ActivitySnapshot(
                _processes.Count, 0, 0, 0, rows,
                "OBRENIX FIFO Server not running: jobs are not queued");
        }

        var list = new List<ActivityRow>();
        var busyPids = new HashSet<int>();
        ulong doneBytes = 0, totalBytes = 0;
        // A missing or non-array "running" value is treated as an empty array.
        foreach (var job in root["running"] as JsonArray ?? [])
        {
            if (job is not JsonObject o) continue;
            var done = U(o, "done");
            var total = U(o, "total");
            list.Add(new ActivityRow(Str(o, "app"), (int)U(o, "pid"),
                new OpView(Str(o, "verb"), Str(o, "phase"), Str(o, "target"),
                    done, total, D(o, "rate"), TimeSpan.FromSeconds(D(o, "runSeconds")))));
            // Recording busy pids keeps these processes from getting a second, idle row below.
            busyPids.Add((int)U(o, "pid"));
            // Sum each job's own progress toward its own total, never past a
            // job's own 100%.
            doneBytes += Math.Min(done, total);
            totalBytes += total;
        }
        int active = list.Count;

        foreach (var job in root["queued"] as JsonArray ?? [])
        {
            if (job is not JsonObject o) continue;
            // A queued job has no Done or Total yet.
            list.Add(new ActivityRow(Str(o, "app"), (int)U(o, "pid"),
                new OpView(Str(o, "verb"), "", Str(o, "target"),
                    0, 0, 0, TimeSpan.FromSeconds(D(o, "waitedSeconds")),
                    Math.Max(1, (int)U(o, "place")), Str(o, "waitingFor"))));
            busyPids.Add((int)U(o, "pid"));
        }
        // Before the queued loop the list held only running rows, so the difference is the queued
        // count.
        int queued = list.Count - active;

        // ProcessCount counts every reported process, including those that also have job rows.
        var processes = (root["processes"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(p => (App: Str(p, "app"), Pid: (int)U(p, "pid")))
            .ToList();
        foreach (var p in processes
                     .Where(p => !busyPids.Contains(p.Pid))
                     .OrderBy(p => p.App, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Pid))
        {
            list.Add(new ActivityRow(p.App, p.Pid, null));
        }

        // Only an explicit false sets the problem; a missing premium or allowed key leaves it
        // null.
        var problem = root["premium"]?["allowed"]?.GetValue<bool>() == false
            ? "Trial ended: jobs are not queued"
            : null;

        // Two jobs at 50 of 100 and 300 of 200 give (50 + 200) / 300, about 0.83.
        double fraction = totalBytes == 0 ? 0 : doneBytes / (double)totalBytes;
        return new ActivitySnapshot(processes.Count,
                                    active, queued, fraction, list, problem);
    }

    private static string Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";

    /// <summary>
    /// Missing, non-numeric, negative and NaN values all become 0; fractions are truncated, so 12.9
    /// becomes 12.
    /// </summary>
    private static ulong U(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<double>(out var n) && n > 0 ? (ulong)n : 0;

    private static double D(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<double>(out var n) ? n : 0;

    private static List<(string App, int Pid)> ScanProcesses()
    {
        var result = new List<(string, int)>();
        foreach (var name in ProcessNames)
        {
            Process[] procs;
            // A lookup that throws InvalidOperationException skips only that name.
            try { procs = Process.GetProcessesByName(name); }
            catch (InvalidOperationException) { continue; }
            foreach (var p in procs)
            {
                result.Add((name, p.Id));
                // Each Process is disposed once its Id has been read.
                p.Dispose();
            }
        }
        return result;
    }
}
