/*
 * Tracks each client's operations as jobs and moves them between a waiting list, a running list
 * and a capped list of finished rows. Managed requests may be held back, while progress reports
 * register jobs that are already running. Every public method takes one lock, changes the lists,
 * then calls Schedule. Schedule walks the waiting list in order and starts each job whose keys no
 * running job and no earlier waiting job holds. Finish takes a job out of every list and the
 * client's table, writes the result row to the audit log and keeps a copy for the status view.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obrenix.Fifo;

// The queue itself: waiting jobs, the running jobs, done jobs, and the rules
// for what may run with what. Guiding rule: correctness first, then queue order,
// then whatever can safely run at the same time runs at the same time.
internal sealed class JobQueue
{
    /// <summary>
    /// Number of finished rows kept in memory and loaded from the audit log at startup.
    /// </summary>
    private const int RecentKept = 50;
    /// <summary>
    /// Above this many open jobs a client's new operations are not tracked.
    /// </summary>
    private const int MaxJobsPerClient = 64;

    private readonly AuditLog _audit;
    private readonly object _lock = new();

    private readonly List<Job> _queued = new();
    private readonly List<Job> _running = new();
    /// <summary>
    /// Finish appends each new row here and drops the oldest first once RecentKept is exceeded.
    /// </summary>
    private readonly LinkedList<JsonObject> _recent = new();    // oldest first
    private long _nextId;

    public bool QueueEnabled { get; private set; } = true;

    public JobQueue(AuditLog audit)
    {
        _audit = audit;
        // Remember recently finished jobs across service restarts.
        foreach (var row in audit.RecentFinished(RecentKept))
            _recent.AddLast(row);
    }

    // Premium state switched: when it goes off, waiting and running jobs are cancelled.
    public void SetQueueEnabled(bool on)
    {
        // The cancelled jobs must be snapshotted with ToList, because CancelLocked removes them
        // from _queued while the loop runs.
        lock (_lock)
        {
            // Cancelling happens only on a switch from on to off, not when off is set again.
            var wasEnabled = QueueEnabled;
            QueueEnabled = on;
            if (wasEnabled && !on)
                foreach (var job in _queued.Concat(_running).ToList())
                    CancelLocked(job, "trial ended");
            // Once the queue is off, Schedule starts any job still waiting without checking its
            // keys.
            Schedule();
        }
    }

    // One operation of one custom client, sent as opId.
    public void Request(ClientSession client, JsonObject msg)
    {
        lock (_lock)
        {
            var opId = Num(msg, "id");
            var job = Find(client, opId);
            // A job already created by Progress is not managed, so it falls through and is turned
            // into a managed job.
            if (job != null && job.Managed) return;  // a duplicate of an op already registered
            if (job == null)
            {
                // At the cap the client is told to go at once and nothing is recorded, so later
                // messages for this opId find no job.
                if (client.Jobs.Count >= MaxJobsPerClient)
                {
                    client.Send(new JsonObject { ["type"] = "go", ["id"] = opId });
                    return;
                }
                job = new Job { Id = ++_nextId, Client = client, ClientOpId = opId,
                                Verb = Str(msg, "verb"), Target = Str(msg, "target") };
                client.Jobs[opId] = job;
            }
            job.Managed = true;
            job.Cpu = msg["cpu"]?.GetValueKind() == JsonValueKind.True;
            job.Net = msg["net"]?.GetValueKind() == JsonValueKind.True;
            job.Devices = (msg["devices"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>()
                .Select(d => new Device(Str(d, "key"), Str(d, "label")))
                .Where(d => d.Key.Length > 0).DistinctBy(d => d.Key).ToList();
            var running = msg["running"]?.GetValueKind() == JsonValueKind.True;
            // This prevents a repeated request for a running job from adding a second entry to
            // _running.
            _running.Remove(job);
            // The client either says it is already running or the queue is off; in both cases the
            // job skips the waiting list.
            if (running || !QueueEnabled)
            {
                job.State = JobState.Running;
                // This keeps the start time of a job that Progress already registered as running.
                job.Started ??= DateTime.UtcNow;
                _running.Add(job);
                _audit.Write(running ? "running" : "started", JobJson(job));
                // The client only gets a go when it is waiting for one, not when it reported
                // itself as running.
                if (!running) client.Send(new JsonObject { ["type"] = "go", ["id"] = opId });
            }
            else
            {
                job.State = JobState.Waiting;
                job.Requested = DateTime.UtcNow;
                job.Started = null;
                _queued.Add(job);
                _audit.Write("requested", JobJson(job));
            }
            Schedule();
        }
    }

    // Progress report from a client: registers jobs the client runs without
    // asking first.
    public void Progress(ClientSession client, JsonObject msg)
    {
        lock (_lock)
        {
            var opId = Num(msg, "id");
            var job = Find(client, opId);
            if (job == null)
            {
                // Past the cap the report is dropped without registering a job.
                if (client.Jobs.Count >= MaxJobsPerClient) return;
                var verb = Str(msg, "verb");
                job = new Job
                {
                    Id = ++_nextId, Client = client, ClientOpId = opId,
                    Verb = verb, Target = Str(msg, "target"),
                    Cpu = CpuVerbs.Contains(verb), State = JobState.Running,
                    Started = DateTime.UtcNow,
                };
                client.Jobs[opId] = job;
                _running.Add(job);
                _audit.Write("running", JobJson(job));
            }
            var phase = Str(msg, "phase");
            var done = UNum(msg, "done");
            var total = UNum(msg, "total");
            var now = Environment.TickCount64;
            // A new phase, or a count that went backwards, restarts the rate; this also keeps the
            // unsigned subtraction below from wrapping.
            if (phase != job.Phase || done < job.RateDone)
            {
                job.Phase = phase;
                job.Rate = 0;
                job.RateDone = done;
                job.RateTick = now;
            }
            else if (now - job.RateTick >= 500)
            {
                // Rate in units per second, with at least 500 ms between samples; for example,
                // 5000 more done in 500 ms gives 10000.
                var instant = (done - job.RateDone) * 1000.0 / (now - job.RateTick);
                // Smoothed 70/30 with the old value; for example, an old rate of 20000 and an
                // instant rate of 10000 give 17000.
                job.Rate = job.Rate == 0 ? instant : job.Rate * 0.7 + instant * 0.3;
                job.RateDone = done;
                job.RateTick = now;
            }
            job.Done = done;
            job.Total = total;
        }
    }

    // A job the client ran by itself is over.
    public void End(ClientSession client, JsonObject msg)
    {
        lock (_lock)
        {
            var job = Find(client, Num(msg, "id"));
            if (job == null) return;
            var result = Str(msg, "result");
            // A missing or empty result is recorded as failed.
            Finish(job, result is { Length: > 0 } ? result : "failed", Str(msg, "error"));
            Schedule();
        }
    }

    // A client disconnected: whatever is unfinished ended really.
    public void Disconnected(ClientSession client)
    {
        lock (_lock)
        {
            // ToList is needed because Finish removes each job from client.Jobs.
            foreach (var job in client.Jobs.Values.ToList())
                Finish(job, job.CancelRequestedBy != null ? "cancelled" : "ended",
                       "the program ended without reporting a result");
            Schedule();
        }
    }

    /// <summary>
    /// Moves a waiting job to the front of the queue; returns false when the id is not waiting.
    /// </summary>
    public bool Promote(long id, string by)
    {
        lock (_lock)
        {
            var job = _queued.FirstOrDefault(j => j.Id == id);
            if (job == null) return false;
            _queued.Remove(job);
            // Schedule may now start it at once if none of its keys are taken by a running job.
            _queued.Insert(0, job);
            job.Promoted = true;
            _audit.Write("promoted", JobJson(job, by));
            Schedule();
            return true;
        }
    }

    /// <summary>
    /// Looks up the job among waiting and running jobs and returns false when it is not found or
    /// cannot be cancelled.
    /// </summary>
    public bool Cancel(long id, string by)
    {
        lock (_lock)
        {
            var job = _queued.FirstOrDefault(j => j.Id == id)
                      ?? _running.FirstOrDefault(j => j.Id == id);
            if (job == null || !CancelLocked(job, by)) return false;
            Schedule();
            return true;
        }
    }

    private bool CancelLocked(Job job, string by)
    {
        // An unmanaged job can be cancelled only when its client has Queue set.
        if (!job.Managed && !job.Client.Queue) return false;
        job.CancelRequestedBy = by;
        _audit.Write("cancel", JobJson(job, by));
        job.Client.Send(new JsonObject { ["type"] = "cancel", ["id"] = job.ClientOpId });
        // A running job stays in _running until the client reports End or disconnects; Finish then
        // records it as cancelled unless the client reported ok.
        _queued.Remove(job);
        return true;
    }

    // Live data for the monitoring page.
    public JsonObject Status()
    {
        lock (_lock)
        {
            var running = new JsonArray(_running.OrderBy(j => j.Started).Select(j => View(j)).ToArray());
            var queued = new JsonArray(_queued.Select(j => View(j)).ToArray());
            // Newest first, at most 20, and cloned so that callers cannot change the stored rows.
            var recent = new JsonArray(_recent.Reverse().Take(20).Select(f => f.DeepClone()).ToArray());
            return new JsonObject
            {
                ["busy"] = _running.Count > 0 || _queued.Count > 0,
                ["runningCount"] = _running.Count, ["queuedCount"] = _queued.Count,
                ["running"] = running, ["queued"] = queued, ["recent"] = recent,
            };
        }
    }

    // --- Internals ---

    private Job? Find(ClientSession client, long opId) => client.Jobs.GetValueOrDefault(opId);

    private void Finish(Job job, string result, string? error)
    {
        _queued.Remove(job);
        _running.Remove(job);
        job.Client.Jobs.Remove(job.ClientOpId);
        // A cancel request turns any result except ok into cancelled.
        if (job.CancelRequestedBy != null && result != "ok") result = "cancelled";
        var end = DateTime.UtcNow;
        var row = JobJson(job);
        row["finished"] = end.ToString("o");
        row["waitSeconds"] = Math.Round(((job.Started ?? end) - job.Requested).TotalSeconds, 1);
        // A job that never started gets 0 and the neverStarted flag below.
        row["runSeconds"] = job.Started is { } s ? Math.Round((end - s).TotalSeconds, 1) : 0;
        row["bytes"] = job.Total;
        row["result"] = result;
        if (error is { Length: > 0 } && result != "ok") row["error"] = error;
        if (job.Started == null) row["neverStarted"] = true;
        _audit.Write("finished", row);
        _recent.AddLast((JsonObject)row.DeepClone());
        while (_recent.Count > RecentKept) _recent.RemoveFirst();
    }

    private void Schedule()
    {
        // Keys held by running jobs; keys of blocked waiting jobs are added as the loop goes.
        var taken = new HashSet<string>(_running.SelectMany(j => j.Keys));
        var waitingAhead = new List<Job>();
        var seen = 0;
        foreach (var job in _queued.ToList())
        {
            // For example, if running A holds d1 and B(d1), C(d2), D(d2) are waiting, B waits at
            // place 1, C starts, and D waits at place 2.
            if (!QueueEnabled || !job.Keys.Any(taken.Contains))
            {
                _queued.Remove(job);
                job.State = JobState.Running;
                job.Started = DateTime.UtcNow;
                job.Place = 0;
                _running.Add(job);
                taken.UnionWith(job.Keys);
                _audit.Write("started", JobJson(job));
                job.Client.Send(new JsonObject { ["type"] = "go", ["id"] = job.ClientOpId });
            }
            else
            {
                // The place counts only blocked jobs ahead, starting at 1.
                seen++;
                // The blocker reported is a running job first, then an earlier waiting job.
                var blocker = _running.FirstOrDefault(job.Shares)
                              ?? waitingAhead.FirstOrDefault(job.Shares);
                var desc = blocker?.Describe() ?? "";
                // A queued message goes out only when the place or the blocker text changes.
                if (job.Place != seen || job.WaitingFor != desc)
                {
                    job.Place = seen;
                    job.WaitingFor = desc;
                    job.Client.Send(new JsonObject
                        { ["type"] = "queued", ["id"] = job.ClientOpId, ["place"] = seen, ["waitingFor"] = desc });
                }
                // Reserving a blocked job's keys stops later jobs with the same keys from
                // overtaking it.
                taken.UnionWith(job.Keys);
                waitingAhead.Add(job);
            }
        }
    }

    private static JsonObject JobJson(Job j, string? by = null)
    {
        var o = new JsonObject
        {
            ["id"] = j.Id, ["verb"] = j.Verb, ["target"] = j.Target,
            ["app"] = j.Client.App, ["pid"] = j.Client.Pid, ["user"] = j.Client.User, ["version"] = j.Client.Version,
            ["cpu"] = j.Cpu, ["net"] = j.Net,
            ["devices"] = new JsonArray(j.Devices.Select(d => (JsonNode)d.Display).ToArray()),
            ["managed"] = j.Managed,
            ["promoted"] = j.Promoted, ["requested"] = j.Requested.ToString("o"),
        };
        if (j.Started is { } s) o["started"] = s.ToString("o");
        if (j.CancelRequestedBy != null) o["cancelledBy"] = j.CancelRequestedBy;
        if (by != null) o["by"] = by;
        return o;
    }

    private static JsonObject View(Job j)
    {
        var o = JobJson(j);
        var now = DateTime.UtcNow;
        var tickNow = Environment.TickCount64;
        o["state"] = j.State == JobState.Waiting ? "queued" : "running";
        o["phase"] = j.Phase;
        o["place"] = j.Place;
        o["waitingFor"] = j.WaitingFor;
        o["done"] = j.Done;
        o["total"] = j.Total;
        // The rate shows 0 once no update has arrived for more than three seconds.
        o["rate"] = tickNow - j.RateTick > 3000 ? 0 : Math.Round(j.Rate);
        o["waitedSeconds"] = Math.Round(((j.Started ?? now) - j.Requested).TotalSeconds, 1);
        o["runSeconds"] = j.Started is { } s ? Math.Round((now - s).TotalSeconds, 1) : 0;
        o["cancelling"] = j.CancelRequestedBy != null;
        // This is the same condition CancelLocked checks.
        o["cancellable"] = j.Managed || j.Client.Queue;
        return o;
    }

    /// <summary>
    /// Returns an empty string when the field is missing, not a JSON value, or not a string.
    /// </summary>
    internal static string Str(JsonObject o, string name)
    { var v = o[name] as JsonValue; return v != null && v.TryGetValue<string>(out var s) ? s ?? "" : ""; }

    /// <summary>
    /// Returns 0 when the field is missing or cannot be read as a long.
    /// </summary>
    internal static long Num(JsonObject o, string name)
    { var v = o[name] as JsonValue; return v != null && v.TryGetValue<long>(out var n) ? n : 0; }

    private static ulong UNum(JsonObject o, string name)
    { var v = o[name] as JsonValue; return v != null && v.TryGetValue<ulong>(out var n) ? n : 0; }

    /// <summary>
    /// A job first seen through Progress is marked as using the CPU when its verb is one of these.
    /// </summary>
    private static readonly string[] CpuVerbs = { "Compressing", "Adding to", "Extracting", "Verifying", "Receiving" };
}
