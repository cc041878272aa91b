/*
 * Records audit events as JSON lines in one file per UTC month, and reads them back. Write stamps
 * each event and queues its serialized line on an unbounded channel, so callers never wait on
 * disk. One background task, started by the constructor, takes up to 1000 queued lines at a time,
 * groups them by month file and appends each group in a single call. Months, History and
 * RecentFinished read the files back through Read, which skips unreadable files and lines that
 * fail to parse. Dispose completes the channel and gives the writer up to five seconds to drain.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Obrenix.Fifo;

/// <summary>Per-month NDJSON audit log with a batching background writer. Never blocks the scheduler;
/// log write failures are swallowed (with one warning) because auditing is advisory.</summary>
sealed class AuditLog : IDisposable
{
    /// <summary>
    /// Encoding passed with false so no byte-order mark is written into the log files.
    /// </summary>
    static readonly UTF8Encoding NoBom = new(false);
    readonly ILogger<AuditLog> _log;
    /// <summary>
    /// WriteLoop is the only reader. On an unbounded channel TryWrite fails only after Dispose has
    /// completed the writer, so events written after Dispose are dropped.
    /// </summary>
    readonly Channel<(DateTime Utc, string Line)> _pending = Channel.CreateUnbounded<(DateTime, string)>(
        new UnboundedChannelOptions { SingleReader = true });
    readonly Task _writer;
    bool _warned;

    public AuditLog(ServerOptions options, ILogger<AuditLog> log)
    {
        Folder = options.DataFolder;
        _log = log;
        // A failure here is only warned about; later appends then fail too and are swallowed by
        // WriteLoop.
        try { Directory.CreateDirectory(Folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Warn(ex); }
        _writer = Task.Run(WriteLoop);
    }

    public string Folder { get; }

    /// <summary>
    /// The month comes from the UTC timestamp, so an event just after UTC midnight on the first of
    /// a month goes into the new month's file even if local time is still in the previous month.
    /// </summary>
    string FileFor(DateTime utc) => Path.Combine(Folder, $"audit-{utc:yyyy-MM}.jsonl");

    public void Write(string evt, JsonObject data)
    {
        var utc = DateTime.UtcNow;
        var obj = new JsonObject { ["time"] = utc.ToString("o"), ["event"] = evt };
        // Keys in data are assigned after "time" and "event", so a key with either name replaces
        // it. Each value is cloned because a JsonNode can have only one parent and data still owns
        // the originals.
        foreach (var (k, v) in data) obj[k] = v?.DeepClone();
        // The timestamp captured here, not the flush time, decides which month file the line lands
        // in.
        _pending.Writer.TryWrite((utc, obj.ToJsonString()));
    }

    async Task WriteLoop()
    {
        var batch = new List<(DateTime Utc, string Line)>();
        // Ends only once the channel is completed and every queued line has been read.
        while (await _pending.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            batch.Clear();
            while (batch.Count < 1000 && _pending.Reader.TryRead(out var line)) batch.Add(line);
            // A batch that spans a month boundary is split, and each part is appended to its own
            // file.
            foreach (var month in batch.GroupBy(b => FileFor(b.Utc)))
            {
                try
                {
                    var text = new StringBuilder();
                    foreach (var (_, line) in month) text.Append(line).Append('\n');
                    // If this append fails, that group's lines are lost; the other months in the
                    // batch are still tried.
                    File.AppendAllText(month.Key, text.ToString(), NoBom);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Warn(ex); }
            }
        }
    }

    public void Dispose()
    {
        _pending.Writer.TryComplete();
        // Lines not yet written after five seconds are lost.
        _writer.Wait(TimeSpan.FromSeconds(5));
    }

    public List<string> Months()
    {
        try
        {
            // The month is the file name without the "audit-" prefix. Because the format is
            // yyyy-MM, a descending ordinal sort puts the newest month first.
            return Directory.EnumerateFiles(Folder, "audit-*.jsonl")
                .Select(f => Path.GetFileNameWithoutExtension(f)["audit-".Length..])
                .OrderByDescending(m => m, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Finished jobs from one month's log, newest first, filtered by a space-separated query.</summary>
    public List<JsonObject> History(string month, string query, int limit)
    {
        var path = Path.Combine(Folder, $"audit-{month}.jsonl");
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var matched = new List<JsonObject>();
        foreach (var e in Read(path))
        {
            // Only "finished" events are returned.
            if (JobQueue.Str(e, "event") != "finished") continue;
            if (words.Length > 0)
            {
                // The words are matched against the string values as they read, not the escaped JSON.
                var text = string.Join('\n', e.Select(p => p.Value is JsonValue v && v.TryGetValue<string>(out var s) ? s : ""));
                // Every word must appear (case-insensitive) somewhere in the joined values. For
                // example, the query "copy  disk" gives the words copy and disk, and both must
                // match.
                if (!words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
            }
            matched.Add(e);
        }
        // Lines are appended in time order, so reversing puts the newest first. The limit is
        // applied only after filtering.
        matched.Reverse();
        return matched.Take(limit).ToList();
    }

    public List<JsonObject> RecentFinished(int count)
    {
        var all = new List<JsonObject>();
        // Takes the two newest months and reverses them to oldest first, so the combined list
        // stays in time order.
        foreach (var month in Months().Take(2).Reverse())
            all.AddRange(Read(Path.Combine(Folder, $"audit-{month}.jsonl"))
                .Where(e => JobQueue.Str(e, "event") == "finished"));
        // Keeps the last count entries. With 7 entries and count 5 it skips 2, and with 3 entries
        // Math.Max stops the skip from going negative.
        return all.Skip(Math.Max(0, all.Count - count)).ToList();
    }

    IEnumerable<JsonObject> Read(string path)
    {
        List<string> lines;
        try
        {
            if (!File.Exists(path)) return [];
            // ReadWrite sharing lets the file be read while WriteLoop is appending to it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            lines = [];
            while (reader.ReadLine() is { } line) lines.Add(line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }

        var parsed = new List<JsonObject>(lines.Count);
        foreach (var line in lines)
        {
            try { if (JsonNode.Parse(line) is JsonObject o) parsed.Add(o); }
            catch (System.Text.Json.JsonException) { /* a torn or corrupt line: skip it */ }
        }
        return parsed;
    }

    void Warn(Exception ex)
    {
        // Only the first failure is logged; every later failure is silent.
        if (_warned) return;
        _warned = true;
        _log.LogError("OBRENIX FIFO Server cannot write its audit log in {Folder}: {Message}", Folder, ex.Message);
    }
}
