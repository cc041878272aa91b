/*
 * Drives the real obrenix-mcp through McpServer, end to end. It covers the JSON-RPC handshake and
 * tool list, the command-line switches, and a compress, list, verify and extract round trip. It
 * also covers background jobs, the loopback status socket and registration in the client config
 * files. The last test shows what the server reports when the FIFO server's premium check refuses.
 * Each test works in its own temporary HOME, and the class joins the servers collection because
 * FIFO tests bind fixed ports.
 */
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Obrenix.Tray;

namespace Obrenix.Tests;

[Collection("servers")]
public class McpTests
{
    /// <summary>
    /// Tool arguments such as inputs take arrays of paths, so plain strings are wrapped as a
    /// JsonArray of string nodes.
    /// </summary>
    static JsonArray Strings(params string[] items) => new(items.Select(i => (JsonNode)i).ToArray());

    [Fact]
    public void ProtocolAndCommandLine()
    {
        using var mcp = new McpServer();
        // The handshake must name the server obrenix and advertise a tools capability.
        var init = mcp.Call("initialize", new JsonObject { ["protocolVersion"] = "2025-06-18", ["clientInfo"] = new JsonObject { ["name"] = "test" } })["result"]!;
        Assert.Equal("obrenix", (string?)init["serverInfo"]!["name"]);
        Assert.NotNull(init["capabilities"]!["tools"]);
        var tools = mcp.Call("tools/list")["result"]!["tools"]!.AsArray();
        Assert.Contains(tools, t => (string?)t!["name"] == "obrenix_compress");
        // An unknown method gets the JSON-RPC method-not-found code.
        Assert.Equal(-32601, (int)mcp.Call("no/such")["error"]!["code"]!);

        // --tools prints the same tools as tools/list, as a JSON array, and exits 0. --version
        // prints only a three-part number.
        var (code, list) = McpServer.Run(mcp.Home, "--tools");
        Assert.Equal(0, code);
        Assert.Equal(tools.Count, JsonNode.Parse(list)!.AsArray().Count);
        Assert.Matches(@"^\d+\.\d+\.\d+\s*$", McpServer.Run(mcp.Home, "--version").Output);
    }

