using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Obrenix.Tests;

/// <summary>The real obrenix-mcp process with OBRENIX_PATH at the engine's stand-in and HOME at a
/// temporary folder, spoken to in JSON-RPC over stdin and stdout.</summary>
sealed class McpServer : IDisposable
{
    public readonly Process Process;
    public readonly string Home = Built.TempDir();
    readonly BlockingCollection<JsonObject> _messages = new();
    public readonly List<JsonObject> Notifications = new();
    int _nextId;

    /// <summary>With a copy of the server, that copy runs without OBRENIX_PATH.</summary>
    public McpServer(string? copy = null)
    {
        var info = Info(Home);
        if (copy != null) { info.FileName = copy; info.Environment.Remove("OBRENIX_PATH"); }
        Process = Process.Start(info)!;
        new Thread(() =>
        {
            while (Process.StandardOutput.ReadLine() is { } line)
                _messages.Add((JsonObject)JsonNode.Parse(line)!);
            _messages.CompleteAdding();
        }) { IsBackground = true }.Start();
    }

    public static ProcessStartInfo Info(string home, params string[] args)
    {
        var info = new ProcessStartInfo(Built.Mcp, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["OBRENIX_PATH"] = Built.ObrenixStub;
        info.Environment["HOME"] = home;
        info.Environment.Remove("XDG_CONFIG_HOME");
        info.Environment["PATH"] = Built.ClaudeStubFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return info;
    }

    /// <summary>Runs obrenix-mcp with command-line arguments and returns its exit code and output.</summary>
    public static (int Code, string Output) Run(string home, params string[] args)
    {
        using var p = Process.Start(Info(home, args))!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public void Send(JsonObject message) => Process.StandardInput.WriteLine(message.ToJsonString());

    /// <summary>Sends a request and waits for its answer; notifications that come first are kept.</summary>
    public JsonObject Call(string method, JsonObject? parameters = null)
    {
        var id = ++_nextId;
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() });
        while (_messages.TryTake(out var message, TimeSpan.FromSeconds(60)))
        {
            if (message["id"] is { } got && (int)got == id) return message;
            lock (Notifications) Notifications.Add(message);
        }
        throw new TimeoutException(method + " got no answer");
    }

    /// <summary>A tools/call: whether it was an error, and its text.</summary>
    public (bool IsError, string Text) Tool(string name, JsonObject arguments, JsonObject? meta = null)
    {
        var parameters = new JsonObject { ["name"] = name, ["arguments"] = arguments };
        if (meta != null) parameters["_meta"] = meta;
        var result = Call("tools/call", parameters)["result"]!;
        return ((bool)result["isError"]!, (string)result["content"]![0]!["text"]!);
    }

    public void Dispose()
    {
        try { Process.Kill(true); } catch (InvalidOperationException) { }
        Process.Dispose();
    }
}
