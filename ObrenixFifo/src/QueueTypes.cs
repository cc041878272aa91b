/*
 * Defines a job's lifecycle states and the record kept for one client request: its identity, the
 * resources it needs, and its progress and rate figures.
 */
namespace Obrenix.Fifo;

enum JobState
{
    Waiting,
    Running,
    CompletedUnseen,
}

sealed class Job
{
    public required long Id;
    public required ClientSession Client;
    public required long ClientOpId;
    public required string Verb;
    public required string Target;
    public bool Cpu, Net, Managed;
    public List<Device> Devices = [];
    public JobState State = JobState.Waiting;
    public string Phase = "";
    public DateTime? Started;
    public ulong Done, Total;
    public bool Promoted;
    public string? CancelRequestedBy;
    public int Place;
    public double Rate; public ulong RateDone;
    public DateTime Requested = DateTime.UtcNow;
    public string WaitingFor = "";
    public long RateTick = Environment.TickCount64;

    /// <summary>Resource keys this job holds while running.</summary>
    public IEnumerable<string> Keys
    {
        get
        {
            if (Cpu) yield return "cpu";
            if (Net) yield return "net";
            foreach (var d in Devices) yield return d.Key;
        }
    }

    /// <summary>
    /// Two jobs conflict if any resource key matches. For example, two jobs that both set Net share
    /// "net".
    /// </summary>
    public bool Shares(Job other) => Keys.Intersect(other.Keys).Any();
    /// <summary>
    /// Verb "copy", Target "X" and App "obrenix" give "copy X (obrenix)", or "copy X (obrenix 42)"
    /// when Pid is 42.
    /// </summary>
    public string Describe() => $"{Verb} {Target} ({Client.App}{(Client.Pid != 0 ? $" {Client.Pid}" : "")})";
}
