/*
 * Finds the solution's built programs and wraps the FIFO server process and its job socket for the
 * tests. Built walks up from the test assembly's folder to the solution file and reuses the same
 * build configuration in every path. FifoServer starts obrenix-fifo on a data folder and blocks
 * until its HTTP status answers. QueueClient connects to the job socket and completes the hello
 * handshake in its constructor. All of these use fixed loopback ports, which is why the servers
 * collection turns parallel runs off.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Obrenix.Tests;

/// <summary>Tests that start servers on the fixed loopback ports run one at a time.</summary>
[CollectionDefinition("servers", DisableParallelization = true)]
public sealed class ServersCollection { }

/// <summary>The built programs of the solution, found beside this test assembly's own build.</summary>
static class Built
{
    /// <summary>
    /// For a base directory of /x/bin/Debug/net10.0/, trimming the slash and taking the parent
    /// gives /x/bin/Debug, so Config becomes Debug.
    /// </summary>
    static readonly string Config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);

    public static string Root
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Obrenix.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
            return dir;
        }
    }

    /// <summary>
    /// Assumes each project builds to bin/&lt;Config&gt;/net10.0 inside its own folder.
    /// </summary>
    public static string Program(string folder, string name) =>
        Path.Combine(Root, folder, "bin", Config, "net10.0", name);

    public static string Fifo => Program("ObrenixFifo", "obrenix-fifo");
    public static string Mcp => Program("ObrenixMcp", "obrenix-mcp");
    public static string ObrenixStub => Path.Combine(Root, "stubs", "obrenix", "bin", Config, "net10.0", "obrenix");
    public static string ClaudeStubFolder => Path.Combine(Root, "stubs", "claude", "bin", Config, "net10.0");

    public static string TempDir()
    {
        // Eight hex characters of a GUID keep folders from separate runs apart. Nothing here
        // deletes them.
        var dir = Path.Combine(Path.GetTempPath(), "obrenix-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The real obrenix-fifo process on a data folder, stopped on Dispose.</summary>
sealed class FifoServer : IDisposable
{
    /// <summary>
    /// The HTTP status API sits on loopback port 48631. UseProxy false keeps requests away from any
    /// configured proxy.
    /// </summary>
    public static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:48631/") };
    readonly Process _process;
    public readonly string Data;

    public FifoServer(string? data = null, string? obrenixExe = null)
    {
        Data = data ?? Built.TempDir();
        var info = new ProcessStartInfo(Built.Fifo) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("--data");
        info.ArgumentList.Add(Data);
        // OBRENIX_EXE is set to an empty string when no engine is given.
        info.Environment["OBRENIX_EXE"] = obrenixExe ?? "";
        _process = Process.Start(info)!;
        // Output and error lines are read and discarded so the child never stalls on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Up to 200 tries, 100 ms apart (about 20 seconds), until api/status answers.
        for (var i = 0; i < 200; i++)
        {
            try { Http.GetStringAsync("api/status").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("obrenix-fifo did not start");
    }

    public static JsonObject Status() => (JsonObject)JsonNode.Parse(Http.GetStringAsync("api/status").GetAwaiter().GetResult())!;

    /// <summary>
    /// Returns the first status that satisfies until, or the 101st status regardless, so callers
    /// must check the result again.
    /// </summary>
    public static JsonObject WaitStatus(Func<JsonObject, bool> until)
    {
        for (var i = 0; ; i++)
        {
            var s = Status();
            if (until(s) || i == 100) return s;
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Stopped the way a service manager stops it, so the audit log is flushed.
        Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
        // If SIGTERM does not stop the process within 10 seconds, the whole tree is killed.
        if (!_process.WaitForExit(10000)) _process.Kill(true);
        _process.Dispose();
    }
}

/// <summary>A client of the FIFO server's job socket, speaking newline-delimited JSON.</summary>
sealed class QueueClient : IDisposable
{
    /// <summary>
    /// The job socket is port 48629. The connection is made in the field initializer, so
    /// construction throws if nothing listens there.
    /// </summary>
    readonly TcpClient _tcp = new("127.0.0.1", 48629);
    readonly StreamReader _in;
    readonly StreamWriter _out;

    public QueueClient(string app = "obrenix", int pid = 123)
    {
        _in = new StreamReader(_tcp.GetStream(), Encoding.UTF8);
        // Writes UTF-8 without a BOM, ends lines with \n, and flushes after each message so it
        // goes out at once.
        _out = new StreamWriter(_tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        _tcp.ReceiveTimeout = 10000;
        // Sends hello with queue 1 and keeps the server's first reply as Welcome.
        Send(new JsonObject { ["type"] = "hello", ["app"] = app, ["pid"] = pid, ["queue"] = 1 });
        Welcome = Read();
    }

    public JsonObject Welcome { get; }

    public void Send(JsonObject message) => _out.WriteLine(message.ToJsonString());

    public JsonObject Read() => (JsonObject)JsonNode.Parse(_in.ReadLine() ?? throw new EndOfStreamException())!;

    /// <summary>
    /// Shorthand for a Compressing request with no devices, which waits for the reply.
    /// </summary>
    public JsonObject Request(long id, string target) => Request(id, "Compressing", target, [])!;

    /// <summary>Asks for a job; the answer (go or queued) is read unless the job says it is already running.</summary>
    public JsonObject? Request(long id, string verb, string target, string[] devices, bool cpu = true, bool running = false)
    {
        Send(new JsonObject { ["type"] = "request", ["id"] = id, ["verb"] = verb, ["target"] = target, ["cpu"] = cpu, ["running"] = running,
            ["devices"] = new JsonArray(devices.Select(d => (JsonNode)new JsonObject { ["key"] = d, ["label"] = d }).ToArray()) });
        // A job marked running gets no reply, so reading here would block until the 10-second
        // receive timeout.
        return running ? null : Read();
    }

    /// <summary>
    /// Reports the job done, with result ok unless another is given.
    /// </summary>
    public void End(long id, string result = "ok") => Send(new JsonObject { ["type"] = "end", ["id"] = id, ["result"] = result });

    public void Dispose() => _tcp.Dispose();
}
