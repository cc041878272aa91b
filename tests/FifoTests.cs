using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Obrenix.Tests;

[Collection("servers")]
public class FifoTests
{
    [Fact]
    public void QueueGivesTurnsOverTcp()
    {
        using var server = new FifoServer();
        using var first = new QueueClient();
        Assert.True(first.Welcome["queue"]!.GetValue<bool>());
        Assert.Equal("go", (string?)first.Request(1, "/a")["type"]);

        using var second = new QueueClient("obrenix-gui", 456);
        var queued = second.Request(7, "/b");
        Assert.Equal("queued", (string?)queued["type"]);
        Assert.Equal(1, (int)queued["place"]!);
        Assert.Equal("Compressing /a (obrenix 123)", (string?)queued["waitingFor"]);

        first.End(1);
        var go = second.Read();
        Assert.Equal("go", (string?)go["type"]);
        Assert.Equal(7, (long)go["id"]!);
    }

    [Fact]
    public void StatusListsRunningSuitePrograms()
    {
        using var server = new FifoServer();
        using var mcp = Process.Start(new ProcessStartInfo(Built.Mcp) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            var status = FifoServer.WaitStatus(s => s["processes"]!.AsArray().Any(p => (int)p!["pid"]! == mcp.Id));
            var row = status["processes"]!.AsArray().Single(p => (int)p!["pid"]! == mcp.Id)!;
            Assert.Equal("obrenix-mcp", (string?)row["app"]);
        }
        finally { mcp.Kill(); }
    }
}