    [Fact]
    public void CompressListVerifyExtractGiveTheSameBytes()
    {
        using var mcp = new McpServer();
        var dir = Built.TempDir();
        var source = Path.Combine(dir, "docs");
        Directory.CreateDirectory(Path.Combine(source, "maps"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "first file");
        // The file holds 100000 bytes of i*7 truncated to a byte, which is a repeating pattern the
        // extracted copy must match byte for byte.
        File.WriteAllBytes(Path.Combine(source, "maps", "b.umap"), Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray());
        var archive = Path.Combine(dir, "docs.obrenix");

        // The progressToken in _meta asks for notifications/progress messages. Call stores them in
        // Notifications while it waits for the answer, so they can be filtered by token
        // afterwards.
        var (error, text) = mcp.Tool("obrenix_compress", new JsonObject { ["archive"] = archive, ["inputs"] = Strings(source) },
            new JsonObject { ["progressToken"] = "p1" });
        Assert.False(error, text);
        var progress = mcp.Notifications.Where(n => (string?)n["method"] == "notifications/progress" && (string?)n["params"]!["progressToken"] == "p1").ToList();
        // At least one progress message must reach 100.0%.
        Assert.Contains(progress, n => ((string)n["params"]!["message"]!).Contains("100.0%"));

        (error, text) = mcp.Tool("obrenix_list", new JsonObject { ["archive"] = archive });
        Assert.Contains("docs/a.txt", text);
        Assert.Contains("docs/maps/b.umap", text);
        (error, text) = mcp.Tool("obrenix_list", new JsonObject { ["archive"] = archive, ["match"] = "*.umap" });
        Assert.DoesNotContain("a.txt", text);
        Assert.Contains("docs/maps/b.umap", text);
        (error, text) = mcp.Tool("obrenix_verify", new JsonObject { ["archive"] = archive });
        Assert.False(error, text);

        var output = Path.Combine(dir, "out");
        (error, text) = mcp.Tool("obrenix_extract", new JsonObject { ["archive"] = archive, ["out_dir"] = output });
        Assert.False(error, text);
        // Entries come out under docs because the input was the folder itself.
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "maps", "b.umap")), File.ReadAllBytes(Path.Combine(output, "docs", "maps", "b.umap")));
        Assert.Equal("first file", File.ReadAllText(Path.Combine(output, "docs", "a.txt")));
        (error, text) = mcp.Tool("obrenix_extract", new JsonObject { ["archive"] = archive, ["out_dir"] = output });
        Assert.True(error);

        // A missing required argument is a JSON-RPC error, not a tool result with isError, and its
        // message names the argument in quotes.
        var missing = mcp.Call("tools/call", new JsonObject { ["name"] = "obrenix_compress", ["arguments"] = new JsonObject { ["archive"] = archive } });
        Assert.Contains("'inputs'", (string)missing["error"]!["message"]!);
    }

    [Fact]
    public void EngineBesideTheServersFolderIsFound()
    {
        // The engine's files go at the top of a new folder and the server's files into its mcp
        // subfolder. The copy starts without OBRENIX_PATH, so obrenix_version succeeds only if the
        // server finds the engine in the parent of its own folder.
        var parent = Built.TempDir();
        Directory.CreateDirectory(Path.Combine(parent, "mcp"));
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Built.ObrenixStub)!))
            File.Copy(file, Path.Combine(parent, Path.GetFileName(file)));
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Built.Mcp)!))
            File.Copy(file, Path.Combine(parent, "mcp", Path.GetFileName(file)));
        using var mcp = new McpServer(Path.Combine(parent, "mcp", "obrenix-mcp"));
        var (error, text) = mcp.Tool("obrenix_version", new JsonObject());
        Assert.False(error, text);
    }

    [Fact]
    public void GatedToolAnswersTheRefusal()
    {
        using var mcp = new McpServer();
        // With no premium key, obrenix_peers returns a tool error carrying the refusal text.
        var (error, text) = mcp.Tool("obrenix_peers", new JsonObject());
        Assert.True(error);
        Assert.Contains("premium key is needed", text);
    }

    [Fact]
    public void LongCompressCarriesOnInTheBackground()
    {
        using var mcp = new McpServer();
        var dir = Built.TempDir();
        var source = Path.Combine(dir, "big");
        Directory.CreateDirectory(source);
        // Six files of 24 << 20 = 25,165,824 random bytes each, 144 MiB in all. Random data does
        // not compress, so level 9 keeps the job running well past the call.
        for (var i = 0; i < 6; i++) File.WriteAllBytes(Path.Combine(source, $"r{i}.bin"), RandomNumberGenerator.GetBytes(24 << 20));
        try
        {
            // wait_seconds 0 makes the call return at once with STILL RUNNING while the job goes
            // on.
            var (error, text) = mcp.Tool("obrenix_compress", new JsonObject { ["archive"] = Path.Combine(dir, "big.obrenix"), ["inputs"] = Strings(source), ["level"] = 9, ["wait_seconds"] = 0 });
            Assert.False(error);
            Assert.StartsWith("STILL RUNNING", text);
            (_, text) = mcp.Tool("obrenix_activity", new JsonObject());
            // With no FIFO server started, obrenix_activity says so but still lists the server's
            // own job 1.
            Assert.Contains("FIFO Server is not running", text);
            Assert.Contains("job 1: compress to", text);
            Assert.Contains("RUNNING", text);
            // Polls up to 120 times at 500 ms, about a minute, until the job shows FINISHED.
            for (var i = 0; i < 120 && !text.Contains("FINISHED"); i++)
            {
                Thread.Sleep(500);
                (_, text) = mcp.Tool("obrenix_activity", new JsonObject());
            }
            Assert.Contains("FINISHED", text);
            Assert.Contains("wrote", text);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void StatusSocketFollowsTheCalls()
    {
        using var mcp = new McpServer();
        // The status later reports calls as 1 after initialize plus one tool call, so initialize
        // is not counted.
        mcp.Call("initialize");
        mcp.Tool("obrenix_version", new JsonObject());
        // Probes ports 48619 to 48628 and 48640 to 48659. A closed port throws SocketException and
        // is skipped.
        foreach (var port in Enumerable.Range(48619, 10).Concat(Enumerable.Range(48640, 20)))
        {
            JsonNode? status;
            try
            {
                using var tcp = new TcpClient("127.0.0.1", port);
                var stream = tcp.GetStream();
                // One "status" line brings back one line of JSON.
                stream.Write("status\n"u8);
                status = JsonNode.Parse(new StreamReader(stream).ReadLine()!);
            }
            catch (SocketException) { continue; }
            // Other servers may answer on these ports, so only the reply whose pid is this process
            // counts.
            if ((int)status!["pid"]! != mcp.Process.Id) continue;
            Assert.Equal(1, (int)status["calls"]!);
            Assert.Equal("obrenix_version", (string?)status["last_tool"]);
            return;
        }
        Assert.Fail("no status socket answered for this server");
    }

    [Fact]
    public void RegisterUnregisterAndInstallForUser()
    {
        var home = Built.TempDir();
        var desktop = Path.Combine(home, ".config", "Claude", "claude_desktop_config.json");
        var code = Path.Combine(home, ".claude.json");
        // Reads the obrenix entry under mcpServers from a config file. After unregistering, the
        // entry is null.
        JsonNode? Server(string file) => JsonNode.Parse(File.ReadAllText(file))!["mcpServers"]!["obrenix"];

        // --register points both config files at the built server binary.
        Assert.Equal(0, McpServer.Run(home, "--register").Code);
        Assert.Equal(Built.Mcp, (string?)Server(desktop)!["command"]);
        Assert.Equal(Built.Mcp, (string?)Server(code)!["command"]);

        Assert.Equal(0, McpServer.Run(home, "--unregister").Code);
        Assert.Null(Server(desktop));
        Assert.Null(Server(code));

        // --install-user copies the server under .config/OBRENIX/mcp in the home and repoints both
        // entries at that copy.
        Assert.Equal(0, McpServer.Run(home, "--install-user").Code);
        var installed = Path.Combine(home, ".config", "OBRENIX", "mcp", "obrenix-mcp");
        Assert.True(File.Exists(installed));
        Assert.Equal(installed, (string?)Server(desktop)!["command"]);
        Assert.Equal(installed, (string?)Server(code)!["command"]);
    }

    [Fact]
    public void RefusedPremiumCheckTurnsTheQueueOff()
    {
        // The FIFO server is given the program at Built.ObrenixStub as its engine. WaitStatus
        // polls until premium.allowed turns false.
        using var server = new FifoServer(obrenixExe: Built.ObrenixStub);
        var status = FifoServer.WaitStatus(s => !(bool)s["premium"]!["allowed"]!);
        Assert.False((bool)status["premium"]!["allowed"]!);
        Assert.False((bool)status["server"]!["queueEnabled"]!);
        // A new queue client's welcome reports queue false, with the refusal as its reason.
        using var client = new QueueClient();
        Assert.False((bool)client.Welcome["queue"]!);
        Assert.Contains("premium key is needed", (string?)client.Welcome["reason"]);
        using (var tray = new FifoClient())
        {
            tray.Start();
            // Waits past the startup "not running" problem, then expects the tray's trial-ended
            // text.
            Assert.Equal("Trial ended: jobs are not queued", TrayTests.WaitSnapshot(tray, s => s.Problem != null && !s.Problem.Contains("not running")).Problem);
        }

        using var mcp = new McpServer();
        var (_, text) = mcp.Tool("obrenix_activity", new JsonObject());
        // The MCP server's activity report also says jobs are not queued.
        Assert.Contains("Jobs are not being queued: The free trial", text);

        // The audit file is named by the current UTC year and month. It is polled up to 50 times
        // at 100 ms, because the queue-off event may land after the status changes.
        var audit = Path.Combine(server.Data, $"audit-{DateTime.UtcNow:yyyy-MM}.jsonl");
        for (var i = 0; i < 50 && !(File.Exists(audit) && File.ReadAllText(audit).Contains("\"queue-off\"")); i++) Thread.Sleep(100);
        Assert.Contains("\"queue-off\"", File.ReadAllText(audit));
    }
}
